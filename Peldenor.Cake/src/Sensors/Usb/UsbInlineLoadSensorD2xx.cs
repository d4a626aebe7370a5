/*
 * Drives an inline load sensor over an FTDI D2xx serial link using a text protocol: a command is
 * answered with CRLF lines and then a '>' prompt. Initialize sets the baud rate, drains start-up
 * output, and caches the range, unit, serial number, sample rate and filter settings. Those values
 * sit in nullable fields that the public properties otherwise fill lazily, one query each. Single
 * readings come from the text P query or the binary B query. Continuous readings come from a
 * background thread that sends PC, decodes binary 0xAA ';' float packets and raises
 * MeasurementsAvailable with interpolated timestamps. Two wait handles coordinate that thread: one
 * requests a stop, the other is set whenever no stream runs, and most commands refuse to run while
 * it is clear.
 */
namespace Peldenor.Cake.Sensors.Usb
{
    using Peldenor.Cake.Measures;
    using Peldenor.IO.D2xx;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO.Ports;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Tagged with a USB description string; the class adds this sensor's command set on top of the
    /// base D2xx sensor and exposes firmware identity, calibrated range, filter settings and
    /// streaming.
    /// </summary>
    [UsbDescription("USBIN1")]
    public class UsbInlineLoadSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription, IStreamMeasurements, ICalibratedRange
    {
        /// <summary>
        /// The device prints this prompt when it is ready for the next command. Query methods end
        /// with ReadTo on it so the prompt is not left in the input, where the next reply parse
        /// would see it.
        /// </summary>
        const string UserPrompt = ">";
        /// <summary>
        /// Assigned to IdentifierPrefix in the constructor.
        /// </summary>
        const string IdPrefix = "USBH Inline Load";

        /// <summary>
        /// Maps the unit token from the ENQ range line and from a P reading to an EngineeringUnit.
        /// Lookups use the indexer, so an unlisted token throws KeyNotFoundException. The empty key
        /// covers a reading whose unit part trims to nothing: "12.5 " splits into "12.5" and "",
        /// which gives Unknown.
        /// </summary>
        private static readonly Dictionary<string, EngineeringUnit> loadUnitsMapping = new Dictionary<string, EngineeringUnit>
        {
            { string.Empty, EngineeringUnit.Unknown }, 
            { "lb", EngineeringUnit.Pound },
            { "oz", EngineeringUnit.Ounce },
            { "N", EngineeringUnit.Newton },
            { "kN", EngineeringUnit.Kilonewton },
            { "g", EngineeringUnit.Gram },
            { "kg", EngineeringUnit.Kilogram },
            { "MT", EngineeringUnit.MetricTonne },
        };

        /// <summary>
        /// Cached device values: null, or an empty string, means not yet read, and the matching
        /// property getter then queries the device to fill it.
        /// </summary>
        string firmwareName;
        string firmwareVersion;
        string calibratedRange;
        EngineeringUnit? unitOfMeasure;
        double? lowRange;
        double? highRange;
        string serialNumber;
        int? calibratedDecimalPlaces;
        PX409HighSpeedSampleRate? sampleRate;
        int? movingAverageFilterValue;
        int? iirFilterValue;
        int? boxcarFilterValue;

        /// <summary>
        /// Auto-reset. It is set by StopStreaming, by Dispose, or by the loop itself after a long
        /// silence; the loop's WaitOne(0) consumes the signal when it exits.
        /// </summary>
        AutoResetEvent requestStopStreamingEvent;
        /// <summary>
        /// Manual-reset and created signaled: it is clear only while a streaming thread runs, which
        /// is what IsStreaming reads. The thread sets it again in its finally block.
        /// </summary>
        ManualResetEvent notStreamingEvent;
        /// <summary>
        /// Last started streaming thread; the field is kept after the thread ends, so StopStreaming
        /// and Dispose can still Join it.
        /// </summary>
        Thread streamingThread;

        public UsbInlineLoadSensorD2xx(FtdiDeviceInfo deviceInfo)
            : base(deviceInfo)
        {
            IdentifierPrefix = IdPrefix;
            requestStopStreamingEvent = new AutoResetEvent(false);
            notStreamingEvent = new ManualResetEvent(true);
        }

        /// <summary>
        /// Raised on the streaming thread, not on the caller's thread, once per batch of decoded
        /// packets; exceptions from handlers are traced and swallowed by OnMeasurementsAvailable.
        /// </summary>
        public event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

        #region Public Properties

        /// <summary>
        /// FirmwareName, FirmwareVersion and CalibratedRange are the three raw lines of the ENQ
        /// reply. If any of them is null or empty, a fresh ENQ runs and rewrites all the
        /// ENQ-derived fields.
        /// </summary>
        public string FirmwareName
        {
            get
            {
                if (string.IsNullOrEmpty(firmwareName))
                {
                    ReadEnq();
                }
                return firmwareName;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                if (string.IsNullOrEmpty(firmwareVersion))
                {
                    ReadEnq();
                }
                return firmwareVersion;
            }
        }

        public string CalibratedRange
        {
            get
            {
                if (string.IsNullOrEmpty(calibratedRange))
                {
                    ReadEnq();
                }
                return calibratedRange;
            }
        }

        /// <summary>
        /// Throws whatever ReadEnq throws, such as InvalidOperationException before Initialize or
        /// while streaming. Once the value is cached it is returned without touching the device,
        /// which is how the streaming thread can read it.
        /// </summary>
        public EngineeringUnit UnitOfMeasure
        {
            get
            {
                if (!unitOfMeasure.HasValue)
                {
                    ReadEnq();
                }
                return unitOfMeasure.Value;
            }
        }

        /// <summary>
        /// LowRange and HighRange are the first and third words of the range line; for example "0
        /// to 500 lb" gives 0 and 500.
        /// </summary>
        public double LowRange
        {
            get
            {
                if (!lowRange.HasValue)
                {
                    ReadEnq();
                }
                return lowRange.Value;
            }
        }

        public double HighRange
        {
            get
            {
                if (!highRange.HasValue)
                {
                    ReadEnq();
                }
                return highRange.Value;
            }
        }

        /// <summary>
        /// Queried with SNR; the value is cached only after the reply matches "SERIAL NUMBER =
        /// value".
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (string.IsNullOrEmpty(serialNumber))
                {
                    ReadSerialNumber();
                }
                return serialNumber;
            }
        }

        /// <summary>
        /// Initialize does not fill this value, so the first get sends a P query, which needs the
        /// sensor initialized and not streaming.
        /// </summary>
        public int CalibratedDecimalPlaces
        {
            get
            {
                if (!calibratedDecimalPlaces.HasValue)
                {
                    ReadCalibratedDecimalPlaces();
                }
                return calibratedDecimalPlaces.Value;
            }
        }

        /// <summary>
        /// The setter does not assign the field itself; WriteSampleRate caches the rate that the
        /// device reports back.
        /// </summary>
        public PX409HighSpeedSampleRate SampleRate
        {
            get
            {
                if (!sampleRate.HasValue)
                {
                    ReadSampleRate();
                }
                return sampleRate.Value;
            }
            set
            {
                WriteSampleRate(value);
            }
        }

        /// <summary>
        /// Like the other filter setters, this writes to the device and caches the value the device
        /// reports, so a later get returns it without a query.
        /// </summary>
        public int MovingAverageFilterValue
        {
            get
            {
                if (!movingAverageFilterValue.HasValue)
                {
                    ReadMovingAverageFilterValue();
                }
                return movingAverageFilterValue.Value;
            }
            set
            {
                WriteMovingAverageFilterValue(value);
            }
        }

        public int IirFilterValue
        {
            get
            {
                if (!iirFilterValue.HasValue)
                {
                    ReadIirFilterValue();
                }
                return iirFilterValue.Value;
            }
            set
            {
                WriteIirFilterValue(value);
            }
        }

        public int BoxcarFilterValue
        {
            get
            {
                if (!boxcarFilterValue.HasValue)
                {
                    ReadBoxcarFilterValue();
                }
                return boxcarFilterValue.Value;
            }
            set
            {
                WriteBoxcarFilterValue(value);
            }
        }

        /// <summary>
        /// WaitOne(0) samples the manual-reset event without blocking. Signaled means idle, so the
        /// negation is true while a stream runs. It becomes true in StartStreaming before the
        /// thread starts, and false only in the thread's finally block.
        /// </summary>
        public bool IsStreaming
        {
            get
            {
                return !notStreamingEvent.WaitOne(0);
            }
        }

        #endregion

        #region Public Methods
        
        /// <summary>
        /// Brings the device into its text-command state, then caches its configuration. The steps
        /// run in this order because each later query assumes the earlier ones left the input
        /// drained and the link at 115200 baud.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            try
            {
                // PX420p switches to 38400 after 100 ms
                Device.BaudRate = 38400;
                // No reply is read at 38400; all reading below happens at 115200.
                Device.Write("3");

                // PX420h / PX420p switch to 115200 after getting a response
                Device.BaudRate = 115200;

                // Clear out any pending stuff /////////////////////////////////
                const string command = " ";

                // PX409H doesn't immediately respond to the UI request after powerup
                // so we may need to retry.
                for (int retryCount = 0; retryCount <= 4; retryCount++)
                {
                    // Up to five attempts, 150 ms apart. A timeout on attempts one to four is
                    // swallowed and the fifth rethrows. A reply starting with "@command
                    // unsupported" ends the loop early; any other reply moves on to the next
                    // attempt.
                    try
                    {
                        Thread.Sleep(150);
                        Device.WriteLine(command);
                        string response = Device.ReadTo(UserPrompt);

                        if (response.StartsWith("@command unsupported"))
                        {
                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                        // Only the last attempt's timeout escapes; the outer catch wraps it in
                        // SensorException.
                        if (retryCount == 4)
                        {
                            throw;
                        }
                    }
                }

                // PS is sent, then a blank line, and the reply up to the prompt is measured. A
                // reply longer than 40 characters gets PS again with the input flushed, so
                // leftover output is cleared before ENQ.
                Device.Write("PS\r");
                Device.WriteLine(command);
                var reply = Device.ReadTo(UserPrompt);

                if (reply.Length > 40)
                {
                    Device.Write("PS\r");
                    // Discards whatever arrived after the second PS, before the blank line's
                    // prompt is awaited.
                    Device.ReadExisting();
                    Device.WriteLine(command);
                    Device.ReadTo(UserPrompt);
                }

                // Read config //////////////////////////////////////////

                // Delay for PX409H device, otherwise it hangs
                for (int retryCount = 0; retryCount <= 4; retryCount++)
                {
                    // Same five-attempt pattern as above, except that the first ENQ that completes
                    // without a timeout ends the loop. Each attempt drains the input first, so a
                    // partial earlier reply is not parsed as ENQ output. A malformed ENQ reply
                    // throws SensorException, which is not retried.
                    try
                    {
                        Thread.Sleep(150);
                        Device.ReadExisting();
                        ReadEnq();
                        break;
                    }
                    catch (TimeoutException)
                    {
                        if (retryCount == 4)
                        {
                            throw;
                        }
                    }
                }

                // The remaining reads fill the caches so the properties answer without I/O later.
                // CalibratedDecimalPlaces is the only cached value not read during Initialize.
                ReadSerialNumber();

                ReadSampleRate();

                // ClearTare sends CLR without waiting for a reply. The next read starts with
                // ReadExisting, and the final ReadExisting below drains whatever is left.
                ClearTare();

                ReadMovingAverageFilterValue();
                ReadIirFilterValue();
                ReadBoxcarFilterValue();

                Device.ReadExisting();
            }
            catch (Exception ex)
            {
                // Every failure is traced. Timeouts and FTDI errors are rewrapped as
                // SensorException; other exceptions, such as SensorException from a bad reply or
                // KeyNotFoundException from an unknown unit, are rethrown unchanged.
                SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0, "Error initializing USBH Inline Load: {0}", ex);
                if (ex is TimeoutException || ex is FtdiException)
                {
                    throw new SensorException("Error communicating with device", ex);
                }
                throw;
            }
        }
        
        /// <summary>
        /// Gives the streaming thread up to 10 seconds to finish before the base class closes the
        /// device.
        /// </summary>
        public override void Close()
        {
            StopStreaming();

            base.Close();
        }

        /// <summary>
        /// Sends P and parses its one-line reply as a number and a unit; for example "12.50 lb"
        /// gives 12.5 in Pound. The reply line is read first, then the prompt, so both are consumed
        /// before the next command.
        /// </summary>
        public Measurement GetLoad()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("P");
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                // Splitting into at most two pieces keeps any inner spaces in the unit part; the
                // unit is trimmed before lookup.
                string[] tokens = line.Split(new[] { ' ' }, 2);

                if (tokens.Length != 2)
                {
                    throw new SensorException("Unexpected response from P query");
                }

                // A bad number (FormatException) or an unlisted unit (KeyNotFoundException)
                // becomes a SensorException, with the cause kept as the inner exception.
                try
                {
                    double value = double.Parse(tokens[0], CultureInfo.InvariantCulture);
                    EngineeringUnit unit = loadUnitsMapping[tokens[1].Trim()];

                    return new Measurement(value, unit);
                }
                catch (Exception ex)
                {
                    throw new SensorException("Unexpected response from P query", ex);
                }
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Wraps GetLoad with optional timing. The stopwatch exists only when the
        /// GetMeasurementTiming switch is on, so otherwise the extra cost is a null check. If
        /// GetLoad throws, nothing is traced.
        /// </summary>
        public override Measurement GetMeasurement()
        {
            Stopwatch timer = null;
            if (SensorDiagnostics.GetMeasurementTiming.Enabled)
            {
                timer = new Stopwatch();
                timer.Start();
            }

            Measurement result = GetLoad();

            if (timer != null && timer.IsRunning)
            {
                long elapsed = timer.ElapsedMilliseconds;
                timer.Stop();
                SensorDiagnostics.SensorSource.TraceEvent(
                    TraceEventType.Verbose,
                    0,
                    "({0}) {1}.{2} took {3} ms",
                    UsbSerialNumber,
                    GetType().Name,
                    MethodInfo.GetCurrentMethod().Name,
                    elapsed);
            }
            return result;
        }

        /// <summary>
        /// Sends B and waits for a raw binary reply rather than a text line, decoding its 0xAA ';'
        /// packet with Parse3BPacket. It waits on DataReceived signals instead of a blocking
        /// ReadLine, and reads no prompt afterwards.
        /// </summary>
        public float GetFullPrecisionPressure()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            // Declared outside the try block so the finally block can unsubscribe the same
            // delegate instance.
            EventHandler dataReceivedHandler = null;

            try
            {
                Device.ReadExisting();
                Device.WriteLine("B");

                // Expected response: "AA 3B AA 3B 16 8E 60 3F AA"
                byte[] response = new byte[10];
                // responseCount accumulates bytes across DataReceived wakeups until a packet
                // decodes.
                int responseCount = 0;
                var start = DateTime.Now;
                float result = float.NaN;

                using (AutoResetEvent resetEvent = new AutoResetEvent(false))
                {
                    try
                    {
                        // in cast this event handle is triggered after we exit the using statement
                        // (due to what I believe is a race condition with D2xx.Read invoking the event handler)
                        // this variable "done" guarantees that the 'Set' call inside the event handler will
                        // no longer be invoked after we exit the using statement but before we remove event handler
                        var done = false;
                        dataReceivedHandler = (s, e) =>
                        {
                            if (!done)
                            {
                                resetEvent.Set();
                            }
                        };

                        Device.DataReceived += dataReceivedHandler;

                        int bytesConsumed = 0;
                        while (bytesConsumed == 0)
                        {
                            // Two timeouts apply, both equal to ReadTimeout (2500 ms from
                            // SetupDevice): one on each wait for a signal, and one on the total
                            // time since B was sent. For example, wakeups at 1000, 2000 and 3000
                            // ms each pass the single wait, but the third fails the total check.
                            if (!resetEvent.WaitOne(Device.ReadTimeout) || (DateTime.Now - start).TotalMilliseconds > Device.ReadTimeout)
                            {
                                throw new SensorException("Timeout waiting for B query response.", new TimeoutException());
                            }

                            // The buffer holds the longest packet; bytes past it are left unread.
                            int bytesToRead = Math.Min(Device.GetBytesToRead(), response.Length - responseCount);
                            // Once the 10-byte buffer is full without a decodable packet,
                            // bytesToRead is 0, and the loop can then end only through the timeout
                            // above.
                            responseCount += Device.Read(response, responseCount, bytesToRead);

                            // Six bytes is the smallest complete packet: a 2-byte header and a
                            // 4-byte float with no escapes. Only the bytes received are parsed, so
                            // an escape 0xAA whose data byte has not arrived reads as incomplete.
                            if (responseCount >= 6)
                            {
                                // If the first byte is not 0xAA or the second is not ';', the
                                // packet never parses, so the loop keeps collecting until the
                                // timeout.
                                if (response[0] == 0xAA)
                                {
                                    if (response[1] == ';')
                                    {
                                        byte[] received = new byte[responseCount];
                                        Buffer.BlockCopy(response, 0, received, 0, responseCount);
                                        // Only the received bytes are copied, so Parse3BPacket's
                                        // bounds follow responseCount and not the zero-filled
                                        // tail. bytesConsumed stays 0 while the float is
                                        // incomplete, and the while loop then waits for more data.
                                        result = Parse3BPacket(received, 0, out bytesConsumed);
                                    }
                                }
                            }
                        }

                        done = true;
                    }
                    finally
                    {
                        Device.DataReceived -= dataReceivedHandler;
                    }
                }

                return result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }
        
        /// <summary>
        /// Does nothing if a stream is already running. Both events are reset before the thread
        /// starts. As a result IsStreaming is true on return, and a stop request left over from an
        /// earlier StopStreaming cannot end the new loop at once.
        /// </summary>
        public void StartStreaming()
        {
            if (!IsStreaming)
            {
                requestStopStreamingEvent.Reset();
                notStreamingEvent.Reset();
                streamingThread = new Thread(StreamingThreadLoop);
                // Background thread, so a running stream does not keep the process alive.
                streamingThread.IsBackground = true;
                streamingThread.Name = "LC411-USB (" + Device.DeviceInfo.SerialNumber + ") Stream";
                streamingThread.Start();
            }
        }

        /// <summary>
        /// Can be called when no stream runs: the stop signal is set anyway, and StartStreaming
        /// clears it later. Join waits at most 10 seconds. If the thread is still running then, the
        /// method returns anyway and IsStreaming stays true until the thread's finally block runs.
        /// </summary>
        public void StopStreaming()
        {
            requestStopStreamingEvent.Set();
            if (streamingThread != null)
            {
                streamingThread.Join(TimeSpan.FromSeconds(10));
            }
            if (IsInitialized)
            {
                // PX420h / PX420p sometimes report new sample rate correctly after this command.
                // Maybe clear here since this read only changes on firmware change.
                Device.ReadExisting();
            }
        }

        /// <summary>
        /// TARE and CLR are not followed by a read, so their replies stay in the input until the
        /// next command's leading ReadExisting discards them. Neither method checks IsStreaming.
        /// </summary>
        public void SetTare()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            Device.ReadExisting();
            Device.WriteLine("TARE");
        }

        public void ClearTare()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            Device.ReadExisting();
            Device.WriteLine("CLR");
        }
        
        #endregion

        #region Private and Protected Methods

        /// <summary>
        /// Sets up the link as 8-N-1 at 115200 with no handshake, CRLF line ends to match the
        /// device's replies, and ASCII text. Read and write timeouts are 2.5 s, and every ReadLine
        /// and ReadTo in this class uses them unless a method overrides them.
        /// </summary>
        protected override void SetupDevice()
        {
            try
            {
                Device.BaudRate = 115200;
                Device.DataBits = 8;
                Device.Parity = Parity.None;
                Device.StopBits = StopBits.One;
                Device.Handshake = Handshake.None;
                Device.NewLine = "\r\n";
                Device.Encoding = Encoding.ASCII;
                Device.ReadTimeout = 2500;
                Device.WriteTimeout = 2500;

                // The PX420P sends 64 byte chunks in its highest sample rate
                // Set this to an even multiples of 64 bytes to avoid status change
                Device.ReceiveBufferSize = 64 * 5;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Runs only on explicit disposal. It signals the stream to stop and waits at most 1
        /// second, shorter than StopStreaming's 10, before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (streamingThread != null)
                {
                    requestStopStreamingEvent.Set();
                    if (streamingThread != null)
                    {
                        streamingThread.Join(1000);
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The delegate is copied to a local so that an unsubscribe on another thread between the
        /// null check and the call cannot cause a NullReferenceException. Exceptions from handlers
        /// are caught and traced with Trace.TraceError, so a throwing subscriber does not end the
        /// streaming thread.
        /// </summary>
        protected virtual void OnMeasurementsAvailable(MeasurementsAvailableEventArgs args)
        {
            try
            {
                var h = MeasurementsAvailable;
                if (h != null)
                {
                    h(this, args);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error in {0} MeasurementsAvailable handler: {1}", GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Decodes one packet: 0xAA, then ';' (0x3B), then four float bytes, in which an 0xAA marks
        /// the next byte as literal data. bytesConsumed counts the header, escapes and data bytes.
        /// When the buffer ends before four data bytes are collected, it returns 0 with
        /// bytesConsumed 0. Example: AA 3B d0 d1 d2 d3 consumes 6; AA 3B AA AA d1 d2 d3 takes AA as
        /// the first data byte and consumes 7.
        /// </summary>
        private static float Parse3BPacket(byte[] buffer, int offset, out int bytesConsumed)
        {
            // The header is checked only when both header bytes exist. A buffer that ends at
            // offset or offset+1 skips the check, runs the loop zero times and returns as
            // incomplete.
            if (offset + 1 < buffer.Length)
            {
                if (buffer[offset] != 0xAA || buffer[offset + 1] != ';')
                {
                    throw new FormatException("Not a valid 3B packet");
                }
            }

            byte[] floatBytes = new byte[4];
            int bytesFilled = 0;
            int i;
            for (i = offset + 2; bytesFilled < floatBytes.Length && i < buffer.Length; ++i)
            {
                if (buffer[i] == 0xAA)
                {
                    ++i;
                }

                // An escape 0xAA as the last byte means its data byte has not arrived yet, so the
                // packet is reported incomplete.
                if (i >= buffer.Length)
                {
                    bytesConsumed = 0;
                    return 0;
                }

                floatBytes[bytesFilled++] = buffer[i];
            }

            if (bytesFilled != floatBytes.Length)
            {
                bytesConsumed = 0;
                return 0;
            }

            // i sits one past the last data byte, so this is the whole packet length, header and
            // escapes included.
            bytesConsumed = i - offset;

            // BitConverter reads the four bytes in the machine's byte order.
            return BitConverter.ToSingle(floatBytes, 0);
        }

        private static InvalidOperationException MustBeInitializedException()
        {
            return new InvalidOperationException("Sensor must be initialized");
        }

        private static InvalidOperationException MustNotBeStreamingException()
        {
            return new InvalidOperationException("Sensor must not be streaming");
        }
        
        /// <summary>
        /// ENQ returns three lines: firmware name, version, and a range line of the form "low to
        /// high unit"; "0 to 500 lb" gives low 0, high 500 and unit Pound. The three strings are
        /// stored before the range line is checked, so a rejected reply still replaces them while
        /// the unit and range keep their earlier values.
        /// </summary>
        private void ReadEnq()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("ENQ");
                firmwareName = Device.ReadLine();
                firmwareVersion = Device.ReadLine();
                calibratedRange = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                // The limit of 4 keeps any text after the unit inside the fourth token. For
                // example, "0 to 500 lb extra" ends with "lb extra", which then fails the unit
                // lookup.
                string[] enqTokens = calibratedRange.Split(new[] { ' ' }, 4);

                if (enqTokens.Length != 4 || enqTokens[1] != "to")
                {
                    throw new SensorException("Unexpected response to ENQ query");
                }

                // The unit lookup throws KeyNotFoundException for an unlisted token before any of
                // the three typed fields changes. That exception is not wrapped, because only
                // FtdiException is caught here.
                var _ = loadUnitsMapping[enqTokens[3]];

                unitOfMeasure = loadUnitsMapping[enqTokens[3]];
                // Parsed with the invariant culture, so the decimal separator is '.' whatever the
                // machine's locale. A FormatException at this point leaves unitOfMeasure already
                // updated.
                lowRange = double.Parse(enqTokens[0], CultureInfo.InvariantCulture);
                highRange = double.Parse(enqTokens[2], CultureInfo.InvariantCulture);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Expects "SERIAL NUMBER = value"; the split limit of 4 keeps spaces inside the value, so
        /// "SERIAL NUMBER = AB 12" yields "AB 12".
        /// </summary>
        private void ReadSerialNumber()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("SNR");
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] snrTokens = line.Split(new[] { ' ' }, 4);

                if (snrTokens.Length != 4 || snrTokens[0] != "SERIAL" || snrTokens[1] != "NUMBER" || snrTokens[2] != "=")
                {
                    throw new SensorException("Unexpected response to SNR query");
                }

                serialNumber = snrTokens[3];
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Derives the decimal places from a text P reading by counting the digits after the '.'.
        /// For example, "12.345 lb" gives index 2 and trimmed length 6, so 6 - 3 = 3; "12 lb" gives
        /// 0. The reading itself is discarded.
        /// </summary>
        private void ReadCalibratedDecimalPlaces()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("P");
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] tokens = line.Split(new[] { ' ' }, 2);

                if (tokens.Length != 2)
                {
                    throw new SensorException("Unexpected response from P query");
                }

                int index = tokens[0].IndexOf('.');
                if (index != -1)
                {
                    calibratedDecimalPlaces = tokens[0].Trim().Length - (index + 1);
                }
                else
                {
                    calibratedDecimalPlaces = 0;
                }
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Expects "RATE = n". n is cast to PX409HighSpeedSampleRate without checking that it is a
        /// defined member, since a C# enum cast accepts any int. A non-numeric n is rewrapped as
        /// SensorException.
        /// </summary>
        private void ReadSampleRate()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("RATE");
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] tokens = line.Split(new[] { ' ' }, 3);

                if (tokens.Length != 3 || tokens[0] != "RATE" || tokens[1] != "=")
                {
                    throw new SensorException("Unexpected response to RATE query");
                }

                try
                {
                    sampleRate = (PX409HighSpeedSampleRate)int.Parse(tokens[2], CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    throw new SensorException("Unexpected resposne to RATE query", ex);
                }
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends "RATE n" with the enum's integer value and raises the read timeout to 5000 ms for
        /// the reply. The first reply line is discarded, the second is parsed as "RATE = n", and
        /// the rate the device reports is cached.
        /// </summary>
        private void WriteSampleRate(PX409HighSpeedSampleRate rate)
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                int oldReadTimeout = Device.ReadTimeout;
                Device.ReadTimeout = 5000;
                string line;
                try
                {
                    Device.ReadExisting();
                    Device.WriteLine("RATE " + ((int)rate).ToString(CultureInfo.InvariantCulture));
                    Device.ReadLine();
                    line = Device.ReadLine();
                    Device.ReadTo(UserPrompt);
                }
                finally
                {
                    // Restored on a timeout as well, so later commands keep their timeout.
                    Device.ReadTimeout = oldReadTimeout;
                }
                string[] tokens = line.Split(new[] { ' ' }, 3);

                if (tokens.Length != 3 || tokens[0] != "RATE" || tokens[1] != "=")
                {
                    throw new SensorException("Unexpected response to RATE command");
                }

                try
                {
                    sampleRate = (PX409HighSpeedSampleRate)int.Parse(tokens[2], CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    throw new SensorException("Unexpected resposne to RATE command", ex);
                }
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends MFILTER and expects "M = n", then caches and returns n. A non-numeric n throws
        /// FormatException from int.Parse, which is not rewrapped.
        /// </summary>
        private int ReadMovingAverageFilterValue()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("MFILTER");
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] tokens = line.Split(new[] { ' ' }, 3);

                if (tokens.Length != 3 || tokens[0] != "M" || tokens[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER query");
                }

                int result = int.Parse(tokens[2]);
                movingAverageFilterValue = result;
                return result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends "MFILTER value" and caches the number from the device's "M = n" reply rather than
        /// the argument, so the field holds what the device reported.
        /// </summary>
        private void WriteMovingAverageFilterValue(int value)
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("MFILTER " + value.ToString(CultureInfo.InvariantCulture));
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] tokens = line.Split(new[] { ' ' }, 3);

                if (tokens.Length != 3 || tokens[0] != "M" || tokens[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER command");
                }

                int result = int.Parse(tokens[2]);
                movingAverageFilterValue = result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Same exchange as the MFILTER read, using IFILTER and the reply tag I.
        /// </summary>
        private int ReadIirFilterValue()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("IFILTER");
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] tokens = line.Split(new[] { ' ' }, 3);

                if (tokens.Length != 3 || tokens[0] != "I" || tokens[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER query");
                }

                int result = int.Parse(tokens[2]);
                iirFilterValue = result;
                return result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Same as the MFILTER write, using IFILTER; the cache takes the reported value.
        /// </summary>
        private void WriteIirFilterValue(int value)
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("IFILTER " + value.ToString(CultureInfo.InvariantCulture));
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] tokens = line.Split(new[] { ' ' }, 3);

                if (tokens.Length != 3 || tokens[0] != "I" || tokens[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER command");
                }

                int result = int.Parse(tokens[2]);
                iirFilterValue = result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Same exchange using AVG, whose reply tag is also AVG.
        /// </summary>
        private int ReadBoxcarFilterValue()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("AVG");
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] tokens = line.Split(new[] { ' ' }, 3);

                if (tokens.Length != 3 || tokens[0] != "AVG" || tokens[1] != "=")
                {
                    throw new SensorException("Unexpected response to AVG query");
                }

                int result = int.Parse(tokens[2]);
                boxcarFilterValue = result;
                return result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Same write pattern using "AVG value"; the cache takes the value from the "AVG = n"
        /// reply.
        /// </summary>
        private void WriteBoxcarFilterValue(int value)
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            if (IsStreaming)
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine("AVG " + value.ToString(CultureInfo.InvariantCulture));
                string line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                string[] tokens = line.Split(new[] { ' ' }, 3);

                if (tokens.Length != 3 || tokens[0] != "AVG" || tokens[1] != "=")
                {
                    throw new SensorException("Unexpected response to AVG command");
                }

                int result = int.Parse(tokens[2]);
                boxcarFilterValue = result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Runs on the streaming thread. It sends PC; then, on each DataReceived signal, it reads
        /// all available bytes, puts any partial packet left from the previous pass in front,
        /// decodes every complete packet and publishes the batch. It ends on a stop request, after
        /// about 10 s without data, or on an FTDI, timeout or argument exception, and its finally
        /// block sets notStreamingEvent on the way out.
        /// </summary>
        private void StreamingThreadLoop()
        {
            // Timestamps are the wall-clock start plus the stopwatch's elapsed time, so spacing
            // between batches comes from the monotonic stopwatch rather than from repeated
            // DateTime.Now reads.
            var timer = new Stopwatch();

            using (var dataReceivedEvent = new ManualResetEvent(false))
            {
                // Manual-reset, so a signal stays set until the loop resets it before taking the
                // byte count.
                EventHandler dataReceivedHandler = (s, e) => dataReceivedEvent.Set();

                try
                {
                    Device.DataReceived += dataReceivedHandler;

                    Device.ReadExisting();
                    Device.WriteLine("PC");
                    var start = DateTime.Now;
                    timer.Start();
                    // timeStamp marks the end of the previous batch; the first batch is spread
                    // from the moment PC was sent.
                    var timeStamp = start + timer.Elapsed;

                    // Holds the unparsed tail of the previous read, so a packet split across two
                    // reads is joined.
                    byte[] extra = new byte[10];
                    int extraCount = 0;
                    int noDataCount = 0;

                    // WaitOne(0) polls the auto-reset stop event. A stop consumes the signal, and
                    // the loop ends after the current pass.
                    while (!requestStopStreamingEvent.WaitOne(0))
                    {
                        // Each empty 100 ms wait counts once. The stop check uses the value before
                        // the increment, so it fires on the 102nd consecutive empty wait, about
                        // 10.2 s. The else-if sees the incremented value, so the device is
                        // reopened and PC resent after 35 and after 70 empty waits. Any data
                        // resets the count to 0.
                        if (!dataReceivedEvent.WaitOne(100))
                        {
                            if (noDataCount++ > 100)
                            {
                                SensorDiagnostics.SensorSource.TraceEvent(
                                    TraceEventType.Error,
                                    0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff}: Stopping streaming because of 10 seconds streaming with no data.",
                                    start + timer.Elapsed);
                                // Setting the stop event here ends the loop at the next
                                // WaitOne(0), and the PS shutdown below still runs.
                                requestStopStreamingEvent.Set();
                            }
                            else if (noDataCount == 35 || noDataCount == 70)
                            {
                                // Reopening the device restarts the stream. start and the
                                // stopwatch restart, so the next batch is spread from the resend.
                                // extra keeps any bytes from before the reopen, and they are
                                // joined to the first new read.
                                Device.Close();
                                Device.Open();
                                SensorDiagnostics.SensorSource.TraceEvent(
                                    TraceEventType.Warning,
                                    0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff}: Reseting streaming because of 3.5 seconds streaming with no data.",
                                    start + timer.Elapsed);
                                Device.WriteLine("PC");
                                start = DateTime.Now;
                                timer.Restart();
                                timeStamp = start + timer.Elapsed;
                            }
                        }
                        else
                        {
                            // The event is reset before the byte count is taken. Bytes that
                            // arrive afterwards raise the event again and are picked up on the
                            // next pass.
                            dataReceivedEvent.Reset();
                            int count = Device.GetBytesToRead();

                            // The leftover bytes come first, then this read, so a packet split
                            // across two reads is contiguous.
                            byte[] buffer = new byte[count + extraCount];

                            Buffer.BlockCopy(extra, 0, buffer, 0, extraCount);

                            Device.Read(buffer, extraCount, count);

                            noDataCount = 0;

                            int index = 0;
                            var timeStampEnd = start + timer.Elapsed;
                            var list = new List<float>();

                            // When a buffer opens with two headers, AA 3B AA 3B, parsing starts at
                            // the second one; this needs more than 4 bytes.
                            if (buffer.Length > 4 && buffer[0] == 0xAA && buffer[1] == ';' && buffer[2] == 0xAA && buffer[3] == ';')
                            {
                                if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                                {
                                    SensorDiagnostics.SensorSource.TraceEvent(
                                        TraceEventType.Verbose,
                                        0,
                                        "{0:yyyy/MM/dd hh:mm:ss.fffff}: Double packet header (0xAA, 0x3B)",
                                        timeStampEnd);
                                }
                                index = 2;
                            }

                            bool hasExtraData = false;

                            var packetEnd = index;
                            // Loops while at least six bytes remain from index: sizeof(byte) * 2 +
                            // sizeof(float) is 6, a header plus a float. When fewer than six are
                            // left, the loop ends and those bytes become the next leftover.
                            while (index <= buffer.Length - (sizeof(byte) * 2 + sizeof(float)))
                            {
                                if (buffer.Length - index >= (sizeof(byte) * 2 + sizeof(float)))
                                {
                                    if (buffer[index] == 0xAA)
                                    {
                                        // A 0xAA preceded by another 0xAA is treated as an escaped
                                        // data byte, not as the start of a packet, unless the
                                        // packet before ended there.
                                        if (index < 1 || index == packetEnd || buffer[index - 1] != 0xAA)
                                        {
                                            // A header match calls Parse3BPacket. Zero consumed
                                            // means escapes push the packet past the buffer end,
                                            // so parsing stops and the packet is carried to the
                                            // next read.
                                            if (buffer[index + 1] == ';')
                                            {
                                                int bytesConsumed;
                                                var value = Parse3BPacket(buffer, index, out bytesConsumed);

                                                if (bytesConsumed == 0)
                                                {
                                                    break;
                                                }

                                                index += bytesConsumed;
                                                // packetEnd marks where the last packet ended. An
                                                // 0xAA right after it is therefore taken as a new
                                                // header, even when that packet's final data byte
                                                // was 0xAA.
                                                packetEnd = index;
                                                list.Add(value);
                                                continue;
                                            }
                                        }
                                    }
                                }

                                // Any byte that does not start a packet is skipped one at a time,
                                // and the pass is flagged for the hex dump below.
                                hasExtraData = true;
                                if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                                {
                                    SensorDiagnostics.SensorSource.TraceEvent(
                                        TraceEventType.Verbose,
                                        0,
                                        "{0:yyyy/MM/dd hh:mm:ss.fffff}: Unexpected byte in data stream @ {1}",
                                        timeStampEnd,
                                        index);
                                }

                                ++index;
                            }

                            if (list.Count > 0)
                            {
                                // Spreads the batch evenly over the time since the previous batch
                                // ended. Example: with 100 ms elapsed and 4 values, each gets 25
                                // ms, stamped 25, 50, 75 and 100 ms after timeStamp, so the last
                                // one equals timeStampEnd.
                                var timePer = TimeSpan.FromTicks((timeStampEnd - timeStamp).Ticks / list.Count);
                                var measurements = new List<Measurement>();
                                var currentTime = timeStamp + timePer;

                                for (int i = 0; i < list.Count; ++i)
                                {
                                    // UnitOfMeasure comes from the value Initialize cached through
                                    // ENQ.
                                    measurements.Add(new Measurement(list[i], UnitOfMeasure, currentTime));
                                    currentTime += timePer;
                                }

                                // timeStamp advances only when packets were decoded, so a pass
                                // that yields none widens the time span of the next batch.
                                timeStamp = timeStampEnd;

                                OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(measurements));
                            }

                            // The hex dump of the whole buffer is built only when a stray byte was
                            // seen and the switch is on, since it formats every byte.
                            if (hasExtraData && SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                            {
                                var buf = new StringBuilder();
                                for (int i = 0; i < buffer.Length; ++i)
                                {
                                    buf.AppendFormat("{0:X2}", buffer[i]);
                                }

                                SensorDiagnostics.SensorSource.TraceEvent(
                                    TraceEventType.Verbose,
                                    0,
                                    "Stream Error: Stream={{{0}}}",
                                    buf.ToString());
                            }

                            // Store partial sample for next read
                            // (empty buffer always falls under this case)
                            if (index < buffer.Length)
                            {
                                // The tail must fit into the 10 bytes of extra; otherwise
                                // BlockCopy throws ArgumentException, which the catch filter below
                                // handles by ending the stream.
                                extraCount = buffer.Length - index;
                                Buffer.BlockCopy(buffer, index, extra, 0, extraCount);
                            }
                            else
                            {
                                extraCount = 0;
                            }
                        }
                    }

                    // The sensor still does something after the 'stop command'
                    // flush all response data up to this point so that we aren't confused later
                    Device.Write("PS\r");
                    // The pauses let the device act on each PS before ReadExisting discards its
                    // output; no prompt is read here.
                    Thread.Sleep(200);
                    Device.Write("PS\r");
                    Thread.Sleep(200);
                    Device.ReadExisting();
                }
                catch (Exception ex) when (ex is FtdiException || ex is TimeoutException || ex is ArgumentException)
                {
                    // Only FTDI, timeout and argument exceptions are logged and absorbed here. In
                    // that case the stream ends without the PS sequence above.
                    SensorDiagnostics.SensorSource.TraceException(
                        TraceEventType.Error,
                        0,
                        "{1:O}: FTDI error while streaming binary readings {2}: {0}",
                        ex,
                        DateTime.Now,
                        Identifier);
                }
                catch (ThreadAbortException)
                {
                    // Exit loop with ending streaming
                }
                finally
                {
                    // Runs on every exit path. It unsubscribes before the using block disposes the
                    // event that the handler sets, then sets notStreamingEvent so IsStreaming
                    // turns false and the command methods accept calls again.
                    timer.Stop();
                    Device.DataReceived -= dataReceivedHandler;
                    notStreamingEvent.Set();
                }
            }
        }
        
        #endregion
    }
}
