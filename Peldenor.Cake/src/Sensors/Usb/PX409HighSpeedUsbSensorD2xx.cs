/*
 * Talks to a pressure sensor through an FTDI D2xx serial link. It uses a text protocol, in which
 * each reply ends with a ">" prompt, and a binary packet format for full-precision and streamed
 * readings. Initialize switches baud rates and sends mode commands until text queries answer, then
 * fills nullable cache fields; the property getters refill any empty field by calling the matching
 * Read method on first access. Each text query clears pending input, writes a command, reads the
 * reply lines and the prompt, and checks fixed tokens before storing a value. StartStreaming runs
 * a background thread that sends "PC", decodes 0xAA 0x3B packets into floats, timestamps them and
 * raises MeasurementsAvailable; two wait handles coordinate stop requests with IsStreaming, and
 * several queries refuse to run while it is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Peldenor.Cake.Measures;
using Peldenor.IO.D2xx;

namespace Peldenor.Cake.Sensors.Usb
{
    /// <summary>
    /// The class combines lazily cached identity, range and filter properties with the streaming
    /// event; the prefix constant below is handed to IdentifierPrefix in the constructor.
    /// </summary>
    [UsbDescription("USBPX2")]
    public class PX409HighSpeedUsbSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription, IStreamMeasurements,
                                               ICalibratedPressureRange, ICalibratedRange
    {
        #region Fields

        /// <summary>
        /// Every text reply ends with this prompt; ReadTo(UserPrompt) consumes the reply through it
        /// so the next command does not read leftover text.
        /// </summary>
        private const string UserPrompt = ">";
        private const string IdPrefix = "PX409-USBH";

        /// <summary>
        /// The three string fields are filled together by one ENQ query; null or empty means "not
        /// read yet" and makes the getter query again.
        /// </summary>
        private string firmwareName;
        private string firmwareVersion;
        private string calibratedRange;
        /// <summary>
        /// Filled by ReadEnq from the unit text at the end of the ENQ range line; null means the
        /// getter must still query the device.
        /// </summary>
        private EngineeringUnit? unitOfMeasure;
        private PressureReferenceType? pressureReferenceType;
        /// <summary>
        /// Both range ends come from the same ENQ line, for example "0 to 100 PSI G" gives 0 and
        /// 100.
        /// </summary>
        private double? lowRange;
        private double? highRange;
        /// <summary>
        /// Filled by the SNR query, from the text after "SERIAL NUMBER = ".
        /// </summary>
        private string serialNumber;
        /// <summary>
        /// Not read by Initialize; filled on first access from the digits after the decimal point
        /// in a P reply.
        /// </summary>
        private int? calibratedDecimalPlaces;
        /// <summary>
        /// The sample rate and the three filter fields are set both by their Read methods and by
        /// the value the device echoes after a Write, never by the value passed to the setter.
        /// </summary>
        private PX409HighSpeedSampleRate? sampleRate;
        private int? movingAverageFilterValue;
        private int? iirFilterValue;
        private int? boxcarFilterValue;

        /// <summary>
        /// Auto-reset: the streaming loop's WaitOne(0) that sees it set also clears it.
        /// StartStreaming resets it first because StopStreaming and Dispose may have set it while
        /// no thread was running.
        /// </summary>
        private AutoResetEvent requestStopStreamingEvent;
        /// <summary>
        /// Signaled means no streaming thread is active. It starts signaled, StartStreaming resets
        /// it, and the thread sets it again in its finally block; IsStreaming reads only this
        /// handle.
        /// </summary>
        private ManualResetEvent notStreamingEvent;
        /// <summary>
        /// Holds the last thread started; it is joined with a timeout by StopStreaming and Dispose
        /// and never cleared.
        /// </summary>
        private Thread streamingThread;

        /// <summary>
        /// Maps the unit text sent by the device to a unit and a reference type, for example "PSI
        /// G" gives Psi and Gauge, and "in-Hg" with no suffix gives Absolute. Keys must match
        /// exactly: a lookup of any other text throws KeyNotFoundException. GetPressure trims the
        /// text and wraps that error, while ReadEnq does neither.
        /// </summary>
        private static readonly Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>> pressureUnitsMapping =
            new Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>>
            {
                {string.Empty, Tuple.Create(EngineeringUnit.Unknown, PressureReferenceType.Unknown)},
                {"PSIG", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Gauge)},
                {"PSI G", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Gauge)},
                {"PSIA", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Absolute)},
                {"PSI A", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Absolute)},
                {"PSI D", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Differential)},
                {"PSI V", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Vacuum)},
                {"in-H2O", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Gauge)},
                {"in-H2O G", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Gauge)},
                {"in-H2O A", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Absolute)},
                {"in-H2O V", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Vacuum)},
                {"in-H2O D", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Differential)},
                {"in-Hg G", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Gauge)},
                {"in-Hg", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Absolute)},
                {"in-Hg A", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Absolute)},
                {"in-Hg D", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Differential)},
                {"in-Hg V", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Vacuum)},
                {"bar G", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Gauge)},
                {"bar A", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Absolute)},
                {"bar V", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Vacuum)},
                {"bar D", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Differential)},
                {"mb G", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Gauge)},
                {"mb A", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Absolute)},
                {"mb V", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Vacuum)},
                {"mb D", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Differential)},
                {"hPa G", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Gauge)},
                {"hPa A", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Absolute)},
                {"hPa V", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Vacuum)},
                {"hPa D", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Differential)},
                {"kPa G", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Gauge)},
                {"kPa A", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Absolute)},
                {"kPa V", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Vacuum)},
                {"kPa D", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Differential)},
                {"torr G", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Gauge)},
                {"torr A", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Absolute)},
                {"torr V", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Vacuum)},
                {"torr D", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Differential)},
                {"mmHg G", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Gauge)},
                {"mmHg A", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Absolute)},
                {"mmHg V", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Vacuum)},
                {"mmHg D", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Differential)},
                {"ft-H2O G", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Gauge)},
                {"ft-H2O A", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Absolute)},
                {"ft-H2O V", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Vacuum)},
                {"ft-H2O D", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Differential)}
            };

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Only creates the handles; no I/O happens here, so every cached field stays empty until
        /// Initialize or a getter fills it.
        /// </summary>
        public PX409HighSpeedUsbSensorD2xx(FtdiDeviceInfo deviceInfo) : base(deviceInfo)
        {
            IdentifierPrefix = IdPrefix;
            requestStopStreamingEvent = new AutoResetEvent(false);
            // Created signaled so IsStreaming is false until StartStreaming runs.
            notStreamingEvent = new ManualResetEvent(true);
        }

        #endregion

        #region Sensor IFirmwareDescription, ICalibratedRange, ISerialNumber Properties

        /// <summary>
        /// One ReadEnq call fills this and the six other ENQ-backed fields, so reading any one of
        /// them first also caches the rest. ReadEnq throws if the sensor is not initialized or is
        /// streaming.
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
        /// The streaming thread reads this for every value it reports; that works only because
        /// Initialize has already filled the field, since ReadEnq refuses to run while streaming.
        /// </summary>
        public EngineeringUnit UnitOfMeasure
        {
            get
            {
                if (!unitOfMeasure.HasValue)
                {
                    ReadEnq();
                }

                // If ReadEnq returned without error the field is set, so .Value does not throw
                // here.
                return unitOfMeasure.Value;
            }
        }

        /// <summary>
        /// Read by the streaming thread like UnitOfMeasure, so it relies on the same value cached
        /// during Initialize.
        /// </summary>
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
        /// Uses the SNR query, not ENQ, so it is cached separately from the fields above.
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

        #endregion

        #region IStreamMeasurements

        /// <summary>
        /// Raised through OnMeasurementsAvailable on the streaming thread, so handlers run on that
        /// thread, not on the caller of StartStreaming.
        /// </summary>
        public event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

        #endregion

        #region Sensor Properties - Bulk Read Media

        /// <summary>
        /// Sends a P query on first access only; later reads return the cached count even if the
        /// device's output format changes.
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
        /// The setter sends RATE and caches the rate the device echoes, so reading back returns the
        /// device's answer, not necessarily the value assigned.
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
            set { WriteSampleRate(value); }
        }

        /// <summary>
        /// As with the other filter properties, the setter caches the device's echoed value. These
        /// methods do not check IsStreaming, unlike the ENQ, SNR and RATE queries.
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
            set { WriteMovingAverageFilterValue(value); }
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
            set { WriteIirFilterValue(value); }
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
            set { WriteBoxcarFilterValue(value); }
        }

        #endregion

        #region Streaming Properties

        /// <summary>
        /// WaitOne(0) tests the handle without blocking. IsStreaming is true from StartStreaming's
        /// Reset until the thread's finally block sets the handle, including the time before the
        /// thread first runs.
        /// </summary>
        public bool IsStreaming
        {
            get
            {
                return !notStreamingEvent.WaitOne(0);
            }
        }

        #endregion

        #region Sensor Methods

        /// <summary>
        /// Brings the device into a state where text queries answer and caches its capabilities.
        /// The Read methods below check IsInitialized, so they rely on base.Initialize having made
        /// it true.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Every failure inside is traced. Timeouts and FTDI errors are wrapped in
            // SensorException; all other exceptions, including SensorException from parsing, are
            // rethrown unchanged.
            try
            {
                // Step 1 - initial connection attempt/recovery
                // This hoop jumping gets the device into a known state

                // Set to slow baud rate
                Device.BaudRate = 38400;

                // Send ESC to put us in transparent mode (works on 2.xx firmware)
                Device.Write("\u001b");

                // Set to high speed baud rate
                Device.BaudRate = 115200;

                // Send CR to put us in user mode (works on 2.kk firmware)
                for (int i = 0; i <= 4; i++)
                {
                    // Up to five attempts, i from 0 to 4, each waiting 150 ms and sending a blank
                    // line. A reply that is not the "unsupported" text does not end the loop, so
                    // all five attempts may run.
                    try
                    {
                        Thread.Sleep(150);
                        Device.WriteLine(" ");
                        var str = Device.ReadTo(UserPrompt);

                        if (str.StartsWith(@"@command unsupported"))
                        {
                            // expected response from attempt to transition from programmable mode to
                            // normal mode with 3 firmware, just break out of this loop and keep
                            // trying

                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                        // Timeouts on attempts 0 to 3 are ignored; only a timeout on the fifth
                        // attempt aborts Initialize.
                        if (i == 4)
                        {
                            throw;
                        }
                    }
                }

                // Send PS (program select) command sending CR before and afterwards.
                // This will get us into programmable mode in 2.kk firmware and normal
                // mode with 3.nn version firmware
                Device.Write("PS\r");
                // The blank line after PS makes the device emit a prompt, so the ReadTo below ends
                // on it.
                Device.WriteLine(" ");
                // The length of this reply tells the two firmware paths apart; the comment below
                // explains the 40-character test.
                var response = Device.ReadTo(UserPrompt);

                // Really long responses means we got into programmable mode with several prompts
                // emited by 2.kk firmware
                if (response.Length > 40)
                {
                    // A second PS, with its output discarded, then a blank line and a read through
                    // the prompt, leave the input positioned after a single prompt.
                    Device.Write("PS\r");
                    Device.ReadExisting();

                    // Empty command terminated by CR will get us past several prompts
                    Device.WriteLine(" ");
                    Device.ReadTo(UserPrompt);
                }

                // Same five-try pattern as above, but the loop ends on the first successful ENQ.
                // Only timeouts are retried: a parse error from ReadEnq aborts at once.
                for (int i = 0; i <= 4; i++)
                {
                    try
                    {
                        Thread.Sleep(150);

                        // Clear buffer so we don't get confused by any errant characters during setup
                        Device.ReadExisting();

                        // Read basic data (ENQ) since we should be in user mode now
                        ReadEnq();
                        // Leaving here means the ENQ-backed fields are cached.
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

                // Step 2 - initialize device capabilities
                ReadSerialNumber();
                // Order matters only in that each query must finish before the next, because they
                // share the one serial stream. The cached values come from these replies.
                ReadSampleRate();
                ReadBoxcarFilterValue();
                ReadIirFilterValue();
                ReadMovingAverageFilterValue();
                // ClearTare writes CLR without reading a reply, so the ReadExisting that follows
                // discards whatever the device sent back.
                ClearTare();

                Device.ReadExisting();
            }
            catch (Exception e)
            {
                SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0, "Error initializing PX409-USBH: {0}", e);
                // Only these two types are wrapped; callers see SensorException for communication
                // problems and the original type for anything else.
                if (e is TimeoutException || e is FtdiException)
                {
                    throw new SensorException("Error communicating with device", e);
                }
                throw;
            }
        }

        /// <summary>
        /// Streaming stops first so the thread stops using Device before the base class closes it.
        /// StopStreaming waits at most 10 seconds.
        /// </summary>
        public override void Close()
        {
            StopStreaming();
            base.Close();
        }

        /// <summary>
        /// Sends P and parses a reply such as "14.696 PSI A". Split at the first space gives
        /// "14.696" and "PSI A", the value is parsed with the invariant culture, and the trimmed
        /// unit text is looked up in the mapping.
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
                // Discards stale input so the ReadLine below gets this command's reply.
                Device.ReadExisting();
                Device.WriteLine("P");
                var line = Device.ReadLine();
                // Consumes the trailing prompt so it does not stay in the input for the next
                // query.
                Device.ReadTo(UserPrompt);

                var splitted = line.Split(new[] {' '}, 2);

                if (splitted.Length != 2)
                {
                    // Any reply without a space gives one part and lands here.
                    throw new SensorException("Unexpected response from P query");
                }

                try
                {
                    var value = double.Parse(splitted[0], CultureInfo.InvariantCulture);

                    var mapping = pressureUnitsMapping[splitted[1].Trim()];

                    return new PressureMeasurement(value, mapping.Item1, mapping.Item2);
                }
                catch (Exception e)
                {
                    // Number format errors and unknown unit text both become SensorException here.
                    throw new SensorException("Unexpected response from P query", e);
                }
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Times GetPressure only when the timing switch is enabled; if GetPressure throws, nothing
        /// is traced.
        /// </summary>
        public override Measurement GetMeasurement()
        {
            Stopwatch sw = null;
            if (SensorDiagnostics.GetMeasurementTiming.Enabled)
            {
                sw = new Stopwatch();
                sw.Start();
            }

            Measurement result = GetPressure();

            if (sw != null && sw.IsRunning)
            {
                // Elapsed is read before Stop, so the time includes only the query.
                var elapsed = sw.ElapsedMilliseconds;
                sw.Stop();

                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0, "({0}) {1}.{2} took {3} ms",
                                                      UsbSerialNumber, GetType().Name, MethodBase.GetCurrentMethod().Name,
                                                      elapsed);
            }

            return result;
        }

        /// <summary>
        /// Sends B and waits for one binary packet: the header 0xAA 0x3B, then four data bytes,
        /// where any data byte preceded by 0xAA is taken literally. That makes a packet 6 to 10
        /// bytes long, which is why the buffer holds 10.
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
                var bufferPos = 0;
                // Start time for the total-time limit checked in the loop below.
                var start = DateTime.Now;
                // The loop below leaves only after Parse3BPacket has set this, or it throws.
                float result = float.NaN;

                using (var resetEvent = new AutoResetEvent(false))
                {
                    var done = false;

                    // When enabled, prevents event handler from signaling after function returns

                    EventHandler dataReceivedHandler =
                        ((s, e) =>
                         {
                             if (!done)
                             {
                                 resetEvent.Set();
                             }
                         });

                    try
                    {
                        // The handler only wakes the loop; the bytes themselves are read below
                        // with GetBytesToRead and Read.
                        Device.DataReceived += dataReceivedHandler;

                        int bytesConsumed = 0;
                        // bytesConsumed stays 0 until Parse3BPacket reads a whole packet, so the loop
                        // keeps waiting for data until then.
                        while (bytesConsumed == 0)
                        {
                            // Two limits apply: no DataReceived signal within ReadTimeout, or more
                            // than ReadTimeout in total since start was set before the loop.
                            // Either one throws.
                            if (!resetEvent.WaitOne(Device.ReadTimeout) || (DateTime.Now - start).TotalMilliseconds > Device.ReadTimeout)
                            {
                                throw new SensorException("Timeout waiting for B query response.",
                                                          new TimeoutException());
                            }

                            // Reads no more than the buffer still has room for. For example, with
                            // bufferPos 4 and 9 bytes waiting, only 6 are read.
                            int bytesToRead = Device.GetBytesToRead();
                            bufferPos += Device.Read(buffer, bufferPos, Math.Min(bytesToRead, buffer.Length - bufferPos));

                            // check for valid packet header
                            if (bufferPos >= 6 && buffer[0] == 0xAA)
                            {
                                // Only the bytes received are parsed. A packet that ends in the
                                // middle of an escape gives bytesConsumed 0, so parsing waits for more.
                                if (buffer[1] == 0x3b)
                                {
                                    // Only the bytes received so far are passed, so unfilled zeros
                                    // at the end of the buffer are never read as packet data.
                                    result = Parse3BPacket(buffer.Take(bufferPos).ToArray(), 0, out bytesConsumed);
                                }
                            }
                        }

                        // Set before unsubscribing so a DataReceived call that is already running
                        // does not signal the event.
                        done = true;
                    }
                    finally
                    {
                        // Runs on the timeout path too, so the handler never outlives this call.
                        Device.DataReceived -= dataReceivedHandler;
                    }
                }

                return result;
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        #endregion

        #region Sensor Methods - Streaming

        /// <summary>
        /// Does nothing when already streaming. Both handles are reset before the thread starts, so
        /// IsStreaming is true as soon as this returns.
        /// </summary>
        public void StartStreaming()
        {
            if (IsStreaming)
            {
                return;
            }

            requestStopStreamingEvent.Reset();
            notStreamingEvent.Reset();

            // A background thread does not keep the process alive; the name includes the device
            // serial number to identify it in diagnostics.
            streamingThread = new Thread(StreamingThreadLoop)
                {
                    IsBackground = true,
                    Name = "PX409USBH (" + Device.DeviceInfo.SerialNumber + ") Stream"
                };

            streamingThread.Start();
        }

        /// <summary>
        /// Also called from Close when no stream was started. Then no thread is joined, and the
        /// stop handle stays set until the next StartStreaming resets it.
        /// </summary>
        public void StopStreaming()
        {
            requestStopStreamingEvent.Set();

            if (streamingThread != null)
            {
                // Waits at most 10 seconds and does not report whether the thread actually ended.
                streamingThread.Join(TimeSpan.FromSeconds(10));
            }

            if (IsInitialized)
            {
                // Clears any streamed bytes left after the thread sent PS, so the next text query
                // starts clean.
                Device.ReadExisting();
            }
        }

        #endregion

        #region Sensor Methods - Measure Media

        /// <summary>
        /// Writes TARE without reading a reply or checking IsStreaming. The reply stays in the
        /// input until the next query's ReadExisting.
        /// </summary>
        public void SetTare()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            Device.WriteLine("TARE");
        }

        /// <summary>
        /// Like SetTare, only writes CLR; Initialize discards the reply right after calling this.
        /// </summary>
        public void ClearTare()
        {
            if (!IsInitialized)
            {
                throw MustBeInitializedException();
            }

            Device.WriteLine("CLR");
        }

        #endregion

        #region UsbSensorBaseD2xx Overrides

        /// <summary>
        /// Serial settings for the link: 115200 baud, 8 data bits, no parity, one stop bit, no
        /// handshake, CRLF lines, ASCII text. Initialize later drops to 38400 baud briefly and
        /// returns to 115200.
        /// </summary>
        protected override void SetupDevice()
        {
            try
            {
                Device.BaudRate = 115200;
                Device.DataBits = 8;
                Device.Parity = System.IO.Ports.Parity.None;
                Device.StopBits = System.IO.Ports.StopBits.One;
                Device.Handshake = System.IO.Ports.Handshake.None;

                Device.NewLine = "\r\n";
                Device.Encoding = System.Text.Encoding.ASCII;

                // Initialize and the text queries rely on this limit for their reads.
                // GetFullPrecisionPressure uses it both for each wait and for the total wait.
                // WriteSampleRate raises it to 5000 for its reply.
                Device.ReadTimeout = 2500;
                Device.WriteTimeout = 2500;

                // 127 minimum, 256 buffer was crashing
                // at 2ms checktime
                Device.ReceiveBufferSize = 320;
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        #endregion

        #region IDisposable Implementation and Overrides

        /// <summary>
        /// Asks the streaming thread to stop and waits up to one second before the base class
        /// disposes. The handles themselves are not disposed here.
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

        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs on the streaming thread. The delegate is copied to a local so a handler removed
        /// between the null check and the call cannot cause a null call.
        /// </summary>
        protected virtual void OnMeasurementsAvailable(MeasurementsAvailableEventArgs args)
        {
            try
            {
                EventHandler<MeasurementsAvailableEventArgs> handler = MeasurementsAvailable;

                if (handler != null)
                {
                    handler(this, args);
                }
            }
            catch (Exception e)
            {
                // Handler exceptions are traced with their message only and not rethrown, so a
                // failing subscriber does not end the streaming loop.
                Trace.TraceError("Error in {0} MeasurementsAvailable handler: {1}", GetType().Name, e.Message);
            }
        }

        #endregion

        #region Helper Methods

        // ReSharper disable SuggestBaseTypeForParameter
        private static float Parse3BPacket(byte[] buffer, int offset, out int bytesConsumed)
        // ReSharper restore SuggestBaseTypeForParameter
        {
            // The header is checked only when at least two bytes follow the offset. Data bytes are
            // then read from offset + 2: each 0xAA byte is skipped and the byte after it taken
            // literally. For example, AA 3B 01 AA AA 02 03 yields data 01 AA 02 03 and
            // bytesConsumed 7.
            if (offset + 1 < buffer.Length)
            {
                if (buffer[offset] != 0xaa || buffer[offset + 1] != 0x3b)
                {
                    throw new FormatException("Not a valid 3B packet (packet header)");
                }
            }

            var tmp = new[] {(byte) 0, (byte) 0, (byte) 0, (byte) 0};
            var count = 0;
            var p = offset + 2;

            while (count < tmp.Length && p < buffer.Length)
            {
                if (buffer[p] == 0xaa)
                {
                    p++;
                }

                // The buffer ended right after a 0xAA byte, so the byte it marks has not arrived;
                // 0 consumed tells callers to wait for more.
                if (p >= buffer.Length)
                {
                    bytesConsumed = 0;
                    return 0;
                }

                tmp[count++] = buffer[p++];
            }

            // The loop ended because the buffer ran out before four data bytes were collected.
            if (count != 4)
            {
                bytesConsumed = 0;
                return 0;
            }

            bytesConsumed = p - offset;
            // The four bytes are converted in received order using the platform's byte order.
            return BitConverter.ToSingle(tmp, 0);
        }

        /// <summary>
        /// These helpers build the exceptions that guard calls made before Initialize or during
        /// streaming.
        /// </summary>
        private static InvalidOperationException MustBeInitializedException()
        {
            return new InvalidOperationException("Sensor must be initialized");
        }

        private static InvalidOperationException MustNotBeStreamingException()
        {
            return new InvalidOperationException("Sensor must not be streaming");
        }

        /// <summary>
        /// ENQ replies with three lines, firmware name, version and range, then the prompt. A range
        /// such as "0 to 100 PSI G" is split into at most four parts, so a unit containing a space
        /// stays whole: "0", "to", "100", "PSI G".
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

                // The three strings are stored before the range is validated, so a failed parse
                // still leaves them filled and their getters will not query again.
                firmwareName = Device.ReadLine();
                firmwareVersion = Device.ReadLine();
                calibratedRange = Device.ReadLine();
                Device.ReadTo(UserPrompt);
                var splittedRange = calibratedRange.Split(new[] { ' ' }, 4);

                if (splittedRange.Length != 4 || splittedRange[1] != "to")
                {
                    throw new SensorException("Unexpected response to ENQ query");
                }

                // Looked up without trimming; text not in the mapping throws KeyNotFoundException,
                // which is not wrapped because only FtdiException is caught.
                var mapping = pressureUnitsMapping[splittedRange[3]];

                unitOfMeasure = mapping.Item1;
                pressureReferenceType = mapping.Item2;

                // Both ends use the invariant culture, so the decimal point is always a period.
                lowRange = double.Parse(splittedRange[0], CultureInfo.InvariantCulture);
                highRange = double.Parse(splittedRange[2], CultureInfo.InvariantCulture);
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Expects "SERIAL NUMBER = value". The four-part split keeps any spaces in the value, so
        /// "SERIAL NUMBER = AB 12" gives "AB 12".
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
                var splitted = line.Split(new[] {' '}, 4);

                if (splitted.Length != 4 || splitted[0] != "SERIAL" || splitted[1] != "NUMBER" || splitted[2] != "=")
                {
                    throw new SensorException("Unexpected response to SNR query");
                }

                serialNumber = splitted[3];

                // The prompt is read only after a valid reply. On a bad reply the exception leaves
                // it in the input, and the next query's ReadExisting clears it.
                Device.ReadTo(UserPrompt);
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Counts the digits after the decimal point in the P reading: "14.696 PSI G" gives loc 2
        /// and a trimmed length of 6, so 6 - 3 = 3. A value with no point gives 0.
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

                var line = Device.ReadLine();
                Device.ReadTo(UserPrompt);

                var splitted = line.Split(new[] { ' ' }, 2);

                if (splitted.Length != 2)
                {
                    throw new SensorException("Unexpected response from P query");
                }

                var loc = splitted[0].IndexOf('.');
                if (loc != -1)
                {
                    calibratedDecimalPlaces = splitted[0].Trim().Length - (loc + 1);
                }
                else
                {
                    calibratedDecimalPlaces = 0;
                }
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Expects "RATE = n". The cast to the enum accepts any integer, defined or not; only a
        /// non-numeric token fails and is wrapped in SensorException.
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

                var splitted = line.Split(new[] {' '}, 3);

                if (splitted.Length != 3 || splitted[0] != "RATE" || splitted[1] != "=")
                {
                    throw new SensorException("Unexpected response to RATE query");
                }

                try
                {
                    var value = (PX409HighSpeedSampleRate) int.Parse(splitted[2], CultureInfo.InvariantCulture);

                    sampleRate = value;
                }
                catch (Exception e)
                {
                    throw new SensorException("Unexpected resposne to RATE query", e);
                }
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Sends "RATE n", then reads two lines: the first is discarded and the second must be
        /// "RATE = n". The echoed rate, not the argument, is cached.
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

                // The RATE change can take longer to answer than the normal limit, hence the 5000
                // ms limit for these reads only.
                var oldTimeout = Device.ReadTimeout;
                // The timeout is restored however the reads end.
                Device.ReadTimeout = 5000; // this command can take a while to read back
                string line;

                try
                {
                    Device.WriteLine(@"RATE " + ((int)rate).ToString(CultureInfo.InvariantCulture));
                    // This first reply line is read and discarded; the check below uses only the
                    // second line.
                    Device.ReadLine();
                    line = Device.ReadLine();
                    Device.ReadTo(UserPrompt);
                }
                finally
                {
                    Device.ReadTimeout = oldTimeout;
                }

                var splitted = line.Split(new[] {' '}, 3);

                if (splitted.Length != 3 || splitted[0] != "RATE" || splitted[1] != "=")
                {
                    throw new SensorException("Unexpected response to RATE command");
                }

                try
                {
                    var value = (PX409HighSpeedSampleRate) int.Parse(splitted[2], CultureInfo.InvariantCulture);

                    sampleRate = value;
                }
                catch (Exception e)
                {
                    throw new SensorException("Unexpected resposne to RATE command", e);
                }
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Expects "M = n". int.Parse here uses the current culture and sits outside any wrapper,
        /// so a non-numeric value throws FormatException unchanged. Callers in this class ignore
        /// the return value and use the cached field.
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

                var splitted = line.Split(new[] {' '}, 3);

                if (splitted.Length != 3 || splitted[0] != "M" || splitted[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER query");
                }

                var value = int.Parse(splitted[2]);

                movingAverageFilterValue = value;

                return value;
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Sends "MFILTER n" and caches the value from the device's "M = n" echo.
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

                var splitted = line.Split(new[] {' '}, 3);

                if (splitted.Length != 3 || splitted[0] != "M" || splitted[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER command");
                }

                var result = int.Parse(splitted[2]);
                
                movingAverageFilterValue = result;
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Same pattern as the moving-average query, with the IFILTER command and an "I = n" reply.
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

                var splitted = line.Split(new[] {' '}, 3);

                if (splitted.Length != 3 || splitted[0] != "I" || splitted[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER query");
                }

                var value = int.Parse(splitted[2]);

                iirFilterValue = value;

                return value;
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Caches the value from the device's "I = n" echo, not the argument.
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

                var splitted = line.Split(new[] {' '}, 3);

                if (splitted.Length != 3 || splitted[0] != "I" || splitted[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER command");
                }

                var result = int.Parse(splitted[2]);

                iirFilterValue = result;
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Same pattern with the AVG command and an "AVG = n" reply.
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

                var splitted = line.Split(new[] {' '}, 3);

                if (splitted.Length != 3 || splitted[0] != "AVG" || splitted[1] != "=")
                {
                    throw new SensorException("Unexpected response to AVG query");
                }

                var value = int.Parse(splitted[2]);

                boxcarFilterValue = value;

                return value;
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Caches the value from the device's "AVG = n" echo, not the argument.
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

                var splitted = line.Split(new[] {' '}, 3);

                if (splitted.Length != 3 || splitted[0] != "AVG" || splitted[1] != "=")
                {
                    throw new SensorException("Unexpected response to AVG command");
                }

                var result = int.Parse(splitted[2]);

                boxcarFilterValue = result;
            }
            catch (FtdiException e)
            {
                throw new SensorException("Error communicating with device", e);
            }
        }

        /// <summary>
        /// Body of the streaming thread. It sends PC, waits for data in 100 ms steps, and appends
        /// each batch of bytes to any unparsed tail from the previous batch. It decodes complete
        /// packets and spreads their timestamps evenly since the last batch. When stopped, it sends
        /// PS twice and always sets notStreamingEvent on exit.
        /// </summary>
        private void StreamingThreadLoop()
        {
            // Timestamps are eventStart plus this stopwatch's elapsed time, so they advance
            // steadily from a single clock reading.
            var startTime = new Stopwatch();

            // Manual reset: it stays set until the loop resets it just before reading, so bytes
            // that arrive during a read signal it again.
            using (var dataReceivedEvent = new ManualResetEvent(false))
            {
                // ReSharper disable AccessToDisposedClosure
                EventHandler streamingHandler = ((s, e) => { dataReceivedEvent.Set(); });
                // ReSharper restore AccessToDisposedClosure

                try
                {
                    // Subscribed before PC is sent so the first streamed bytes raise the event.
                    Device.DataReceived += streamingHandler;

                    Device.ReadExisting();
                    Device.WriteLine("PC");

                    var eventStart = DateTime.Now;
                    startTime.Start();
                    // lastTime marks the end of the interval already covered by reported
                    // timestamps.
                    var lastTime = eventStart + startTime.Elapsed;

                    // Holds the carried-over tail between batches; it is replaced by a new array
                    // for every batch.
                    var buffer = new byte[10];
                    var carryover = 0;
                    var offset = 0;
                    // Counts consecutive 100 ms waits with no data; it is reset to 0 whenever data
                    // arrives and is not reset by a reconnect.
                    var msgCount = 0;

                    while (!requestStopStreamingEvent.WaitOne(0))
                    {
                        // A false result means no data arrived in 100 ms.
                        if (!dataReceivedEvent.WaitOne(100))
                        {
                            // Ocasionally, units will have a messed up serial port driver that fails to deliver
                            // the 'data received' event after streaming is initiated. Detect that case here
                            // and restart the connection
                            //
                            // If the event just never fires at all, dataReceivedEvent.WaitOne() will return false,
                            // indicating that we've not seen any bytes from the device

                            if (msgCount++ > 100)
                            {
                                // 10 seconds with out seeing any bytes indicates something went wrong, attempt to exit streaming loop

                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Error, 0, "{0:yyyy/MM/dd hh:mm:ss.fffff}: Stopping streaming because of 10 seconds streaming with no data.",
                                                                        eventStart + startTime.Elapsed);
                                // Trace: msgCount is compared before the increment, so the 102nd
                                // empty wait in a row, about 10 seconds, gets here. Setting the
                                // handle ends the while loop on its next check, which then runs
                                // the PS shutdown below.
                                requestStopStreamingEvent.Set();
                            }
                            else if (msgCount == 35 || msgCount == 70)
                            {
                                // no bytes from device in First 3.5 seconds, attempt to close and re-open device an resend the PC command
                                // We've seen this sort of behavior from a Dell E6400 laptop with a ATI RV200 controller (M6-Local PCIe-R3060)
                                Device.Close();
                                // Reopened on the 35th and 70th empty waits, about 3.5 and 7
                                // seconds, after which PC is sent again.
                                Device.Open();

                                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Warning, 0, "{0:yyyy/MM/dd hh:mm:ss.fffff}: Reseting streaming because of 3.5 seconds streaming with no data.",
                                                                        eventStart + startTime.Elapsed);
                                Device.WriteLine("PC");
                               
                                // The time base restarts so the next batch's timestamps are spread
                                // from the reconnect, not from before it.
                                eventStart = DateTime.Now;
                                startTime.Restart();
                                lastTime = eventStart + startTime.Elapsed;
                            }
                        }
                        else
                        {
                            // Reset before reading so only bytes arriving after this point can
                            // signal the next wait.
                            dataReceivedEvent.Reset();

                            int bytesRead = Device.GetBytesToRead();

                            // The new array holds the carried-over bytes first, then the bytes
                            // just read.
                            byte[] streamBuffer = new byte[bytesRead + carryover];
                            Buffer.BlockCopy(buffer, 0, streamBuffer, 0, carryover);
                            Device.Read(streamBuffer, carryover, bytesRead);
                            buffer = streamBuffer;

                            // Data arrived, so the no-data count starts over.
                            msgCount = 0;

                            offset = 0;

                            var actualTime = eventStart + startTime.Elapsed;

                            var values = new List<float>();

                            // A batch starting AA 3B AA 3B has its first two bytes skipped, so
                            // parsing begins at the second header.
                            if (buffer.Length > 4 && buffer[0] == 0xaa && buffer[1] == 0x3b && buffer[2] == 0xaa && buffer[3] == 0x3b)
                            {
                                if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                                {
                                    SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0, "{0:yyyy/MM/dd hh:mm:ss.fffff} Double packet header (0xAA, 0x3B)", actualTime);
                                }
                                offset = 2;
                            }

                            // Scans for 0xAA 0x3B packet starts and skips any other byte one at a
                            // time. The loop stops with fewer than 6 bytes left, so a short tail
                            // is carried into the next read instead of being parsed half-received.
                            var packetEnd = offset;
                            while (offset <= buffer.Length - 6)
                            {
                                // For example, a 13-byte batch stops scanning once offset passes
                                // 7, leaving 5 or fewer bytes for the carryover below.
                                if (buffer.Length - offset >= 6 && buffer[offset] == 0xaa)
                                {
                                    // An 0xAA right after another 0xAA is escaped data, not a
                                    // header, unless the packet before ended there.
                                    if (offset < 1 || offset == packetEnd || buffer[offset - 1] != 0xaa)
                                    {
                                        // Parses only when 0xAA is followed by 0x3B; any other
                                        // byte falls through to the skip below.
                                        if (buffer[offset + 1] == 0x3b)
                                        {
                                            int consumedBytes;
                                            var value = Parse3BPacket(buffer, offset, out consumedBytes);

                                            if (consumedBytes == 0)
                                            {
                                                // The packet is cut off at the end of the batch; the
                                                // remaining bytes from offset on become the
                                                // carryover.
                                                break;
                                            }

                                            offset += consumedBytes;
                                            // Recording the end lets a packet start right after an
                                            // escaped 0xAA that closed the previous packet.
                                            packetEnd = offset;
                                            values.Add(value);
                                            continue;
                                        }
                                    }
                                }
                                // Every skipped byte is traced when the high-speed switch is on.
                                if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
                                {
                                    SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0, "{0:yyyy/MM/dd hh:mm:ss.fffff} Unexpected byte in data stream", actualTime);
                                }
                                offset++;
                            }

                            if (values.Count > 0)
                            {
                                // Spreads the batch's interval evenly: with lastTime T, actualTime
                                // T + 30 ms and 3 values, ts is 10 ms and the times are T + 10, T
                                // + 20 and T + 30, so the last value lands on actualTime.
                                var ts = TimeSpan.FromTicks((actualTime - lastTime).Ticks / values.Count);

                                var measurements = new List<Measurement>();

                                var time = lastTime + ts;
                                for (var i = 0; i < values.Count; i++)
                                {
                                    // UnitOfMeasure and PressureReference come from the cache
                                    // filled during Initialize; see their getters.
                                    measurements.Add(new PressureMeasurement(values[i], UnitOfMeasure, time,
                                                                             PressureReference));
                                    time += ts;
                                }

                                // Moves only when values were reported, so a batch with no
                                // complete packet adds its time to the next batch's interval.
                                lastTime = actualTime;

                                OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(measurements));
                            }

                            // The unparsed tail is moved to the front of the same array, whose
                            // first carryover bytes are copied into the next batch's buffer.
                            if (offset < buffer.Length)
                            {
                                carryover = buffer.Length - offset;
                                Buffer.BlockCopy(buffer, offset, buffer, 0, carryover);
                            }
                            else
                            {
                                carryover = 0;
                            }
                        }
                    }

                    // Stop PC mode
                    Device.Write("PS\r");
                    // PS is sent twice, 200 ms apart, to leave PC mode, and the bytes that arrive
                    // meanwhile are discarded.
                    Thread.Sleep(200);
                    Device.Write("PS\r");
                    Thread.Sleep(200);
                    Device.ReadExisting();
                }
                catch (Exception e) when (e is FtdiException || e is TimeoutException || e is ArgumentException)
                {
                    // Only these three exception types are traced and absorbed; other exceptions
                    // leave the thread after the finally block runs.
                    SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0, "{1:O}: FTDI error while streaming binary readings {2}: {0}", e, DateTime.Now, Identifier);
                }
                catch (ThreadAbortException)
                {
                }
                finally
                {
                    // The handler is removed before notStreamingEvent is set, so IsStreaming turns
                    // false only after DataReceived no longer reaches this thread's event.
                    startTime.Stop();
                    Device.DataReceived -= streamingHandler;
                    notStreamingEvent.Set();
                }
            }
        }

        #endregion
    }
}
