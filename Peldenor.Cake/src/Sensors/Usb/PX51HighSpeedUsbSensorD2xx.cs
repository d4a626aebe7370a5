/*
 * Drives a pressure sensor over an FTDI serial link. It uses a text command protocol whose replies
 * end in a ">" prompt, and a binary packet format for single full-precision reads and continuous
 * streaming. Initialize brings the link to a known state and caches the identity, range and filter
 * settings; the lazy properties read those caches and query the device only when a value is
 * missing. Each text query drains pending input, writes a command, reads the reply lines and then
 * reads to the prompt. StartStreaming runs a background thread that turns packets into timestamped
 * measurements, sharing a stop event and a not-streaming event with this object.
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
    /// <summary>
    /// Queries reject calls before initialization, and the ENQ, SNR, P, RATE and B queries also
    /// reject calls while streaming, because the streaming thread owns the incoming byte stream
    /// then.
    /// </summary>
    [UsbDescription("USBPX3")]
    public class PX51HighSpeedUsbSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription, IStreamMeasurements, ICalibratedPressureRange, ICalibratedRange
    {
        /// <summary>
        /// Every text reply ends with this prompt. Reading up to it consumes the rest of a reply,
        /// so leftover text is not taken as the start of the next command's answer.
        /// </summary>
        private const string UserPrompt = ">";
        /// <summary>
        /// Assigned to IdentifierPrefix in the constructor.
        /// </summary>
        private const string IdPrefix = "PX51-USBH";

        /// <summary>
        /// Maps the unit text the device prints after a value to a unit and a reference type.
        /// Lookups use exact, case-sensitive keys, so spacing matters: "PSIG" and "PSI G" are
        /// separate entries with the same result. A key not listed makes the indexer throw
        /// KeyNotFoundException. A bare "in-H2O" maps to gauge, while a bare "in-Hg" maps to
        /// absolute.
        /// </summary>
        private static readonly Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>> pressureUnitsMapping = new Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>>
        {
            { string.Empty, Tuple.Create(EngineeringUnit.Unknown, PressureReferenceType.Unknown) },
            { "PSIG", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Gauge) },
            { "PSI G", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Gauge) },
            { "PSIA", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Absolute) },
            { "PSI A", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Absolute) },
            { "PSI D", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Differential) },
            { "PSI V", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Vacuum) },
            { "in-H2O", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Gauge) },
            { "in-H2O G", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Gauge) },
            { "in-H2O A", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Absolute) },
            { "in-H2O V", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Vacuum) },
            { "in-H2O D", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Differential) },
            { "in-Hg G", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Gauge) },
            { "in-Hg", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Absolute) },
            { "in-Hg A", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Absolute) },
            { "in-Hg D", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Differential) },
            { "in-Hg V", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Vacuum) },
            { "bar G", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Gauge) },
            { "bar A", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Absolute) },
            { "bar V", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Vacuum) },
            { "bar D", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Differential) },
            { "mb G", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Gauge) },
            { "mb A", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Absolute) },
            { "mb V", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Vacuum) },
            { "mb D", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Differential) },
            { "hPa G", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Gauge) },
            { "hPa A", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Absolute) },
            { "hPa V", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Vacuum) },
            { "hPa D", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Differential) },
            { "kPa G", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Gauge) },
            { "kPa A", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Absolute) },
            { "kPa V", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Vacuum) },
            { "kPa D", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Differential) },
            { "torr G", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Gauge) },
            { "torr A", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Absolute) },
            { "torr V", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Vacuum) },
            { "torr D", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Differential) },
            { "mmHg G", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Gauge) },
            { "mmHg A", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Absolute) },
            { "mmHg V", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Vacuum) },
            { "mmHg D", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Differential) },
            { "ft-H2O G", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Gauge) },
            { "ft-H2O A", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Absolute) },
            { "ft-H2O V", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Vacuum) },
            { "ft-H2O D", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Differential) },
        };

        /// <summary>
        /// Filled together by ReadEnq: the three ENQ reply lines plus the unit, reference and range
        /// values parsed from the third line.
        /// </summary>
        private string firmwareName, firmwareVersion, calibratedRange;
        private EngineeringUnit? unitOfMeasure;
        private PressureReferenceType? pressureReferenceType;
        private double? lowRange, highRange;

        /// <summary>
        /// Caches for settings that each have their own query. Each is filled by its Read method or
        /// by a successful Write, and null means not yet read.
        /// </summary>
        private string serialNumber;
        private int? calibratedDecimalPlaces;
        private PX409HighSpeedSampleRate? sampleRate;
        private int? movingAverageFilterValue;
        private int? iirFilterValue;
        private int? boxcarFilterValue;

        /// <summary>
        /// Auto-reset stop request. The streaming loop polls it with WaitOne(0), which clears the
        /// signal when it returns true. StartStreaming resets it, so a request left over from an
        /// earlier stop cannot end a new stream at once.
        /// </summary>
        private readonly AutoResetEvent requestStopStreamingEvent;
        /// <summary>
        /// Signaled while no stream runs. StartStreaming resets it before starting the thread, and
        /// the thread's finally block sets it again. IsStreaming therefore turns false only after
        /// the loop has stopped touching the device.
        /// </summary>
        private readonly ManualResetEvent notStreamingEvent;
        /// <summary>
        /// Replaced on each StartStreaming and kept after the thread ends. A later Join on a
        /// finished thread returns at once.
        /// </summary>
        private Thread streamingThread;

        /// <summary>
        /// Starts signaled as not streaming, with no stop request pending.
        /// </summary>
        public PX51HighSpeedUsbSensorD2xx(FtdiDeviceInfo deviceInfo)
            : base(deviceInfo)
        {
            IdentifierPrefix = IdPrefix;

            requestStopStreamingEvent = new AutoResetEvent(false);
            notStreamingEvent = new ManualResetEvent(true);
        }

        /// <summary>
        /// Raised on the streaming thread, not the caller's thread, once for each read that yields
        /// at least one packet. Handler exceptions are traced and swallowed by
        /// OnMeasurementsAvailable.
        /// </summary>
        public event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

        /// <summary>
        /// The ENQ-backed getters share one query. Any missing value triggers ReadEnq, which fills
        /// all seven cached fields or throws, so the returned value is set whenever ReadEnq returns
        /// normally.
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
        /// Read by the streaming thread for every sample. This works because Initialize has already
        /// cached the value; a ReadEnq started from inside a stream would throw, since IsStreaming
        /// is true.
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

        public PressureReferenceType PressureReference
        {
            get
            {
                if (!pressureReferenceType.HasValue)
                {
                    ReadEnq();
                }

                return pressureReferenceType.Value;
            }
        }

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
        /// Filled by the SNR query in ReadSerialNumber. It is separate from the USB serial number
        /// that appears in trace messages.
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
        /// Initialize does not read this, so the first access sends a P query and counts the
        /// decimal places in that one reading.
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
        /// The setter waits for the device to echo the new rate and caches the echoed value, not
        /// the requested one.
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
        /// Like the other two filter properties, the setter caches the number the device echoes
        /// back. Neither the getter nor the setter checks the streaming state.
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
        /// WaitOne(0) tests the not-streaming event without blocking. An unsignaled event means the
        /// streaming thread has not yet finished.
        /// </summary>
        public bool IsStreaming
        {
            get { return !notStreamingEvent.WaitOne(0); }
        }

        /// <summary>
        /// The order matters: baud switch and wake-up probes first, then PS, then ENQ and the
        /// setting reads, then CLR. Every exception is traced. Timeouts and FTDI errors are
        /// rethrown as SensorException; all others propagate unchanged.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            try
            {
                // A single "3" is written at 38400 baud, then the port goes back to the 115200
                // rate that SetupDevice also sets.
                Device.BaudRate = 38400;
                Device.Write("3");
                Device.BaudRate = 115200;

                // Up to five probes 150 ms apart, each sending a blank line and reading to the
                // prompt. The loop ends early only on a reply starting with "@command
                // unsupported"; any other reply moves on to the next probe. Timeouts on the first
                // four probes are ignored, and a timeout on the fifth propagates.
                for (var i = 0; i < 5; i++)
                {
                    try
                    {
                        Thread.Sleep(150);
                        Device.WriteLine(" ");
                        var line = Device.ReadTo(UserPrompt);
                        if (line.StartsWith("@command unsupported"))
                        {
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

                // PS is written, then a blank line probes the prompt. A reply longer than 40
                // characters before the prompt counts as leftover output, so PS is sent again,
                // input is drained and the prompt is read once more.
                Device.Write("PS\r");

                Device.WriteLine(" ");
                var response = Device.ReadTo(UserPrompt);
                if (response.Length > 40)
                {
                    Device.Write("PS\r");
                    Device.ReadExisting();
                    Device.WriteLine(" ");
                    Device.ReadTo(UserPrompt);
                }

                // ENQ is tried up to five times, each attempt starting with a 150 ms pause and a
                // drain of pending input. The first success ends the loop, and a timeout on the
                // fifth attempt propagates.
                for (var i = 0; i <= 4; i++)
                {
                    try
                    {
                        Thread.Sleep(150);
                        Device.ReadExisting();
                        ReadEnq();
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

                // Fills the remaining caches, so the property getters need no device traffic
                // later. CalibratedDecimalPlaces is the one cached value left unread.
                ReadSerialNumber();
                ReadSampleRate();
                ReadBoxcarFilterValue();
                ReadIirFilterValue();
                ReadMovingAverageFilterValue();

                // CLR clears any tare. Its reply is not read here, so the trailing ReadExisting
                // discards whatever is pending.
                ClearTare();
                Device.ReadExisting();
            }
            catch (Exception ex)
            {
                SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0, "Error initializing PX409-USBH: {0}", ex);
                if (ex is TimeoutException || ex is FtdiException)
                {
                    throw new SensorException("Error communicating with device", ex);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops the stream first, so the thread no longer uses the device when the base class
        /// closes it.
        /// </summary>
        public override void Close()
        {
            StopStreaming();
            base.Close();
        }

        /// <summary>
        /// Text reading via the P query. The value line is split at its first space only, so a unit
        /// containing spaces stays whole; e.g. "14.696 PSI A" gives 14.696 with the key "PSI A",
        /// which is Psi and Absolute. An unparsable number or an unknown unit becomes
        /// SensorException.
        /// </summary>
        public PressureMeasurement GetPressure()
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
                var line = Device.ReadLine();
                // Consumes the prompt after the value line, so the next command sees no leftover
                // text.
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 2);
                if (values.Length != 2)
                {
                    throw new SensorException("Unexpected response from P query");
                }

                try
                {
                    // The invariant culture keeps "." as the decimal separator whatever the
                    // machine's locale.
                    var pressure = double.Parse(values[0], CultureInfo.InvariantCulture);
                    var unitType = pressureUnitsMapping[values[1].Trim()];
                    return new PressureMeasurement(pressure, unitType.Item1, unitType.Item2);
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
        /// Does the same as GetPressure, timed only when the timing switch is on. The elapsed time
        /// is read before Stop and traced with the USB serial number, the runtime type name and
        /// this method's name.
        /// </summary>
        public override Measurement GetMeasurement()
        {
            Stopwatch timing = null;
            if (SensorDiagnostics.GetMeasurementTiming.Enabled)
            {
                timing = new Stopwatch();
                timing.Start();
            }

            var result = GetPressure();

            if (timing != null && timing.IsRunning)
            {
                var ms = timing.ElapsedMilliseconds;
                timing.Stop();
                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0,
                    "({0}) {1}.{2} took {3} ms",
                    this.UsbSerialNumber,
                    this.GetType().Name,
                    MethodBase.GetCurrentMethod().Name,
                    ms);
            }

            return result;
        }

        /// <summary>
        /// Sends B and returns the float from the binary packet that Parse3BPacket decodes.
        /// DataReceived wakes the loop, and each wake reads pending bytes into a 10-byte buffer.
        /// The loop ends once a packet parses with a nonzero consumed count. If the first two bytes
        /// are not the 0xAA, ';' header, nothing is parsed and the loop runs until a wait fails or
        /// ReadTimeout passes. That timeout is 2500 ms from SetupDevice, and either case throws
        /// SensorException wrapping TimeoutException.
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

            try
            {
                Device.ReadExisting();

                Device.WriteLine("B");

                var buffer = new byte[10];
                var count = 0;

                // Start of the overall deadline. Repeated DataReceived signals could keep each
                // single wait succeeding without a packet ever completing, so total elapsed time
                // is checked too.
                var start = DateTime.Now;
                var pressure = float.NaN;

                using (var resetEvent = new AutoResetEvent(false))
                {
                    // The done flag keeps the handler from signaling after the loop has finished
                    // and before the handler is removed in finally.
                    var done = false;
                    EventHandler dataReceived = (s, e) =>
                    {
                        if (!done)
                        {
                            resetEvent.Set();
                        }
                    };

                    try
                    {
                        Device.DataReceived += dataReceived;

                        int consumed = 0;
                        while (consumed == 0)
                        {
                            if (!resetEvent.WaitOne(Device.ReadTimeout) || (DateTime.Now - start).TotalMilliseconds > Device.ReadTimeout)
                            {
                                throw new SensorException("Timeout waiting for B query response.", new TimeoutException());
                            }

                            var readBytes = Device.GetBytesToRead();
                            // Bytes accumulate in a 10-byte buffer across DataReceived signals
                            // until at least six bytes, a full packet without escapes, are
                            // present. No more is read than the buffer still holds.
                            count += Device.Read(buffer, count, Math.Min(readBytes, buffer.Length - count));
                            if (count >= 6)
                            {
                                if (buffer[0] == 0xAA)
                                {
                                    // Only the bytes received are parsed. A packet cut off, also
                                    // in the middle of an escape, gives zero consumed.
                                    if (buffer[1] == ';')
                                    {
                                        // First two bytes are B query response
                                        pressure = Parse3BPacket(buffer.Take(count).ToArray(), 0, out consumed);
                                    }
                                }
                            }
                        }

                        // Set before the handler is removed, so a DataReceived arriving now no
                        // longer touches the reset event, which the using block disposes next.
                        done = true;
                    }
                    finally
                    {
                        // Removed in finally, so a timeout or parse exception does not leave this
                        // handler attached to the device.
                        Device.DataReceived -= dataReceived;
                    }
                }

                return pressure;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Does nothing if a stream is already running. Both events are reset before the thread
        /// starts, so IsStreaming is true as soon as this returns. The thread is a background
        /// thread, so it does not keep the process alive.
        /// </summary>
        public void StartStreaming()
        {
            if (!IsStreaming)
            {
                requestStopStreamingEvent.Reset();
                notStreamingEvent.Reset();
                streamingThread = new Thread(StreamingThreadLoop);
                streamingThread.IsBackground = true;
                streamingThread.Name = "PX51USBH (" + Device.DeviceInfo.SerialNumber + ") Stream";
                streamingThread.Start();
            }
        }

        /// <summary>
        /// Signals stop and waits up to 10 s for the thread, returning after that whether or not
        /// the thread has ended. If no stream is running, the signal stays set until the next
        /// StartStreaming resets it. Pending input is drained only when the sensor is initialized.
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
                Device.ReadExisting();
            }
        }

        /// <summary>
        /// TARE and CLR are written without reading a reply. Their reply text stays in the input
        /// until a later ReadExisting drains it, and neither method checks the streaming state.
        /// </summary>
        public void SetTare()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            Device.WriteLine("TARE");
        }

        public void ClearTare()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            Device.WriteLine("CLR");
        }
        
        /// <summary>
        /// Line settings for the text protocol: 115200 baud, 8 data bits, no parity, one stop bit,
        /// no handshake, CRLF lines in ASCII.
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
                // Bounds every ReadLine and ReadTo below, and is also the deadline for
                // GetFullPrecisionPressure. WriteSampleRate raises it for its own reads and
                // restores it afterwards.
                Device.ReadTimeout = 2500;
                Device.WriteTimeout = 2500;
                Device.ReceiveBufferSize = 320; // Let PX409 device buffer 32 samples while waiting for USB transmission
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Signals the stream to stop and waits at most 1 s before the base class disposes the
        /// device. Unlike Close, it does not drain input.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                requestStopStreamingEvent.Set();
                if (streamingThread != null)
                {
                    streamingThread.Join(1000);
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Copies the delegate first, so an unsubscribe on another thread cannot null it between
        /// the check and the call. Handler exceptions are traced and dropped, so the streaming loop
        /// keeps running.
        /// </summary>
        protected virtual void OnMeasurementsAvailable(MeasurementsAvailableEventArgs args)
        {
            var handler = MeasurementsAvailable;
            try
            {
                if (handler != null)
                    handler(this, args);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error in {0} MeasurementsAvailable handler: {1}", GetType().Name, ex.Message);
            }
        }
                 
        /// <summary>
        /// Decodes one binary packet at offset: the header bytes 0xAA and ';', then four payload
        /// bytes converted with BitConverter, so they are read in machine byte order. A payload
        /// 0xAA is preceded by an extra 0xAA that is skipped. E.g. AA 3B 01 02 03 04 consumes 6,
        /// and AA 3B 01 AA AA 03 04 gives 01 AA 03 04 and consumes 7. A buffer that ends too early
        /// returns 0 with bytesConsumed 0, which callers treat as incomplete.
        /// </summary>
        private static float Parse3BPacket(byte[] buffer, int offset, out int bytesConsumed)
        {
            // The header is checked only when both header bytes lie inside the buffer. A wrong
            // header throws FormatException.
            if (offset + 1 < buffer.Length)
            {
                if (buffer[offset] != 0xAA || buffer[offset + 1] != ';')
                {
                    throw new FormatException("Not a valid 3B packet (packet header)");    
                }
            }
            
            var data = new byte[4];
            var dataIndex = 0;

            var byteIndex = offset + 2;
            while (dataIndex < data.Length && byteIndex < buffer.Length)
            {
                // An escape byte that is the last byte in the buffer leaves nothing to take, and
                // the check below reports the packet as incomplete.
                if (buffer[byteIndex] == 0xAA)
                {
                    // Skip over header bytes in payload
                    ++byteIndex;
                }

                if (byteIndex >= buffer.Length)
                {
                    // Incomplete packet
                    bytesConsumed = 0;
                    return 0;
                }

                data[dataIndex++] = buffer[byteIndex++];
            }

            // Reached when the buffer ends before four payload bytes; e.g. AA 3B 01 02 stops with
            // dataIndex at 2.
            if (dataIndex != 4)
            {
                // Incomplete packet
                bytesConsumed = 0;
                return 0;
            }

            // Counted from offset, so escapes are included: two header bytes, four payload bytes
            // and one more per escape.
            bytesConsumed = byteIndex - offset;
            return BitConverter.ToSingle(data, 0);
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
        /// Sends ENQ and reads three lines: firmware name, firmware version and calibrated range.
        /// The text fields are stored before the range line is checked, so a bad range line still
        /// leaves them set.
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

                // The limit of four parts keeps a spaced unit whole; e.g. "0 to 100 PSI G" gives
                // 0, "to", 100 and "PSI G". The unit text is looked up as it stands, without
                // trimming.
                var values = calibratedRange.Split(new[] { ' ' }, 4);
                if (values.Length != 4 || values[1] != "to")
                {
                    throw new SensorException("Unexpected response to ENQ query");
                }

                // The unit is looked up before the numbers are parsed. An unknown unit throws
                // KeyNotFoundException, leaving the unit, reference and range caches unset.
                var unitType = pressureUnitsMapping[values[3]];
                unitOfMeasure = unitType.Item1;
                pressureReferenceType = unitType.Item2;
                lowRange = double.Parse(values[0], CultureInfo.InvariantCulture);
                highRange = double.Parse(values[2], CultureInfo.InvariantCulture);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Expects the line "SERIAL NUMBER = value". Splitting into at most four parts keeps any
        /// spaces inside the value. The prompt is read after the value is stored, so a timeout
        /// there still leaves serialNumber set.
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
                var line = Device.ReadLine();
                var values = line.Split(new[] { ' ' }, 4);
                if (values.Length != 4 || values[0] != "SERIAL" || values[1] != "NUMBER" || values[2] != "=")
                {
                    throw new SensorException("Unexpected response to SNR query");
                }

                serialNumber = values[3];

                Device.ReadTo(UserPrompt);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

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
                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 2);
                if (values.Length != 2)
                {
                    throw new SensorException("Unexpected response from P query");
                }

                // Counts the digits after the decimal point in the reading's text. E.g. "12.345"
                // has the point at index 2 and length 6, so 6 - (2 + 1) = 3 places; a value
                // without a point gives 0.
                var decimalPointIndex = values[0].IndexOf('.');
                if (decimalPointIndex != -1)
                {
                    calibratedDecimalPlaces = values[0].Trim().Length - (decimalPointIndex + 1);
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
        /// Parses "RATE = n" and casts the integer n directly to the rate enum. A non-numeric n
        /// becomes SensorException.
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
                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 3);
                if (values.Length != 3 || values[0] != "RATE" || values[1] != "=")
                {
                    throw new SensorException("Unexpected response to RATE query");
                }

                try
                {
                    sampleRate = (PX409HighSpeedSampleRate)int.Parse(values[2], CultureInfo.InvariantCulture);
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
        /// Sends "RATE n" with n as the enum's integer value. Of the two reply lines, the first is
        /// discarded and the second must read "RATE = n". The echoed n, not the requested rate, is
        /// cached.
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
                Device.ReadExisting();

                // RATE changes get a 5 s read timeout. The old timeout is restored however the
                // three reads end.
                var timeout = Device.ReadTimeout;
                Device.ReadTimeout = 5000;
                string line;
                try
                {
                    Device.WriteLine("RATE " + ((int)rate).ToString(CultureInfo.InvariantCulture));
                    Device.ReadLine();
                    line = Device.ReadLine();
                    Device.ReadTo(UserPrompt);
                }
                finally
                {
                    Device.ReadTimeout = timeout;
                }
                var values = line.Split(new[] { ' ' }, 3);
                if (values.Length != 3 || values[0] != "RATE" || values[1] != "=")
                {
                    throw new SensorException("Unexpected response to RATE command");
                }

                try
                {
                    sampleRate = (PX409HighSpeedSampleRate)int.Parse(values[2], CultureInfo.InvariantCulture);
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
        /// Expects "M = n" in reply to MFILTER. It caches n and also returns it.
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
                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 3);
                if (values.Length != 3 || values[0] != "M" || values[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER query");
                }

                // A non-numeric value throws FormatException, which reaches the caller unwrapped,
                // since only FtdiException is caught below.
                var result = int.Parse(values[2]);
                movingAverageFilterValue = result;
                return result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends MFILTER with the new value and caches the number the device echoes, which must
        /// come in the same "M = n" form as the query reply.
        /// </summary>
        private void WriteMovingAverageFilterValue(int value)
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();

                Device.WriteLine("MFILTER " + value.ToString(CultureInfo.InvariantCulture));
                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 3);
                if (values.Length != 3 || values[0] != "M" || values[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER command");
                }

                var result = int.Parse(values[2]);
                movingAverageFilterValue = result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Expects "I = n" in reply to IFILTER. It caches n and also returns it.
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
                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 3);
                if (values.Length != 3 || values[0] != "I" || values[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER query");
                }

                var result = int.Parse(values[2]);
                iirFilterValue = result;
                return result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends IFILTER with the new value and caches the echoed number from an "I = n" reply.
        /// </summary>
        private void WriteIirFilterValue(int value)
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();

                Device.WriteLine("IFILTER " + value.ToString(CultureInfo.InvariantCulture));
                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 3);
                if (values.Length != 3 || values[0] != "I" || values[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER command");
                }

                var result = int.Parse(values[2]);
                iirFilterValue = result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Expects "AVG = n" in reply to AVG. It caches n and also returns it.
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
                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 3);
                if (values.Length != 3 || values[0] != "AVG" || values[1] != "=")
                {
                    throw new SensorException("Unexpected response to AVG query");
                }

                var result = int.Parse(values[2]);
                boxcarFilterValue = result;
                return result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends AVG with the new value and caches the echoed number from an "AVG = n" reply.
        /// </summary>
        private void WriteBoxcarFilterValue(int value)
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();

                Device.WriteLine("AVG " + value.ToString(CultureInfo.InvariantCulture));
                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var values = line.Split(new[] { ' ' }, 3);
                if (values.Length != 3 || values[0] != "AVG" || values[1] != "=")
                {
                    throw new SensorException("Unexpected response to AVG command");
                }

                var result = int.Parse(values[2]);
                boxcarFilterValue = result;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Runs on the thread started by StartStreaming until a stop request, about ten seconds
        /// without data, or a device error. It sends PC, then on each DataReceived signal reads all
        /// pending bytes behind any carried-over tail. Every complete packet is extracted and
        /// timestamped, and the batch goes out through MeasurementsAvailable. The unparsed tail is
        /// kept for the next read.
        /// </summary>
        private void StreamingThreadLoop()
        {
            var timing = new Stopwatch();

            using (var dataReceivedEvent = new ManualResetEvent(false))
            {
                EventHandler dataReceived = (s, e) =>
                {
                    dataReceivedEvent.Set();
                };

                try
                {
                    Device.DataReceived += dataReceived;
                    Device.ReadExisting();

                    Device.WriteLine("PC");

                    // A wall-clock start plus a Stopwatch give sample times that clock changes
                    // cannot shift between restarts. serverTimeCurrent marks the time assigned to
                    // the last emitted sample.
                    var serverTimeStart = DateTime.Now;

                    timing.Start();
                    var serverTimeCurrent = serverTimeStart + timing.Elapsed;

                    // Carry buffer for the unscanned tail of the previous read.
                    var buffer = new byte[10];

                    var bufferOffset = 0;
                    var bufferCount = 0;
                    var receiveFailures = 0;

                    // WaitOne(0) on the auto-reset event both tests and clears a stop request,
                    // whether it came from StopStreaming, Dispose or the no-data limit below.
                    while (!requestStopStreamingEvent.WaitOne(0))
                    {
                        // Wait for data, restart the stream after 3.5 seconds without data
                        if (!dataReceivedEvent.WaitOne(100))
                        {
                            // Each failed wait is 100 ms. The stop test compares the value before
                            // increment, so it fires on the 102nd miss in a row, about 10.2 s. The
                            // reopen test uses the value after increment: the 35th and 70th
                            // misses, about 3.5 s and 7 s. Any successful read resets the count.
                            if (receiveFailures++ > 100)
                            {
                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Error, 0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff}: Stopping streaming because of 10 seconds streaming with no data.",
                                    serverTimeStart + timing.Elapsed);
                                requestStopStreamingEvent.Set();
                            }
                            else if (receiveFailures == 35 || receiveFailures == 70)
                            {
                                // Reopening the device restarts the clock and resets
                                // serverTimeCurrent, so the next batch's spacing is measured from
                                // the restart.
                                Device.Close();
                                Device.Open();

                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Warning, 0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff}: Reseting streaming because of 3.5 seconds streaming with no data.",
                                    serverTimeStart + timing.Elapsed);
                                Device.WriteLine("PC");

                                serverTimeStart = DateTime.Now;
                                timing.Restart();
                                serverTimeCurrent = serverTimeStart + timing.Elapsed;
                            }

                            continue;
                        }

                        // The event is reset before the byte count is read. Data that arrives
                        // during the read raises the event again, so the next pass still wakes up.
                        dataReceivedEvent.Reset();
                        var bytesAvailable = Device.GetBytesToRead();

                        // New bytes are read in behind the carried tail, so a packet split across
                        // reads is joined here.
                        var streamBuffer = new byte[bytesAvailable + bufferCount];
                        Buffer.BlockCopy(buffer, bufferOffset, streamBuffer, 0, bufferCount);
                        Device.Read(streamBuffer, bufferCount, bytesAvailable);
                        receiveFailures = 0;

                        var index = 0;
                        // All packets in this read share one arrival time; they are spread out in
                        // time further below.
                        var packetStart = serverTimeStart + timing.Elapsed;
                        
                        var pressures = new List<float>();

                        // Requires more than four bytes with a doubled header at the start. The
                        // first header is skipped and scanning begins at the second.
                        if (streamBuffer.Length > 4 && streamBuffer[0] == 0xAA && streamBuffer[1] == ';' && streamBuffer[2] == 0xAA && streamBuffer[3] == ';')
                        {
                            // Double header packet at start
                            if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                            {
                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff} Double packet header (0xAA, 0x3B)",
                                    packetStart);
                            }

                            index = 2;
                        }

                        // The scan stops while fewer than six bytes remain unscanned. Those
                        // trailing bytes are carried into the next read, so a packet split across
                        // reads is completed later.
                        var packetEnd = index;
                        while (index <= streamBuffer.Length - 6)
                        {
                            // detect packet header
                            if (streamBuffer.Length - index >= 6 && streamBuffer[index] == 0xAA)
                            {
                                // A 0xAA right after another 0xAA is payload escaping, not the
                                // start of a packet, unless the packet before ended there.
                                if (index < 1 || index == packetEnd || streamBuffer[index - 1] != 0xAA)
                                {
                                    // A header byte followed by ';' starts a packet.
                                    // bytesAvailable is reused to receive the consumed count, so
                                    // it no longer holds the read size.
                                    if (streamBuffer[index + 1] == ';')
                                    {
                                        // 3B packet
                                        var pressure = Parse3BPacket(streamBuffer, index, out bytesAvailable);
                                        // Zero means the packet runs past the end of the buffer.
                                        // The scan stops, and the bytes from index on are carried
                                        // over.
                                        if (bytesAvailable == 0)
                                        {
                                            break;
                                        }

                                        index += bytesAvailable;
                                        packetEnd = index;

                                        pressures.Add(pressure);
                                        continue;
                                    }
                                }
                            }

                            // Any byte that does not start a packet is skipped one at a time, and
                            // traced when the stream switch is on.
                            if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                            {
                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff} Unexpected byte in data stream",
                                    packetStart);
                            }

                            ++index;
                        }

                        if (pressures.Count > 0)
                        {
                            // Samples are spaced evenly from the last emitted time up to this
                            // read's arrival time, so the last sample lands on packetStart. E.g.
                            // last emitted at 1000 ms, packetStart 1050 ms and five values give a
                            // 10 ms step and times 1010 through 1050.
                            var sampleInterval = TimeSpan.FromTicks((packetStart - serverTimeCurrent).Ticks / (pressures.Count));
                            var sampleArray = new List<Measurement>();
                            var sampleTime = serverTimeCurrent + sampleInterval;
                            for (var i = 0; i < pressures.Count; i++)
                            {
                                sampleArray.Add(new PressureMeasurement(pressures[i], UnitOfMeasure, sampleTime, PressureReference));
                                sampleTime += sampleInterval;
                            }

                            // The next batch is spaced from this arrival time.
                            serverTimeCurrent = packetStart;
                            OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(sampleArray));
                        }

                        // Shift remainder of buffer down
                        if (index < streamBuffer.Length)
                        {
                            // The tail from index on is copied to the start of the carry buffer
                            // for the next read.
                            bufferOffset = 0;
                            bufferCount = (streamBuffer.Length - index);
                            Buffer.BlockCopy(streamBuffer, index, buffer, 0, bufferCount);
                        }
                        else
                        {
                            bufferCount = 0;
                        }
                    }

                    // PS is sent twice, 200 ms apart, and the input is drained, so stream data
                    // does not reach later text queries. This runs only when the loop ends without
                    // an exception.
                    Device.Write("PS\r");
                    Thread.Sleep(200);                    
                    Device.Write("PS\r");
                    Thread.Sleep(200);                    
                    Device.ReadExisting();
                }
                catch (Exception ex) when (ex is FtdiException || ex is TimeoutException || ex is ArgumentException)
                {
                    // FTDI, timeout and argument errors end the stream with only a trace and are
                    // not rethrown. Other exceptions, apart from ThreadAbortException, are not
                    // caught here.
                    SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0,
                        "{1:O}: FTDI error while streaming binary readings {2}: {0}",
                        ex, DateTime.Now, Identifier);
                }
                catch (ThreadAbortException)
                {
                }
                finally
                {
                    // Runs on every exit. The handler is removed before the using block disposes
                    // its event, and notStreamingEvent is set so IsStreaming turns false and
                    // StartStreaming can run again.
                    timing.Stop();
                    Device.DataReceived -= dataReceived;
                    notStreamingEvent.Set();
                }
            }
        }
    }
}
