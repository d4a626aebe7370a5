/*
 * Drives a sensor that reports readings in force and mass units through an FTDI D2xx device, using
 * a text console whose replies each end at a ">" prompt, and a binary streaming mode of
 * 0xAA-framed float packets. Initialize must run first: it wakes the console at 115200 baud, halts
 * any stream left running and fills the cached settings. Property getters query the console lazily
 * through the Read helpers and cache the parsed answers, and setters send a command and cache the
 * value the device echoes back. StartStreaming runs StreamingThreadLoop on a background thread,
 * which decodes packets with Parse3BPacket and raises MeasurementsAvailable with timed batches
 * until StopStreaming signals requestStopStreamingEvent. notStreamingEvent is shared between the
 * two threads, and the console methods that check IsStreaming refuse to run while it is reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Peldenor.Cake.Measures;
using Peldenor.IO.D2xx;


namespace Peldenor.Cake.Sensors.Usb
{
    [UsbDescription("USBLC1")]
    public class LC411HighSpeedUsbSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription, IStreamMeasurements, ICalibratedRange
    {
        /// <summary>
        /// Sets the identifier prefix and creates the two streaming events; no device I/O happens
        /// here, so every setting field stays null until Initialize or a getter reads it.
        /// </summary>
        public LC411HighSpeedUsbSensorD2xx(FtdiDeviceInfo deviceInfo) : base(deviceInfo)
        {
            IdentifierPrefix = IdPrefix;
            this.requestStopStreamingEvent = new AutoResetEvent(false);
            // Created signalled, so IsStreaming reports false until StartStreaming resets it.
            this.notStreamingEvent = new ManualResetEvent(true);
        }

        /// <summary>
        /// Raised on the streaming thread once for each received chunk that held at least one
        /// packet, with that chunk's values as one batch.
        /// </summary>
        public event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

        #region Properties

        // IFirmwareDescription
        public string FirmwareName
        {
            // Lazily filled: ReadEnq sets firmware name, version, calibrated range, unit and both
            // range limits in one query, so the first ENQ-backed getter caches all six. With an
            // empty cache, calling this before Initialize or while streaming makes ReadEnq throw
            // InvalidOperationException.
            get
            {
                if (String.IsNullOrEmpty(this.firmwareName))
                {
                    this.ReadEnq();
                }

                return this.firmwareName;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                if (String.IsNullOrEmpty(this.firmwareVersion))
                {
                    this.ReadEnq();
                }

                return this.firmwareVersion;
            }
        }

        // ICalibratedRange
        public string CalibratedRange
        {
            get
            {
                if (String.IsNullOrEmpty(this.calibratedRange))
                {
                    this.ReadEnq();
                }

                return this.calibratedRange;
            }
        }

        public EngineeringUnit UnitOfMeasure
        {
            get
            {
                // The streaming thread reads this property for every sample; with the value cached
                // by Initialize no console query is made there, while an empty cache would make
                // ReadEnq throw InvalidOperationException because IsStreaming is true.
                if (!this.unitOfMeasure.HasValue)
                {
                    this.ReadEnq();
                }

                return this.unitOfMeasure.Value;
            }
        }

        public double LowRange
        {
            get
            {
                if (!this.lowRange.HasValue)
                {
                    this.ReadEnq();
                }

                return this.lowRange.Value;
            }
        }

        public double HighRange
        {
            get
            {
                if (!this.highRange.HasValue)
                {
                    this.ReadEnq();
                }

                return this.highRange.Value;
            }
        }

        public string SerialNumber
        {
            // Filled by the SNR query rather than by ENQ, so it has its own cache check.
            get
            {
                if (String.IsNullOrEmpty(this.serialNumber))
                {
                    this.ReadSerialNumber();
                }

                return this.serialNumber;
            }
        }

        public int CalibratedDecimalPlaces
        {
            get
            {
                // Derived from the text of a P reading, not from ENQ, so it counts the digits the
                // sensor prints after the decimal point at the moment of the query.
                if (!this.calibratedDecimalPlaces.HasValue)
                {
                    this.ReadCalibratedDecimalPlaces();
                }

                return this.calibratedDecimalPlaces.Value;
            }
        }

        public PX409HighSpeedSampleRate SampleRate
        {
            get
            {
                if (!this.sampleRate.HasValue)
                {
                    this.ReadSampleRate();
                }

                return this.sampleRate.Value;
            }
            // The rate goes to the device at once and the cache holds the rate the device echoes
            // back, which a later get returns without a new query.
            set
            {
                this.WriteSampleRate(value);
            }
        }

        public ShuntType ShuntType
        {
            get
            {
                if (!this.shuntType.HasValue)
                {
                    this.ReadShunt();
                }

                return this.shuntType.Value;
            }
            // Same write-then-cache pattern as SampleRate; WriteShunt also refuses the call while
            // streaming.
            set
            {
                this.WriteShunt(value);
            }
        }

        public int MovingAverageFilterValue
        {
            get
            {
                if (!this.movingAverageFilterValue.HasValue)
                {
                    this.ReadMovingAverageFilterValue();
                }

                return this.movingAverageFilterValue.Value;
            }
            // Unlike the rate and shunt setters, the filter setters check only IsInitialized and
            // not IsStreaming.
            set
            {
                this.WriteMovingAverageFilterValue(value);
            }
        }

        public int IirFilterValue
        {
            get
            {
                if (!this.iirFilterValue.HasValue)
                {
                    this.ReadIirFilterValue();
                }

                return this.iirFilterValue.Value;
            }
            set
            {
                this.WriteIirFilterValue(value);
            }
        }

        public int BoxcarFilterValue
        {
            get
            {
                if (!this.boxcarFilterValue.HasValue)
                {
                    this.ReadBoxcarFilterValue();
                }

                return this.boxcarFilterValue.Value;
            }
            set
            {
                this.WriteBoxcarFilterValue(value);
            }
        }

        // IStreamMeasurements
        public bool IsStreaming
        {
            get
            {
                // WaitOne(0) polls without blocking and returns true while notStreamingEvent is
                // set, which is the idle state, so the negation is true only between
                // StartStreaming and the end of the streaming thread.
                return !this.notStreamingEvent.WaitOne(0);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Brings the console to a known state and caches the device settings. Any failure is
        /// traced, then TimeoutException and FtdiException become SensorException while other
        /// exception types propagate unchanged.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            try
            {
                // The single "3" is sent at 38400 baud before the link moves to 115200 for
                // everything after it; all reads below run at the higher rate.
                this.Device.BaudRate = 38400;
                this.Device.Write("3");

                this.Device.BaudRate = 115200;

                // Up to five attempts, 150 ms apart, each sending a blank line and reading to the
                // prompt; a timeout is swallowed except on the fifth attempt, where it is
                // rethrown. A normal prompt does not end the loop, so all five blank lines are
                // sent unless the unsupported-command reply arrives.
                for (int i = 0; i <= 4; i++)
                {
                    try
                    {
                        Thread.Sleep(150);

                        this.Device.WriteLine(" ");

                        string response = this.Device.ReadTo(UserPrompt);

                        if (response.StartsWith("@command unsupported"))
                        {
                            // Firmware 2.8H will error on CR, where console will only be ready to accept a command after LF,
                            // but what it really means is that the previous PS command put us in console mode, so we can
                            // use the hw flow control for responses that's not supported for the PS command.

                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                        if (i == 4)
                        {
                            throw;
                        }
                    }
                }

                // PS is sent whether or not a stream is running, and the blank line that follows
                // produces a prompt to read up to.
                this.Device.Write("PS\r");
                this.Device.WriteLine(" ");
                string reply = this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                // More than 40 characters before the prompt is taken as leftover stream data, so
                // the halt sequence is repeated once.
                if (reply.Length > 40)
                {
                    // we got some garbage before the prompt
                    // that should be 7Fs from the PS command
                    this.Device.Write("PS\r"); // turn off streaming
                    this.Device.ReadExisting(); // burn 3Fs from previous command
                    this.Device.WriteLine(" ");
                    this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt); // toss remaining 3Fs before prompt
                }

                // ENQ is retried up to five times, 150 ms apart, draining stray input before each
                // try; the first success ends the loop and a fifth timeout is rethrown.
                for (int i = 0; i <= 4; i++)
                {
                    try
                    {
                        Thread.Sleep(150);

                        this.Device.ReadExisting(); // burn stray 3Fs

                        this.ReadEnq(); // ENQ firmware is more error tolerant than ID

                        break;
                    }
                    catch (TimeoutException)
                    {
                        if (i == 4)
                        {
                            throw;
                        }
                    }
                }

                // Each helper drains input, sends one command and reads through the prompt, so
                // these calls can run one after another on the same console and fill the serial
                // number, rate and shunt caches.
                this.ReadSerialNumber();
                this.ReadSampleRate();
                this.ReadShunt();

                // ClearTare writes CLR without reading a reply; the ReadExisting at the start of
                // the next query discards any input that has arrived by then.
                this.ClearTare(); // clear tare value on sensor

                this.ReadMovingAverageFilterValue();
                this.ReadIirFilterValue();
                this.ReadBoxcarFilterValue();

                // Drains anything left so the first command from a caller starts on an empty
                // receive buffer.
                this.Device.ReadExisting();
            }
            catch (Exception ex)
            {
                SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0, "Error initializing LC411-USB: {0}", ex);

                // Only transport and timeout failures are wrapped; a SensorException from a parse
                // check or a FormatException from number parsing reaches the caller as thrown.
                if (ex is TimeoutException || ex is FtdiException)
                {
                    throw new SensorException("Error communicating with device", ex);
                }

                throw;
            }
        }

        public override void Close()
        {
            // Halting the stream first lets the streaming thread send its PS commands while the
            // device is still open; with no thread, StopStreaming only sets the stop event and
            // drains input.
            this.StopStreaming();
            base.Close();
        }

        /// <summary>
        /// Sends P and parses a reply such as "12.5 lb": the text is split at the first space, the
        /// number is parsed with the invariant culture and the trimmed unit is looked up in
        /// loadUnitsMapping, giving 12.5 with EngineeringUnit.Pound. A bad number or an unknown
        /// unit becomes SensorException.
        /// </summary>
        public Measurement GetLoad()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }
            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            try
            {
                // Discards stale input so the next ReadLine returns the reply to this P and not
                // leftovers from an earlier command.
                this.Device.ReadExisting();

                this.Device.WriteLine("P");

                string response = this.Device.ReadLine();
                // Consumes the prompt so it is not left in the buffer for the next command.
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                // At most two fields, so any spaces after the first one stay in the unit part,
                // which is trimmed before the lookup.
                string[] responseFields = response.Split(new[] { ' ' }, 2);
                if (responseFields.Length != 2)
                {
                    throw new SensorException("Unexpected response from P query");
                }

                try
                {
                    double returnValue = Double.Parse(responseFields[0], CultureInfo.InvariantCulture);
                    EngineeringUnit units = LC411HighSpeedUsbSensorD2xx.loadUnitsMapping[responseFields[1].Trim()];

                    return new Measurement(returnValue, units);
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
        /// Gets the current measurement on demand.
        /// </summary>
        public override Measurement GetMeasurement()
        {
            // The stopwatch is created only when the timing switch is on; exceptions from GetLoad
            // propagate without a trace.
            Stopwatch sw = null;
            if (SensorDiagnostics.GetMeasurementTiming.Enabled)
            {
                sw = new Stopwatch();
                sw.Start();
            }

            Measurement measurement = this.GetLoad();

            if (sw != null && sw.IsRunning)
            {
                long ms = sw.ElapsedMilliseconds;
                sw.Stop();
                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose,
                    0,
                    "({0}) {1}.{2} took {3} ms",
                    this.UsbSerialNumber, this.GetType().Name, MethodBase.GetCurrentMethod().Name, ms);
            }

            return measurement;
        }

        /// <summary>
        /// Sends B and waits for a binary reply instead of a text line: bytes collect in a 10-byte
        /// buffer as DataReceived signals arrive, and once at least six bytes start with 0xAA and
        /// 0x3B, Parse3BPacket decodes the four value bytes into the returned float. The whole wait
        /// is bounded by Device.ReadTimeout, 2500 ms after SetupDevice.
        /// </summary>
        public float GetFullPrecisionPressure()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }
            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            try
            {
                this.Device.ReadExisting();
                this.Device.WriteLine("B");

                byte[] readBuffer = new byte[10];
                int totalBytesRead = 0;
                DateTime start = DateTime.Now;
                float reading = float.NaN;

                using (AutoResetEvent readEvent = new AutoResetEvent(false))
                {
                    // done stops the handler from signalling once parsing has succeeded, and the
                    // handler is removed in the finally block before the event is disposed.
                    bool done = false;
                    EventHandler eventHandler = (s, e) =>
                    {
                        if (!done)
                        {
                            readEvent.Set();
                        }
                    };

                    try
                    {
                        // subscribe before we start polling for data
                        this.Device.DataReceived += eventHandler;

                        int bytesConsumed = 0;
                        while (bytesConsumed == 0)
                        {
                            // Two limits apply, one on a single wait for a DataReceived signal and
                            // one on the time since the B command was sent; either passing
                            // ReadTimeout ends the call with SensorException wrapping a
                            // TimeoutException.
                            if (!readEvent.WaitOne(this.Device.ReadTimeout) || (DateTime.Now - start).TotalMilliseconds > this.Device.ReadTimeout)
                            {
                                throw new SensorException("Timeout waiting for B query response.", new TimeoutException());
                            }

                            int bytesToRead = this.Device.GetBytesToRead();
                            // The read appends after the bytes already received, at most what
                            // still fits in the 10 bytes of readBuffer.
                            totalBytesRead += this.Device.Read(readBuffer, totalBytesRead, Math.Min(bytesToRead, readBuffer.Length - totalBytesRead));

                            // Six is the smallest packet, two header bytes plus four value bytes;
                            // with fewer bytes, or a first byte that is not 0xAA, the loop waits
                            // for more data.
                            if (totalBytesRead < 6 || readBuffer[0] != LC411HighSpeedUsbSensorD2xx.ControlByte)
                            {
                                continue;
                            }

                            // Only the bytes received are parsed. A packet cut off, also in the
                            // middle of a doubled 0xAA, gives zero consumed and more data is awaited.
                            if (readBuffer[1] == 0x3B)
                            {
                                // Take copies only the bytes actually received, so Parse3BPacket
                                // sees the real end of data; with an escaped value such as AA 3B
                                // 01 AA AA 02 03, seven bytes are consumed rather than six.
                                reading = LC411HighSpeedUsbSensorD2xx.Parse3BPacket(readBuffer.Take(totalBytesRead).ToArray(), 0, out bytesConsumed);
                            }
                        }

                        done = true;
                    }
                    finally
                    {
                        this.Device.DataReceived -= eventHandler;
                    }
                }

                // reading holds the decoded float here, because the loop exits only after
                // Parse3BPacket reports consumed bytes.
                return reading;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Starts a stream only when none is running; a second call while streaming does nothing.
        /// </summary>
        public void StartStreaming()
        {
            if (!this.IsStreaming)
            {
                // The stop event is cleared first because a StopStreaming call with no thread to
                // consume it leaves it signalled, which would end the new thread at once.
                // notStreamingEvent is reset before the thread starts, so IsStreaming is already
                // true when this method returns.
                this.requestStopStreamingEvent.Reset();
                this.notStreamingEvent.Reset();

                this.streamingThread = new Thread(this.StreamingThreadLoop);
                this.streamingThread.IsBackground = true;
                // A background thread does not keep the process alive; the name carries the
                // device's USB serial number for diagnostics.
                this.streamingThread.Name = "LC411-USB (" + this.Device.DeviceInfo.SerialNumber + ") Stream";
                this.streamingThread.Start();
            }
        }

        /// <summary>
        /// Signals the thread, waits up to 10 seconds for it to send its halt commands and exit,
        /// then drains input. The thread checks the signal between reads, at least every 100 ms.
        /// </summary>
        public void StopStreaming()
        {
            // requestStopStreamingEvent is an AutoResetEvent, so the WaitOne(0) in the thread that
            // sees this signal also clears it.
            this.requestStopStreamingEvent.Set();

            if (this.streamingThread != null)
            {
                // Join on a thread that has already finished returns at once, so repeated calls do
                // not wait again.
                this.streamingThread.Join(TimeSpan.FromSeconds(10));
            }

            if (this.IsInitialized)
            {
                // make sure there is no junk left in the buffer
                // PS command (sent on stop streaming) may have unsent data
                this.Device.ReadExisting();
            }
        }

        /// <summary>
        /// Sends TARE without waiting for a reply; the ReadExisting of the next query discards any
        /// response that has arrived by then. IsStreaming is not checked here.
        /// </summary>
        public void SetTare()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            this.Device.ReadExisting();
            this.Device.WriteLine("TARE");
        }

        /// <summary>
        /// Sends CLR with the same fire-and-forget pattern as SetTare; Initialize calls it so each
        /// session starts with no tare applied on the sensor.
        /// </summary>
        public void ClearTare()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            this.Device.ReadExisting();
            this.Device.WriteLine("CLR");
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Sets the serial framing that all console parsing relies on: 8 data bits, no parity, one
        /// stop bit, no handshaking and ASCII text.
        /// </summary>
        protected override void SetupDevice()
        {
            try
            {
                this.Device.BaudRate = 115200;

                // Set data characteristics
                this.Device.DataBits = 8;
                this.Device.Parity = Parity.None;
                this.Device.StopBits = StopBits.One;
                this.Device.Handshake = Handshake.None;

                // put a CR on every write and read a \r\n newline
                this.Device.NewLine = "\r\n";

                this.Device.Encoding = Encoding.ASCII;

                // 2500 ms bounds every ReadLine and ReadTo and the whole B reply wait in
                // GetFullPrecisionPressure; WriteSampleRate raises it to 5000 ms for its own
                // exchange and restores it afterwards.
                this.Device.ReadTimeout = 2500;
                this.Device.WriteTimeout = 2500;

                this.Device.ReceiveBufferSize = 320;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// The stream is asked to stop and the thread gets one second to finish before the base
        /// class disposes; unlike StopStreaming, no input is drained here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.streamingThread != null)
            {
                this.requestStopStreamingEvent.Set();

                if (this.streamingThread != null)
                {
                    this.streamingThread.Join(1000);
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs on the streaming thread. The delegate is copied to a local so a handler removed
        /// concurrently cannot leave a null between the check and the call, and a throwing handler
        /// is traced and swallowed so the stream keeps running.
        /// </summary>
        protected virtual void OnMeasurementsAvailable(MeasurementsAvailableEventArgs args)
        {
            try
            {
                EventHandler<MeasurementsAvailableEventArgs> measurementsAvailable = this.MeasurementsAvailable;
                if (measurementsAvailable != null)
                {
                    measurementsAvailable(this, args);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Error in {0} MeasurementsAvailable handler: {1}", this.GetType().Name, e.Message);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Decodes one packet at offset: 0xAA, 0x3B, then four value bytes in which each 0xAA is an
        /// escape whose following byte is taken literally. Returns the float built from those bytes
        /// in the machine's byte order and sets bytesConsumed to the packet's length in the buffer,
        /// or returns 0 with bytesConsumed 0 when the buffer ends before four value bytes.
        /// </summary>
        private static float Parse3BPacket(byte[] buffer, int offset, out int bytesConsumed)
        {
            // The header check runs only when both header bytes are in the buffer; with fewer, the
            // value loop finds no data and zero is reported as consumed.
            if (offset + 1 < buffer.Length)
            {
                if (buffer[offset] != LC411HighSpeedUsbSensorD2xx.ControlByte || buffer[offset + 1] != 0x3B)
                {
                    throw new FormatException("Not a valid 3B packet");
                }
            }

            byte[] floatBuffer = new byte[sizeof(float)];
            int pos = 0;
            // Example: AA 3B 01 AA AA 02 03 at offset 0 reads 01, skips the escape at index 3,
            // takes the 0xAA at index 4, then 02 and 03, leaving nextOffset at 7.
            int nextOffset = offset + 2;
            while (pos < floatBuffer.Length && nextOffset < buffer.Length)
            {
                // if the next byte is a control byte, look-ahead again to see
                //   if the value is a control byte that their intended
                if (buffer[nextOffset] == LC411HighSpeedUsbSensorD2xx.ControlByte)
                {
                    nextOffset++;
                }

                // An escape byte that is the last byte in the buffer means its literal byte has
                // not arrived yet.
                if (nextOffset >= buffer.Length)
                {
                    // no more data to parse
                    bytesConsumed = 0;
                    return 0.0f;
                }

                floatBuffer[pos++] = buffer[nextOffset++];
            }
            if (pos != 4)
            {
                // because we arrived at the end of the buffer, don't consume any bytes, 
                //   and just let the caller try again with a bigger buffer
                bytesConsumed = 0;
                return 0.0f;
            }

            // Includes header and escape bytes, 7 in the example above, so the caller's next
            // offset lands on the following packet.
            bytesConsumed = nextOffset - offset;
            return BitConverter.ToSingle(floatBuffer, 0);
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
        /// Sends ENQ and reads three lines before the prompt: firmware name, firmware version and a
        /// range line such as "0 to 500 lb". The range line splits into at most four fields whose
        /// second must be "to", giving low 0, high 500 and unit Pound. The three strings are stored
        /// before that check, so they stay cached even when it throws.
        /// </summary>
        private void ReadEnq()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            try
            {
                this.Device.ReadExisting();

                this.Device.WriteLine("ENQ");

                this.firmwareName = this.Device.ReadLine();
                this.firmwareVersion = this.Device.ReadLine();
                this.calibratedRange = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                string[] responseFields = this.calibratedRange.Split(new[] { ' ' }, 4);
                if (responseFields.Length != 4 || responseFields[1] != "to")
                {
                    throw new SensorException("Unexpected response to ENQ query");
                }

                // The unit is looked up before the numbers are parsed, so a unit missing from
                // loadUnitsMapping leaves both range limits unset.
                this.unitOfMeasure = LC411HighSpeedUsbSensorD2xx.loadUnitsMapping[responseFields[3]];
                this.lowRange = Double.Parse(responseFields[0], CultureInfo.InvariantCulture);
                this.highRange = Double.Parse(responseFields[2], CultureInfo.InvariantCulture);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }


        /// <summary>
        /// Expects a reply of the form "SERIAL NUMBER = value"; splitting into at most four fields
        /// keeps any spaces inside the value, which is cached whole.
        /// </summary>
        private void ReadSerialNumber()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            try
            {
                this.Device.ReadExisting();
                this.Device.WriteLine("SNR");

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                const int expectedAnswerParts = 4;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts
                    || answerPieces[0] != "SERIAL"
                    || answerPieces[1] != "NUMBER"
                    || answerPieces[2] != "=")
                {
                    throw new SensorException("Unexpected response to SNR query");
                }

                this.serialNumber = answerPieces[3];
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Reuses the P query and counts the digits after the decimal point of its numeric field.
        /// </summary>
        private void ReadCalibratedDecimalPlaces()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            try
            {
                this.Device.ReadExisting();

                this.Device.WriteLine("P");

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                string[] responseFields = response.Split(new[] { ' ' }, 2);
                if (responseFields.Length != 2)
                {
                    throw new SensorException("Unexpected response from P query");
                }

                int dotIndex = responseFields[0].IndexOf('.');
                if (dotIndex != -1)
                {
                    // Example: "12.345 lb" gives "12.345", a point at index 2 and trimmed length
                    // 6, so 6 - 3 = 3 places; "100 lb" has no point and gives 0.
                    this.calibratedDecimalPlaces = responseFields[0].Trim().Length - (dotIndex + 1);
                }
                else
                {
                    this.calibratedDecimalPlaces = 0;
                }
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Expects "RATE = n"; n is parsed as an invariant-culture integer and cast to the rate
        /// enum, and a parse failure becomes SensorException.
        /// </summary>
        private void ReadSampleRate()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            try
            {
                this.Device.ReadExisting();

                this.Device.WriteLine("RATE");

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                const int expectedAnswerParts = 3;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "RATE" || answerPieces[1] != "=")
                {
                    throw new SensorException("Unexpected response to RATE query");
                }

                try
                {
                    // The cast does not check that n names a defined enum member, so any integer
                    // is stored.
                    this.sampleRate = (PX409HighSpeedSampleRate)Int32.Parse(answerPieces[2], CultureInfo.InvariantCulture);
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
        /// Expects "SHUNT = n", caches n as ShuntType and returns it. This method has no catch
        /// block, so FtdiException reaches the caller unwrapped.
        /// </summary>
        private ShuntType ReadShunt()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            this.Device.ReadExisting();

            this.Device.WriteLine("SHUNT");
            string response = this.Device.ReadLine();
            this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

            const int expectedAnswerParts = 3;
            string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
            if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "SHUNT" || answerPieces[1] != "=")
            {
                throw new SensorException("Unexpected response to SHUNT query");
            }

            this.shuntType = (ShuntType)Int32.Parse(answerPieces[2]);
            return this.shuntType.Value;
        }

        /// <summary>
        /// Sends "RATE n" with the enum's integer value, drops the first reply line, reads "RATE =
        /// n" from the second and caches the echoed rate.
        /// </summary>
        private void WriteSampleRate(PX409HighSpeedSampleRate rate)
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            try
            {
                // The original timeout is saved so the finally block restores it even when a read
                // times out.
                int originalReadTimeout = this.Device.ReadTimeout;

                // playback live response has a timing error that takes 5 seconds to resolve
                this.Device.ReadTimeout = 5000;
                string response;

                try
                {
                    this.Device.ReadExisting();
                    this.Device.WriteLine("RATE " + ((int)rate).ToString(CultureInfo.InvariantCulture));
                    // The first line after the command is read and discarded; the rate is parsed
                    // from the second.
                    this.Device.ReadLine();

                    response = this.Device.ReadLine();
                    this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);
                }
                finally
                {
                    this.Device.ReadTimeout = originalReadTimeout;
                }

                const int expectedAnswerParts = 3;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "RATE" || answerPieces[1] != "=")
                {
                    throw new SensorException("Unexpected response to RATE command");
                }

                try
                {
                    this.sampleRate = (PX409HighSpeedSampleRate)Int32.Parse(answerPieces[2], CultureInfo.InvariantCulture);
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
        /// Same exchange as WriteSampleRate at the normal read timeout; RemoveEmptyEntries lets
        /// repeated spaces between SHUNT, = and the value still yield three fields.
        /// </summary>
        private void WriteShunt(ShuntType shunt)
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            if (this.IsStreaming)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustNotBeStreamingException();
            }

            this.Device.ReadExisting();
            this.Device.WriteLine("SHUNT " + ((int)shunt).ToString(CultureInfo.InvariantCulture));
            this.Device.ReadLine();

            string response = this.Device.ReadLine();
            this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

            const int expectedAnswerParts = 3;
            string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts, StringSplitOptions.RemoveEmptyEntries);
            if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "SHUNT" || answerPieces[1] != "=")
            {
                throw new SensorException("Unexpected response to SHUNT command");
            }

            this.shuntType = (ShuntType)Int32.Parse(answerPieces[2]);
        }

        /// <summary>
        /// Sends MFILTER and expects "M = n"; n is cached and returned. IsInitialized is checked
        /// but IsStreaming is not.
        /// </summary>
        private int ReadMovingAverageFilterValue()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            try
            {
                this.Device.ReadExisting();

                this.Device.WriteLine("MFILTER");

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                const int expectedAnswerParts = 3;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "M" || answerPieces[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER query");
                }

                int value = Int32.Parse(answerPieces[2]);
                this.movingAverageFilterValue = value;
                return value;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends "MFILTER n" and caches the value from the "M = n" reply, which is the device's
        /// value rather than the argument; unlike the rate and shunt writes, the first reply line
        /// is the one parsed.
        /// </summary>
        private void WriteMovingAverageFilterValue(int value)
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            try
            {
                this.Device.ReadExisting();
                this.Device.WriteLine("MFILTER " + value.ToString(CultureInfo.InvariantCulture));

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                const int expectedAnswerParts = 3;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "M" || answerPieces[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER command");
                }

                int readValue = Int32.Parse(answerPieces[2]);
                this.movingAverageFilterValue = readValue;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Same exchange as the moving average query, with IFILTER and an "I = n" reply.
        /// </summary>
        private int ReadIirFilterValue()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            try
            {
                this.Device.ReadExisting();

                this.Device.WriteLine("IFILTER");

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                const int expectedAnswerParts = 3;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "I" || answerPieces[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER query");
                }

                int value = Int32.Parse(answerPieces[2]);
                this.iirFilterValue = value;
                return value;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends "IFILTER n" and caches the value the device reports in its "I = n" reply.
        /// </summary>
        private void WriteIirFilterValue(int value)
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            try
            {
                this.Device.ReadExisting();
                this.Device.WriteLine("IFILTER " + value.ToString(CultureInfo.InvariantCulture));

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                const int expectedAnswerParts = 3;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "I" || answerPieces[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER command");
                }

                int readValue = Int32.Parse(answerPieces[2]);
                this.iirFilterValue = readValue;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends AVG and expects "AVG = n"; n is cached and returned.
        /// </summary>
        private int ReadBoxcarFilterValue()
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            try
            {
                this.Device.ReadExisting();

                this.Device.WriteLine("AVG");

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                const int expectedAnswerParts = 3;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "AVG" || answerPieces[1] != "=")
                {
                    throw new SensorException("Unexpected response to AVG query");
                }

                int value = Int32.Parse(answerPieces[2]);
                this.boxcarFilterValue = value;
                return value;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends "AVG n" and caches the value the device reports in its "AVG = n" reply.
        /// </summary>
        private void WriteBoxcarFilterValue(int value)
        {
            if (!this.IsInitialized)
            {
                throw LC411HighSpeedUsbSensorD2xx.MustBeInitializedException();
            }

            try
            {
                this.Device.ReadExisting();
                this.Device.WriteLine("AVG " + value.ToString(CultureInfo.InvariantCulture));

                string response = this.Device.ReadLine();
                this.Device.ReadTo(LC411HighSpeedUsbSensorD2xx.UserPrompt);

                const int expectedAnswerParts = 3;
                string[] answerPieces = response.Split(new[] { ' ' }, expectedAnswerParts);
                if (answerPieces.Length != expectedAnswerParts || answerPieces[0] != "AVG" || answerPieces[1] != "=")
                {
                    throw new SensorException("Unexpected response to AVG command");
                }

                int readValue = Int32.Parse(answerPieces[2]);
                this.boxcarFilterValue = readValue;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends PC, then repeatedly waits up to 100 ms for data, appends new bytes to any partial
        /// packet kept from the previous pass, decodes complete packets and raises them as one
        /// timed batch. It restarts the stream after 3.5 and 7 seconds without data, gives up after
        /// about 10 seconds, and on a normal exit sends PS twice.
        /// </summary>
        private void StreamingThreadLoop()
        {
            // Timestamps are built as captureStart plus stopwatch elapsed time, so sample times
            // advance with the stopwatch rather than with repeated DateTime.Now calls.
            Stopwatch idleSw = new Stopwatch();

            using (ManualResetEvent dataReceivedEvent = new ManualResetEvent(false))
            {
                EventHandler dataReceivedHandler = (s, e) => { dataReceivedEvent.Set(); };

                try
                {
                    // Subscribed before PC is sent so the first data arrival already sets the
                    // event.
                    this.Device.DataReceived += dataReceivedHandler;

                    this.Device.ReadExisting();

                    this.Device.WriteLine("PC");

                    DateTime captureStart = DateTime.Now;
                    idleSw.Start();
                    // The first batch's interval is measured from the moment streaming began.
                    DateTime lastCapture = captureStart + idleSw.Elapsed;

                    byte[] readBuffer = new byte[10];
                    // Count of bytes at the start of readBuffer that belong to a packet cut off at
                    // the end of the previous chunk.
                    int partialMeasurementCount = 0;
                    int consecutiveTimeouts = 0;

                    while (!this.requestStopStreamingEvent.WaitOne(0))
                    {
                        if (!dataReceivedEvent.WaitOne(100))
                        {
                            // no data for a while
                            if (consecutiveTimeouts++ > 100) // 10 seconds
                            {
                                // The post-increment compares the old count, so this branch runs
                                // on the 102nd consecutive empty wait, after about 10.2 seconds;
                                // setting the stop event lets the loop condition end the thread
                                // through the normal PS shutdown.
                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Error, 0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff}: Stopping streaming because of 10 seconds streaming with no data.",
                                    captureStart + idleSw.Elapsed);

                                this.requestStopStreamingEvent.Set();
                                continue;
                            }

                            // Checked after the increment, so these match the 35th and 70th empty
                            // waits. The restart does not reset consecutiveTimeouts, so the 10
                            // second limit still counts from the first empty wait.
                            if (consecutiveTimeouts == 35 || // 3.5 seconds
                                consecutiveTimeouts == 70)  // 7 seconds
                            {
                                // resync streaming on the wire
                                this.Device.Close();
                                // Closing and reopening the device, then sending PC again,
                                // restarts the stream; captureStart and lastCapture are reset so
                                // the next batch's interval is measured from the restart.
                                this.Device.Open();

                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Warning, 0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff}: Reseting streaming because of 3.5 seconds streaming with no data.",
                                    captureStart + idleSw.Elapsed);

                                this.Device.WriteLine("PC");
                                captureStart = DateTime.Now;
                                idleSw.Restart();
                                lastCapture = captureStart + idleSw.Elapsed;
                            }

                            continue;
                        }
                        
                        // The event is reset before the byte count is taken. Data that arrives
                        // after this point sets the event again and is read on the next pass.
                        dataReceivedEvent.Reset();

                        int currentBytesToRead = this.Device.GetBytesToRead();

                        // The carried-over partial packet comes first, then the new bytes; for
                        // example 3 kept bytes and 20 new ones make a 23-byte buffer with the new
                        // data from index 3.
                        int streamBufferLength = currentBytesToRead + partialMeasurementCount;
                        byte[] streamBuffer = new byte[streamBufferLength];
                        Buffer.BlockCopy(readBuffer, 0, streamBuffer, 0, partialMeasurementCount);
                        this.Device.Read(streamBuffer, partialMeasurementCount, currentBytesToRead);
                        // Any received data clears the empty-wait count, so the restart and stop
                        // thresholds need that many waits in a row without data.
                        consecutiveTimeouts = 0;

                        int offset = 0;
                        // One timestamp for the whole chunk; the values in it are spread over the
                        // time since the previous batch below.
                        DateTime measurementTime = captureStart + idleSw.Elapsed;
                        List<float> capturedValues = new List<float>();
                        
                        if (streamBuffer.Length > 4 &&
                            streamBuffer[0] == LC411HighSpeedUsbSensorD2xx.ControlByte && streamBuffer[1] == 0x3B &&
                            streamBuffer[2] == LC411HighSpeedUsbSensorD2xx.ControlByte && streamBuffer[3] == 0x3B)
                        {
                            if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                            {
                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff}: Double packet header (0xAA, 0x3B)", measurementTime);
                            }

                            // double-packet mode, the stream is '0xAA, 0x3B' + 4-bytes + 0xAA + 4-bytes [+ 0xAA + 3B + 4-bytes ...]
                            offset = 2;
                        }

                        bool unexpectedData = false;
                        // packetEnd starts at offset, so a header at the starting position is
                        // accepted even when the byte before it is 0xAA, as happens after the
                        // double-header skip.
                        int packetEnd = offset;

                        // Scans for packets of 0xAA, 0x3B and four value bytes. A 0xAA right after
                        // another 0xAA is a doubled data byte, not a header, so it cannot start a
                        // packet unless the packet before ended there. Bytes that match no header
                        // are skipped one at a time and flagged for the hex dump below.
                        while (offset <= streamBuffer.Length - 6)
                        {
                            if (streamBuffer.Length - offset >= 6 &&
                                streamBuffer[offset] == LC411HighSpeedUsbSensorD2xx.ControlByte &&
                                (offset < 1 || offset == packetEnd || streamBuffer[offset - 1] != LC411HighSpeedUsbSensorD2xx.ControlByte) &&
                                streamBuffer[offset + 1] == 0x3B)
                            {
                                int consumed = 0;
                                float value = LC411HighSpeedUsbSensorD2xx.Parse3BPacket(streamBuffer, offset, out consumed);
                                // Zero consumed means the packet's escaped bytes run past the end
                                // of the chunk; the scan stops and the bytes from offset on are
                                // kept for the next pass.
                                if (consumed == 0)
                                {
                                    // end of buffer reached
                                    break;
                                }

                                offset += consumed;
                                // Marks where the next packet may start directly after a 0xAA that
                                // ended this one.
                                packetEnd = offset;
                                capturedValues.Add(value);
                            }
                            else
                            {
                                // A byte that starts no packet is stepped over and is not kept for
                                // the next chunk.
                                unexpectedData = true;
                                if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                                {
                                    SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0,
                                        "{0:yyyy/MM/dd hh:mm:ss.fffff}: Unexpected byte in data stream @ {1}", measurementTime, offset);
                                }
                                // unexpected data
                                offset++;
                            }
                        }

                        if (capturedValues.Count > 0)
                        {
                            // Example: 100 ms since lastCapture and 4 values give 25 ms, so
                            // samples are stamped lastCapture plus 25, 50, 75 and 100 ms, the last
                            // one equal to measurementTime.
                            TimeSpan captureInterval = TimeSpan.FromTicks((measurementTime - lastCapture).Ticks / capturedValues.Count);

                            List<Measurement> measureBatch = new List<Measurement>();

                            DateTime sampleTime = lastCapture + captureInterval;
                            for (int i = 0; i < capturedValues.Count; i++)
                            {
                                measureBatch.Add(new Measurement(capturedValues[i], this.UnitOfMeasure, sampleTime));
                                sampleTime += captureInterval;
                            }

                            // The next batch's interval starts where this one ended, so timestamps
                            // stay continuous across chunks.
                            lastCapture = measurementTime;
                            this.OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(measureBatch));
                        }

                        // The hex dump of the whole chunk is built only when the diagnostic switch
                        // is on.
                        if (unexpectedData && SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                        {
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < streamBuffer.Length; i++)
                            {
                                sb.AppendFormat("{0:X2}", streamBuffer[i]);
                            }
                            SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0,
                                "Stream Error: Stream={{{0}}}", sb.ToString());
                        }

                        // Bytes after the last decoded packet are copied to the front of
                        // readBuffer and placed ahead of the next chunk's data.
                        if (offset < streamBuffer.Length)
                        {
                            partialMeasurementCount = streamBuffer.Length - offset;
                            Buffer.BlockCopy(streamBuffer, offset, readBuffer, 0, partialMeasurementCount);
                        }
                        else
                        {
                            partialMeasurementCount = 0;
                        }
                    }

                    // PS is sent twice, 200 ms apart, and input is drained after another 200 ms,
                    // so the console has stopped streaming before the thread exits.
                    this.Device.Write("PS\r");
                    Thread.Sleep(200);
                    this.Device.Write("PS\r");

                    Thread.Sleep(200);
                    this.Device.ReadExisting();
                }
                catch (Exception ex) when (ex is FtdiException || ex is TimeoutException || ex is ArgumentException)
                {
                    // FTDI, timeout and argument errors end the stream with a trace instead of an
                    // unhandled exception on the background thread; the PS shutdown commands are
                    // skipped on this path.
                    SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0,
                        "{1:O}: FTDI error while streaming binary readings {2}: {0}", ex, DateTime.Now, this.Identifier);
                }
                catch (ThreadAbortException)
                {
                }
                finally
                {
                    idleSw.Stop();
                    this.Device.DataReceived -= dataReceivedHandler;
                    // Set on every exit path, so IsStreaming turns false and the console queries
                    // that check it are allowed again.
                    this.notStreamingEvent.Set();
                }
            }
        }

        #endregion

        // no nullable dictionary indexer
        private static readonly Dictionary<string, EngineeringUnit> loadUnitsMapping = new Dictionary<string, EngineeringUnit>
                               {
                                   {String.Empty, EngineeringUnit.Unknown},
                                   {"lb", EngineeringUnit.Pound},
                                   {"oz", EngineeringUnit.Ounce},
                                   {"N", EngineeringUnit.Newton},
                                   {"kN", EngineeringUnit.Kilonewton},
                                   {"g", EngineeringUnit.Gram},
                                   {"kg", EngineeringUnit.Kilogram},
                                   {"MT", EngineeringUnit.MetricTonne}
                               };

        /// <summary>
        /// Every console reply is read up to this prompt so the rest of the response is consumed
        /// before the next command.
        /// </summary>
        private const string UserPrompt = ">";
        /// <summary>
        /// Assigned to IdentifierPrefix in the constructor.
        /// </summary>
        private const string IdPrefix = "LC411-USB";
        /// <summary>
        /// Starts a packet header when followed by 0x3B, and inside packet values acts as an escape
        /// whose next byte is taken literally.
        /// </summary>
        private const byte ControlByte = 0xAA;

        /// <summary>
        /// Cached by ReadEnq; null or empty makes the matching getter query the device again.
        /// </summary>
        private string firmwareName;
        private string firmwareVersion;
        private string calibratedRange;
        /// <summary>
        /// Nullable so HasValue tells a setting not yet read apart from a real value.
        /// </summary>
        private EngineeringUnit? unitOfMeasure;
        private double? lowRange;
        private double? highRange;

        private string serialNumber;

        private int? calibratedDecimalPlaces;

        private PX409HighSpeedSampleRate? sampleRate;

        private int? movingAverageFilterValue;
        private int? iirFilterValue;
        private int? boxcarFilterValue;

        private ShuntType? shuntType;

        /// <summary>
        /// Set by StopStreaming and Dispose; the streaming loop polls it with WaitOne(0), which
        /// also clears it.
        /// </summary>
        private AutoResetEvent requestStopStreamingEvent;
        /// <summary>
        /// Set while idle and reset for the lifetime of a stream; IsStreaming reads its state.
        /// </summary>
        private ManualResetEvent notStreamingEvent;
        /// <summary>
        /// Kept after the thread ends; StopStreaming and Dispose join it.
        /// </summary>
        private Thread streamingThread;
    }
}
