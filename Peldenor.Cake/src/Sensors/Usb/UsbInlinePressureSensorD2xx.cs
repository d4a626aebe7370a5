/*
 * Drives a USB inline pressure transmitter over an FTDI serial port using a line-based text
 * protocol, in which most commands are answered by reply lines followed by a ">" prompt.
 * Initialize sets the baud rate, aligns the input on a prompt and caches the identity, range,
 * unit, serial number, sample rate and filter settings. After that, the property getters send a
 * query only when their cached field is empty. Single readings come from the text "P" query or the
 * binary "B" query. StartStreaming instead starts a background thread that sends "PC", decodes
 * escaped binary packets and raises MeasurementsAvailable with timestamped batches. Two wait
 * handles are shared between the caller's thread and the streaming thread: one asks the loop to
 * stop and the other reports that no stream is running. Most queries refuse to run while the
 * latter is clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using Peldenor.Cake.Measures;
using Peldenor.IO.D2xx;

namespace Peldenor.Cake.Sensors.Usb
{
    /// <summary>
    /// Builds the firmware, range and streaming interfaces on the inherited Device wrapper. Almost
    /// every member checks IsInitialized first, so Initialize must run before any reading, query or
    /// setting.
    /// </summary>
    [UsbDescription( "USBIN2" )]
    public class UsbInlinePressureSensorD2xx : UsbSensorBaseD2xx,
                                               IFirmwareDescription,
                                               IStreamMeasurements,
                                               ICalibratedPressureRange,
                                               ICalibratedRange
    {
        #region Fields

        /// <summary>
        /// Marks the end of each queried reply. Every exchange finishes with ReadTo on this text,
        /// so the next command starts after the prompt has been consumed.
        /// </summary>
        private const string UserPrompt = ">";

        /// <summary>
        /// Copied into the inherited IdentifierPrefix by the constructor.
        /// </summary>
        private const string IdPrefix = "USB Inline Pressure";

        /// <summary>
        /// Maps the unit text the device prints after a reading or a range to a unit and a
        /// reference type. Lookup is exact and case-sensitive, so spellings such as "PSIG" and "PSI
        /// G" need separate keys, and any text not listed raises KeyNotFoundException. A bare
        /// "in-H2O" maps to gauge, while a bare "in-Hg" maps to absolute. The empty key maps to the
        /// Unknown pair.
        /// </summary>
        private static readonly Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>> pressureUnitsMapping =
            new Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>>
            {
                { string.Empty, Tuple.Create( EngineeringUnit.Unknown, PressureReferenceType.Unknown ) },
                { "PSIG", Tuple.Create( EngineeringUnit.Psi, PressureReferenceType.Gauge ) },
                { "PSI G", Tuple.Create( EngineeringUnit.Psi, PressureReferenceType.Gauge ) },
                { "PSIA", Tuple.Create( EngineeringUnit.Psi, PressureReferenceType.Absolute) },
                { "PSI A", Tuple.Create( EngineeringUnit.Psi, PressureReferenceType.Absolute) },
                { "PSI D", Tuple.Create( EngineeringUnit.Psi, PressureReferenceType.Differential ) },
                { "PSI V", Tuple.Create( EngineeringUnit.Psi, PressureReferenceType.Vacuum ) },
                { "in-H2O", Tuple.Create( EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Gauge) },
                { "in-H2O G", Tuple.Create( EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Gauge) },
                { "in-H2O A", Tuple.Create( EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Absolute) },
                { "in-H2O V", Tuple.Create( EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Vacuum) },
                { "in-H2O D", Tuple.Create( EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Differential) },
                { "in-Hg G", Tuple.Create( EngineeringUnit.InchesOfMercury, PressureReferenceType.Gauge ) },
                { "in-Hg", Tuple.Create( EngineeringUnit.InchesOfMercury, PressureReferenceType.Absolute ) },
                { "in-Hg A", Tuple.Create( EngineeringUnit.InchesOfMercury, PressureReferenceType.Absolute ) },
                { "in-Hg D", Tuple.Create( EngineeringUnit.InchesOfMercury, PressureReferenceType.Differential ) },
                { "in-Hg V", Tuple.Create( EngineeringUnit.InchesOfMercury, PressureReferenceType.Vacuum ) },
        
                { "bar G", Tuple.Create( EngineeringUnit.Bar, PressureReferenceType.Gauge) },
                { "bar A", Tuple.Create( EngineeringUnit.Bar, PressureReferenceType.Absolute) },
                { "bar V", Tuple.Create( EngineeringUnit.Bar, PressureReferenceType.Vacuum) },
                { "bar D", Tuple.Create( EngineeringUnit.Bar, PressureReferenceType.Differential) },
                { "mb G", Tuple.Create( EngineeringUnit.Millibar, PressureReferenceType.Gauge) },
                { "mb A", Tuple.Create( EngineeringUnit.Millibar, PressureReferenceType.Absolute) },
                { "mb V", Tuple.Create( EngineeringUnit.Millibar, PressureReferenceType.Vacuum) },
                { "mb D", Tuple.Create( EngineeringUnit.Millibar, PressureReferenceType.Differential) },
                { "hPa G", Tuple.Create( EngineeringUnit.Hectopascal, PressureReferenceType.Gauge) },
                { "hPa A", Tuple.Create( EngineeringUnit.Hectopascal, PressureReferenceType.Absolute) },
                { "hPa V", Tuple.Create( EngineeringUnit.Hectopascal, PressureReferenceType.Vacuum) },
                { "hPa D", Tuple.Create( EngineeringUnit.Hectopascal, PressureReferenceType.Differential) },
                { "kPa G", Tuple.Create( EngineeringUnit.Kilopascal, PressureReferenceType.Gauge) },
                { "kPa A", Tuple.Create( EngineeringUnit.Kilopascal, PressureReferenceType.Absolute) },
                { "kPa V", Tuple.Create( EngineeringUnit.Kilopascal, PressureReferenceType.Vacuum) },
                { "kPa D", Tuple.Create( EngineeringUnit.Kilopascal, PressureReferenceType.Differential) },
                { "torr G", Tuple.Create( EngineeringUnit.Torr, PressureReferenceType.Gauge) },
                { "torr A", Tuple.Create( EngineeringUnit.Torr, PressureReferenceType.Absolute) },
                { "torr V", Tuple.Create( EngineeringUnit.Torr, PressureReferenceType.Vacuum) },
                { "torr D", Tuple.Create( EngineeringUnit.Torr, PressureReferenceType.Differential) },
                { "mmHg G", Tuple.Create( EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Gauge) },
                { "mmHg A", Tuple.Create( EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Absolute) },
                { "mmHg V", Tuple.Create( EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Vacuum) },
                { "mmHg D", Tuple.Create( EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Differential) },
                { "ft-H2O G", Tuple.Create( EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Gauge) },
                { "ft-H2O A", Tuple.Create( EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Absolute) },
                { "ft-H2O V", Tuple.Create( EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Vacuum) },
                { "ft-H2O D", Tuple.Create( EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Differential) },
            };

        /// <summary>
        /// This field and the six below cache the ENQ reply. A successful ReadEnq sets all seven in
        /// one pass. Each getter that finds its own field empty or null sends ENQ again.
        /// </summary>
        private string firmwareName;
        private string firmwareVersion;
        private string calibratedRange;
        private EngineeringUnit? unitOfMeasure;
        private PressureReferenceType? pressureReferenceType;
        private double? lowRange;
        private double? highRange;
        /// <summary>
        /// Set from the SNR reply; Initialize fills it, and the getter queries again only while it
        /// is empty.
        /// </summary>
        private string serialNumber;
        /// <summary>
        /// Counted from the digits of a P reply. Initialize does not fill it, so the first read of
        /// CalibratedDecimalPlaces sends a query.
        /// </summary>
        private int? calibratedDecimalPlaces;
        /// <summary>
        /// This and the next three fields cache the rate and filter settings. Initialize fills
        /// them, and each write stores the value parsed from the device's answer rather than the
        /// value requested.
        /// </summary>
        private PX409HighSpeedSampleRate? sampleRate;
        private int? movingAverageFilterValue;
        private int? iirFilterValue;
        private int? boxcarFilterValue;
        /// <summary>
        /// Auto-reset, so the loop's zero-timeout WaitOne consumes a stop request as soon as it
        /// sees it. StartStreaming resets it, so a stop signalled while idle cannot end the next
        /// stream at once.
        /// </summary>
        private AutoResetEvent requestStopStreamingEvent;
        /// <summary>
        /// Manual-reset and set while no stream runs. StartStreaming resets it, and the streaming
        /// thread sets it again in its finally block, which is what IsStreaming polls.
        /// </summary>
        private ManualResetEvent notStreamingEvent;
        /// <summary>
        /// Holds the latest streaming thread and is never cleared. StopStreaming and Dispose may
        /// therefore join a thread that has already ended, and that join returns at once.
        /// </summary>
        private Thread streamingThread;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// The stop event starts clear and the not-streaming event starts set, so a new instance
        /// reports IsStreaming as false.
        /// </summary>
        public UsbInlinePressureSensorD2xx( FtdiDeviceInfo deviceInfo )
            : base( deviceInfo )
        {
            this.IdentifierPrefix = IdPrefix;
            requestStopStreamingEvent = new AutoResetEvent( false );
            notStreamingEvent = new ManualResetEvent( true );
        }

        #endregion Constructor

        #region Event handler properties

        /// <summary>
        /// Raised on the streaming thread, not on the caller's thread, once for each read that
        /// decodes at least one packet. OnMeasurementsAvailable catches and traces exceptions
        /// thrown by handlers.
        /// </summary>
        public event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

        #endregion Event handler properties

        #region Read-only IFirmwareDescription properties

        /// <summary>
        /// First line of the ENQ reply. Like the other ENQ-backed getters, it throws if the sensor
        /// is not initialized or is streaming, because ReadEnq checks both.
        /// </summary>
        public string FirmwareName
        {
            get
            {
                if ( string.IsNullOrEmpty( firmwareName ) )
                {
                    ReadEnq();
                }

                return firmwareName;
            }
        }

        /// <summary>
        /// Second line of the ENQ reply, filled together with the name and range.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                if ( string.IsNullOrEmpty( firmwareVersion ) )
                {
                    ReadEnq();
                }

                return firmwareVersion;
            }
        }

        #endregion Read-only IFirmwareDescription properties

        #region Read-only ICalibratedPressureRange properties

        /// <summary>
        /// Third line of the ENQ reply, kept as raw text in the form low, "to", high, unit. ReadEnq
        /// splits this same text into the unit, the reference type and the two limits.
        /// </summary>
        public string CalibratedRange
        {
            get
            {
                if ( string.IsNullOrEmpty( calibratedRange ) )
                {
                    ReadEnq();
                }

                return calibratedRange;
            }
        }

        /// <summary>
        /// Taken from the unit part of CalibratedRange through pressureUnitsMapping. If ReadEnq
        /// fails, its exception propagates before Value is read.
        /// </summary>
        public EngineeringUnit UnitOfMeasure
        {
            get
            {
                if ( !unitOfMeasure.HasValue )
                {
                    ReadEnq();
                }

                return unitOfMeasure.Value;
            }
        }

        /// <summary>
        /// Comes from the same mapping entry as UnitOfMeasure, so the two always describe one unit
        /// text.
        /// </summary>
        public PressureReferenceType PressureReference
        {
            get
            {
                if ( !pressureReferenceType.HasValue )
                {
                    ReadEnq();
                }

                return pressureReferenceType.Value;
            }
        }

        /// <summary>
        /// First token of the range text, parsed with the invariant culture. For "0 to 100 PSIG"
        /// this is 0.
        /// </summary>
        public double LowRange
        {
            get
            {
                if ( !lowRange.HasValue )
                {
                    ReadEnq();
                }

                return lowRange.Value;
            }
        }

        /// <summary>
        /// Third token of the range text. For "0 to 100 PSIG" this is 100.
        /// </summary>
        public double HighRange
        {
            get
            {
                if ( !highRange.HasValue )
                {
                    ReadEnq();
                }

                return highRange.Value;
            }
        }

        #endregion Read-only ICalibratedPressureRange properties

        #region Commonly read-only configuration properties

        /// <summary>
        /// The number the device reports in its SNR reply. Initialize reads it, and later reads
        /// query again only if the cache is empty.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if ( string.IsNullOrEmpty( serialNumber ) )
                {
                    ReadSerialNumber();
                }

                return serialNumber;
            }
        }

        /// <summary>
        /// The first read sends a P query and counts the digits after the decimal point of the
        /// returned number. Later reads return the cached count.
        /// </summary>
        public int CalibratedDecimalPlaces
        {
            get
            {
                if ( !calibratedDecimalPlaces.HasValue )
                {
                    ReadCalibratedDecimalPlaces();
                }

                return calibratedDecimalPlaces.Value;
            }
        }

        #endregion Commonly read-only configuration properties

        #region Commonly read/write configuration properties

        /// <summary>
        /// The getter returns the cache filled by Initialize. The setter sends RATE with the new
        /// value and caches whichever rate the device answers with.
        /// </summary>
        public PX409HighSpeedSampleRate SampleRate
        {
            get
            {
                if ( !sampleRate.HasValue )
                {
                    ReadSampleRate();
                }

                return sampleRate.Value;
            }

            set
            {
                WriteSampleRate( value );
            }
        }

        /// <summary>
        /// The setter sends MFILTER and caches the value from the reply. The getter queries again
        /// only when the cache is empty.
        /// </summary>
        public int MovingAverageFilterValue
        {
            get
            {
                if ( !movingAverageFilterValue.HasValue )
                {
                    ReadMovingAverageFilterValue();
                }

                return movingAverageFilterValue.Value;
            }

            set
            {
                WriteMovingAverageFilterValue( value );
            }
        }

        /// <summary>
        /// The setter sends IFILTER and caches the value from the reply. The getter queries again
        /// only when the cache is empty.
        /// </summary>
        public int IirFilterValue
        {
            get
            {
                if ( !iirFilterValue.HasValue )
                {
                    ReadIirFilterValue();
                }

                return iirFilterValue.Value;
            }

            set
            {
                WriteIirFilterValue( value );
            }
        }

        /// <summary>
        /// The setter sends AVG and caches the value from the reply. The getter queries again only
        /// when the cache is empty.
        /// </summary>
        public int BoxcarFilterValue
        {
            get
            {
                if ( !boxcarFilterValue.HasValue )
                {
                    ReadBoxcarFilterValue();
                }

                return boxcarFilterValue.Value;
            }

            set
            {
                WriteBoxcarFilterValue( value );
            }
        }

        #endregion Commonly read/write configuration properties

        #region Explicit IStreamMeasurements getters

        /// <summary>
        /// Polls notStreamingEvent with a zero timeout, so it never blocks. It reads true from
        /// StartStreaming until the streaming thread's finally block sets the event.
        /// </summary>
        public bool IsStreaming
        {
            get
            {
                return !notStreamingEvent.WaitOne( 0 );
            }
        }

        #endregion Explicit IStreamMeasurements getters

        #region Public functions

        /// <summary>
        /// Brings the link to a known state before caching settings. The steps are, in order: the
        /// baud step, the prompt handshake, a stream-stop drain, ENQ with retries, then the serial
        /// number, rate and filter reads and a tare clear. Timeouts and FTDI errors are traced and
        /// rethrown as SensorException; any other error is traced and rethrown unchanged.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            try
            {
                // The "3" is sent at 38400 baud before the port moves to 115200, the same rate
                // SetupDevice configures.
                Device.BaudRate = 38400;
                Device.Write( "3" ); // Ensure the PX0419 drops to 38400 baud

                int retryCount;
                string response;

                Device.BaudRate = 115200;

                // Makes up to five attempts, 150 ms apart, each sending a blank line and reading
                // to the prompt. The loop ends early on a reply starting with "@command
                // unsupported". A reply without it moves on to the next attempt, and after five
                // such replies the code continues anyway. Only a timeout on the fifth attempt
                // escapes.
                for ( retryCount = 0; retryCount <= 4; retryCount++ )
                {
                    try
                    {
                        Thread.Sleep( 150 );
                        Device.WriteLine( " " );
                        response = Device.ReadTo( UserPrompt );

                        if ( response.StartsWith( "@command unsupported" ) )
                        {
                            break;
                        }
                    }
                    catch ( TimeoutException )
                    {
                        // On last retry, let the exception pass through.
                        if ( retryCount == 4 )
                        {
                            throw;
                        }
                    }
                }

                // Sends the same "PS\r" that the streaming loop sends when it stops, then a blank
                // line whose reply is read up to the prompt.
                Device.Write( "PS\r" );

                Device.WriteLine( " " );
                string reply = Device.ReadTo( UserPrompt );

                // This indicates that we haven't processed enough responses from the units buffer.  There's only
                // about 40 characters that we need to clear out.
                if ( reply.Length > 40 )
                {
                    // A second PS, a discard of everything buffered and another blank-line
                    // exchange leave the input aligned just after a prompt.
                    Device.Write( "PS\r" );
                    Device.ReadExisting();
                    Device.WriteLine( " " );
                    Device.ReadTo( UserPrompt );
                }

                // ENQ is retried the same way: up to five attempts, 150 ms apart, each discarding
                // stale input first. The first success caches the firmware and range fields and
                // ends the loop. Only a timeout on the fifth attempt is rethrown, and errors other
                // than timeouts are not retried.
                for ( retryCount = 0; retryCount <= 4; retryCount++ )
                {
                    try
                    {
                        Thread.Sleep( 150 );
                        Device.ReadExisting();
                        ReadEnq();
                        break;
                    }
                    catch ( TimeoutException )
                    {
                        // On last retry, let the exception pass through.
                        if ( retryCount == 4 )
                        {
                            throw;
                        }
                    }
                }

                // The remaining settings are read once here so that the getters return cached
                // values later. CalibratedDecimalPlaces is still loaded on demand.
                ReadSerialNumber();

                ReadSampleRate();
                ReadBoxcarFilterValue();
                ReadIirFilterValue();
                ReadMovingAverageFilterValue();

                // ClearTare reads no reply, so the ReadExisting that follows discards whatever the
                // device sent after CLR.
                ClearTare();

                Device.ReadExisting();
            }
            catch ( Exception e )
            {
                SensorDiagnostics.SensorSource.TraceException(
                    TraceEventType.Error,
                    0,
                    "Error initializing USBH Inline Pressure: {0}",
                    e );

                // Only timeouts and FTDI errors are wrapped. A parse failure or a SensorException
                // from the helpers passes through with its own type.
                if ( e is TimeoutException ||
                     e is FtdiException )
                {
                    throw new SensorException(
                        "Error communicating with device",
                        e );
                }

                throw;
            }
        }

        /// <summary>
        /// Stops any stream first, waiting up to ten seconds for the streaming thread, before the
        /// base class closes the port.
        /// </summary>
        public override void Close()
        {
            StopStreaming();
            base.Close();
        }

        /// <summary>
        /// Sends a single text P query and splits the reply line at its first space. The part
        /// before the space is parsed as a double with the invariant culture, and the trimmed rest
        /// is looked up in pressureUnitsMapping. For "12.6746 PSIG" this yields 12.6746, Psi and
        /// Gauge.
        /// </summary>
        public PressureMeasurement GetPressure()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                // Drops leftover input so that ReadLine returns the reply to this P and not to an
                // earlier command.
                Device.ReadExisting();
                Device.WriteLine( "P" );

                string responseLine = Device.ReadLine();
                // Consumes the rest of the reply up to the prompt, so the next command starts
                // clean.
                Device.ReadTo( UserPrompt );

                // Get the reading and pressure units/reference type. (e.g. "P=   12.6746 PSIG")
                string[] tokens = responseLine.Split( new[] { ' ' }, 2 );

                if ( tokens.Length != 2 )
                {
                    throw new SensorException( "Unexpected response from P query" );
                }

                try
                {
                    // A number that does not parse or a unit text missing from the map both
                    // surface as SensorException, with the cause attached.
                    double pressure = double.Parse( tokens[0], CultureInfo.InvariantCulture );
                    var tuple = pressureUnitsMapping[tokens[1].Trim()];

                    return new PressureMeasurement(
                        pressure,
                        tuple.Item1,
                        tuple.Item2 );
                }
                catch ( Exception e )
                {
                    throw new SensorException(
                        "Unexpected response from P query",
                        e );
                }
            }
            catch ( FtdiException e )
            {
                // Only FTDI errors are wrapped here; any other exception from the reads leaves the
                // method unchanged.
                throw new SensorException(
                    "Error communicating with device",
                    e );
            }
        }

        /// <inheritdoc />
        public override Measurement GetMeasurement()
        {
            Stopwatch sw = null;

            // The stopwatch is created only when the timing switch is on, so when it is off the
            // trace below costs nothing.
            if ( SensorDiagnostics.GetMeasurementTiming.Enabled )
            {
                sw = new Stopwatch();
                sw.Start();
            }

            // GetPressure does all the state checks. An exception there skips the timing trace.
            PressureMeasurement result = GetPressure();

            if ( sw != null && sw.IsRunning )
            {
                // The elapsed time covers only the GetPressure call.
                long elapsedMilliseconds = sw.ElapsedMilliseconds;
                sw.Stop();
                SensorDiagnostics.SensorSource.TraceEvent(
                    TraceEventType.Verbose,
                    0,
                    "({0}) {1}.{2} took {3} ms",
                    UsbSerialNumber,
                    GetType().Name,
                    MethodBase.GetCurrentMethod().Name,
                    elapsedMilliseconds );
            }

            return result;
        }

        /// <summary>
        /// Sends the binary B query and decodes one 3B packet: the header 0xAA ';' followed by four
        /// float bytes, any of which may be preceded by an 0xAA escape. The read is driven by the
        /// port's DataReceived event rather than by blocking reads. The float is rebuilt by
        /// BitConverter in the machine's byte order.
        /// </summary>
        public float GetFullPrecisionPressure()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            // Declared outside the try so that the finally block can unsubscribe the same
            // delegate.
            EventHandler dataReceivedHandler = null;

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "B" );

                // The buffer holds 10 bytes, the longest packet; bytes past it are left unread.
                byte[] buffer = new byte[10];
                int bytesRead = 0;
                // Start of the overall deadline. Each wait is limited to ReadTimeout, and so is
                // the total time since this point, so a trickle of small arrivals cannot stretch
                // the query beyond one ReadTimeout.
                var resetTime = DateTime.Now;

                // Stays NaN only if the loop ended without decoding, which cannot happen: the loop
                // exits only after Parse3BPacket has assigned a result, or by throwing.
                float result = float.NaN;

                using ( var resetEvent = new AutoResetEvent( false ) )
                {
                    // Set once a packet is decoded, so that a DataReceived callback still running
                    // on another thread no longer signals the event.
                    bool done = false;

                    dataReceivedHandler = ( s, e ) =>
                    {
                        if ( !done )
                        {
                            resetEvent.Set();
                        }
                    };

                    try
                    {
                        Device.DataReceived += dataReceivedHandler;
                        int bytesConsumed = 0;
                        // Repeats until Parse3BPacket reports a whole packet. A partial packet
                        // returns zero consumed, and the wait resumes for more bytes.
                        while ( bytesConsumed == 0 )
                        {
                            if ( !resetEvent.WaitOne( Device.ReadTimeout ) ||
                                 ( DateTime.Now - resetTime ).TotalMilliseconds > Device.ReadTimeout )
                            {
                                throw new SensorException(
                                    "Timeout waiting for B query response.",
                                    new TimeoutException() );
                            }
                            else
                            {
                                // Caps each read at the pending count and at the free space left,
                                // so successive reads append without overrunning the buffer.
                                int bytesToRead = Math.Min( Device.GetBytesToRead(), buffer.Length - bytesRead );

                                bytesRead += Device.Read( buffer, bytesRead, bytesToRead );

                                // Only the bytes received are parsed, so an escape 0xAA whose data
                                // byte has not arrived reads as incomplete. The read continues
                                // until a whole packet has been decoded or the timeout passes.
                                if ( bytesRead >= 3 + 3 &&
                                    buffer[0] == 0xAA &&
                                    buffer[1] == ';' )
                                {
                                    // Only the filled part is copied, so Parse3BPacket's bounds
                                    // checks see the real end of the data. For example, AA 3B 00
                                    // 00 80 3F decodes to 1.0 on a little-endian machine and
                                    // consumes 6 bytes.
                                    var received = new byte[bytesRead];
                                    Buffer.BlockCopy( buffer, 0, received, 0, bytesRead );
                                    result = Parse3BPacket( received, 0, out bytesConsumed );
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
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Does nothing while a stream runs. Both events are reset before the thread starts, so
        /// IsStreaming is already true when this returns.
        /// </summary>
        public void StartStreaming()
        {
            if ( !IsStreaming )
            {
                requestStopStreamingEvent.Reset();
                notStreamingEvent.Reset();
                streamingThread = new Thread( StreamingThreadLoop );
                // A background thread, so a stream that is never stopped does not keep the process
                // alive.
                streamingThread.IsBackground = true;
                streamingThread.Name = "PX USB-Inline (" + Device.DeviceInfo.SerialNumber + ") Stream";
                streamingThread.Start();
            }
        }

        /// <summary>
        /// Signals the loop and waits up to ten seconds for the thread, then discards buffered
        /// input such as replies to the loop's closing PS commands. With no thread running, it only
        /// leaves the stop event set, which StartStreaming later clears.
        /// </summary>
        public void StopStreaming()
        {
            requestStopStreamingEvent.Set();

            if ( streamingThread != null )
            {
                streamingThread.Join( TimeSpan.FromSeconds( 10.0 ) );
            }

            if ( IsInitialized )
            {
                Device.ReadExisting();
            }
        }

        /// <summary>
        /// Writes TARE and reads no reply. Whatever the device answers stays buffered until the
        /// next query's ReadExisting drops it.
        /// </summary>
        public void SetTare()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            Device.WriteLine( "TARE" );
        }

        /// <summary>
        /// Sends CLR the same way SetTare sends TARE. Initialize calls it once, near its end.
        /// </summary>
        public void ClearTare()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            Device.WriteLine( "CLR" );
        }

        #endregion Public functions

        #region Protected functions

        /// <summary>
        /// Configures the port for 115200 baud, 8-N-1, no handshake and ASCII text. The 2500 ms
        /// read timeout also bounds each wait and the overall deadline in GetFullPrecisionPressure.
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
                // WriteLine appends CR LF and ReadLine stops at it, so a command such as ENQ goes
                // out as "ENQ\r\n".
                Device.NewLine = "\r\n";
                Device.Encoding = Encoding.ASCII;
                Device.ReadTimeout = 2500;
                Device.WriteTimeout = 2500;
                Device.ReceiveBufferSize = 320;
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// When disposing, asks any stream to stop and waits up to one second before the base class
        /// disposes. Unlike StopStreaming, it does not drain the port.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                requestStopStreamingEvent.Set();

                if ( streamingThread != null )
                {
                    streamingThread.Join( 1000 );
                }
            }

            base.Dispose( disposing );
        }

        /// <summary>
        /// Copies the delegate to a local so that an unsubscribe on another thread between the null
        /// check and the call cannot null it. Handler exceptions are traced by message and not
        /// rethrown, so a failing subscriber does not end the streaming loop.
        /// </summary>
        protected virtual void OnMeasurementsAvailable( MeasurementsAvailableEventArgs args )
        {
            try
            {
                var handler = MeasurementsAvailable;
                if ( handler != null )
                {
                    handler( this, args );
                }
            }
            catch ( Exception e )
            {
                Trace.TraceError(
                    "Error in {0} MeasurementsAvailable handler: {1}",
                    GetType().Name,
                    e.Message );
            }
        }

        /// <summary>
        /// Decodes one packet at offset. It checks the 0xAA ';' header, then collects four payload
        /// bytes, skipping an 0xAA placed before any of them, so a stuffed 0xAA 0xAA yields one
        /// 0xAA. For example, AA 3B AA AA 01 02 03 consumes 7 bytes and decodes AA 01 02 03. It
        /// returns 0 with bytesConsumed 0 when the data ends first, which callers treat as
        /// incomplete.
        /// </summary>
        private static float Parse3BPacket( byte[] buffer, int offset, out int bytesConsumed )
        {
            if ( offset + 1 < buffer.Length &&
                ( buffer[offset] != 0xAA || buffer[offset + 1] != ';' ) )
            {
                throw new FormatException( "Not a valid 3B packet (packet header)" );
            }

            var tempBuffer = new byte[4];
            int readOffset = 0, bufferOffset = offset + 2;

            while ( readOffset < tempBuffer.Length && bufferOffset < buffer.Length )
            {
                if ( buffer[bufferOffset] == 0xAA )
                {
                    bufferOffset++;
                }

                // An escape as the last byte means its data byte has not arrived yet, so the
                // packet counts as incomplete.
                if ( bufferOffset >= buffer.Length )
                {
                    bytesConsumed = 0;
                    return 0.0f;
                }

                tempBuffer[readOffset++] = buffer[bufferOffset++];
            }

            // Reached when the data ran out before the fourth payload byte.
            if ( readOffset != 4 )
            {
                bytesConsumed = 0;
                return 0.0f;
            }

            // The count covers the header, any escapes and the payload, so the caller can step
            // straight to the next packet.
            bytesConsumed = bufferOffset - offset;
            return BitConverter.ToSingle( tempBuffer, 0 );
        }

        #endregion Protected functions

        #region Private helpers

        /// <summary>
        /// Shared by every method that requires Initialize to have run first.
        /// </summary>
        private static InvalidOperationException MustBeInitializedException()
        {
            return new InvalidOperationException( "Sensor must be initialized" );
        }

        private static InvalidOperationException MustNotBeStreamingException()
        {
            return new InvalidOperationException( "Sensor must not be streaming" );
        }

        /// <summary>
        /// Sends ENQ and reads three lines, firmware name, version and range text, then the prompt.
        /// The range text is split at spaces into at most four parts: low, "to", high and the unit
        /// text, which keeps any inner space. For "0 to 100 in-H2O G" this yields 0, 100,
        /// InchesOfWaterAt4C and Gauge.
        /// </summary>
        private void ReadEnq()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "ENQ" );

                // The three text fields are stored before parsing. A range that fails to parse
                // therefore still leaves them set, while the numeric fields keep their old values.
                firmwareName = Device.ReadLine();
                firmwareVersion = Device.ReadLine();
                calibratedRange = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Expected format of CalibratedRange is "{low} to {high} {PSIA|PSIG|PSID|...}"
                var rangeTokens = calibratedRange.Split( new[] { ' ' }, 4 );

                if ( rangeTokens.Length != 4 || rangeTokens[1] != "to" )
                {
                    throw new SensorException( "Unexpected response to ENQ query" );
                }

                // The unit text is looked up untrimmed. A lookup or number parse failure
                // propagates with its own type, and only FTDI errors become SensorException.
                var tuple = pressureUnitsMapping[rangeTokens[3]];
                unitOfMeasure = tuple.Item1;
                pressureReferenceType = tuple.Item2;
                lowRange = double.Parse( rangeTokens[0], CultureInfo.InvariantCulture );
                highRange = double.Parse( rangeTokens[2], CultureInfo.InvariantCulture );
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends SNR and splits the reply into at most four parts. The serial number is everything
        /// after "SERIAL NUMBER = ", including any spaces.
        /// </summary>
        private void ReadSerialNumber()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "SNR" );

                string responseLine = Device.ReadLine();

                // Parse serial number. (e.g. "SERIAL NUMBER = XYZ041910006")
                string[] tokens = responseLine.Split( new[] { ' ' }, 4 );

                if ( tokens.Length != 4 || tokens[0] != "SERIAL" || tokens[1] != "NUMBER" ||
                    tokens[2] != "=" )
                {
                    throw new SensorException( "Unexpected response to SNR query" );
                }

                serialNumber = tokens[3];

                // The prompt is read only after a successful parse. On a bad reply it stays
                // buffered until the next query's ReadExisting removes it.
                Device.ReadTo( UserPrompt );
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends a P query and counts the characters after the decimal point in the number part of
        /// the reply. For "12.6746", the point is at index 2 and the trimmed length is 7, which
        /// gives 7 - 3 = 4 places. A number without a point gives 0.
        /// </summary>
        private void ReadCalibratedDecimalPlaces()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "P" );

                string responseLine = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Get the reading and pressure units/reference type.  (e.g. "P=   12.6746 PSIG")
                string[] tokens = responseLine.Split( new[] { ' ' }, 2 );

                if ( tokens.Length != 2 )
                {
                    throw new SensorException( "Unexpected response from P query" );
                }

                int decimalPosition = tokens[0].IndexOf( '.' );

                if ( decimalPosition != -1 )
                {
                    calibratedDecimalPlaces = tokens[0].Trim().Length - ( decimalPosition + 1 );
                }
                else
                {
                    calibratedDecimalPlaces = 0;
                }
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends RATE and casts the integer after "RATE = " to the sample-rate enum. Any integer
        /// that parses is cast, whether or not the enum names it.
        /// </summary>
        private void ReadSampleRate()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "RATE" );

                string responseLine = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Parse the sample rate. (e.g. "RATE = 1152")
                string[] tokens = responseLine.Split( new[] { ' ' }, 3 );

                if ( tokens.Length != 3 || tokens[0] != "RATE" || tokens[1] != "=" )
                {
                    throw new SensorException( "Unexpected response to RATE query" );
                }

                try
                {
                    sampleRate = (PX409HighSpeedSampleRate)int.Parse(
                        tokens[2],
                        CultureInfo.InvariantCulture );
                }
                catch ( Exception e )
                {
                    throw new SensorException(
                        "Unexpected resposne to RATE query",
                        e );
                }
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends RATE with the enum's integer value, skips the echoed command line and parses the
        /// next line the same way ReadSampleRate does. The cache therefore follows the device's
        /// answer.
        /// </summary>
        private void WriteSampleRate( PX409HighSpeedSampleRate rate )
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();

                // Changing the rate can take longer to answer, so the timeout is raised to 5 s. It
                // is restored however the reply ends.
                int originalTimeout = Device.ReadTimeout;
                Device.ReadTimeout = 5000;
                string result;

                try
                {
                    // For a rate whose enum value is 1152, the line sent is "RATE 1152".
                    Device.WriteLine( "RATE " + ( (int)rate ).ToString( CultureInfo.InvariantCulture ) );

                    // Ignore echo response
                    Device.ReadLine();

                    // Check response
                    result = Device.ReadLine();
                    Device.ReadTo( UserPrompt );
                }
                finally
                {
                    // Restore the timeout
                    Device.ReadTimeout = originalTimeout;
                }

                // Parse the sample rate. (e.g. "RATE = 1152")
                string[] tokens = result.Split( new[] { ' ' }, 3 );

                if ( tokens.Length != 3 || tokens[0] != "RATE" || tokens[1] != "=" )
                {
                    throw new SensorException( "Unexpected response to RATE command" );
                }

                try
                {
                    sampleRate = (PX409HighSpeedSampleRate)int.Parse( tokens[2], CultureInfo.InvariantCulture );
                }
                catch ( Exception e )
                {
                    throw new SensorException(
                        "Unexpected resposne to RATE command",
                        e );
                }
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends MFILTER and parses the value after "M = ", so "M = 01" gives 1. Returns the value
        /// as well as caching it, though the callers in this class only rely on the cache.
        /// </summary>
        private int ReadMovingAverageFilterValue()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "MFILTER" );

                string responseLine = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Parse the value. (e.g. "M = 01")
                string[] tokens = responseLine.Split( new[] { ' ' }, 3 );

                if ( tokens.Length != 3 || tokens[0] != "M" || tokens[1] != "=" )
                {
                    throw new SensorException( "Unexpected response to MFILTER query" );
                }

                var value = int.Parse( tokens[2] );
                movingAverageFilterValue = value;
                return value;
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends MFILTER with the new value and caches the value from the reply. Unlike
        /// WriteSampleRate, no echo line is skipped, so the first line read must be the "M = "
        /// answer.
        /// </summary>
        private void WriteMovingAverageFilterValue( int value )
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "MFILTER " + value.ToString( CultureInfo.InvariantCulture ) );

                // Check response
                string response = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Parse the value. (e.g. "M = 01")
                string[] tokens = response.Split( new[] { ' ' }, 3 );

                if ( tokens.Length != 3 || tokens[0] != "M" || tokens[1] != "=" )
                {
                    throw new SensorException( "Unexpected response to MFILTER command" );
                }

                var newMAverageFilterValue = int.Parse( tokens[2] );
                movingAverageFilterValue = newMAverageFilterValue;
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends IFILTER and parses the value after "I = ", so "I = 16" gives 16. Both caches and
        /// returns it.
        /// </summary>
        private int ReadIirFilterValue()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "IFILTER" );

                string responseLine = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Parse the value. (e.g. "I = 16")
                string[] tokens = responseLine.Split( new[] { ' ' }, 3 );

                if ( tokens.Length != 3 || tokens[0] != "I" || tokens[1] != "=" )
                {
                    throw new SensorException( "Unexpected response to IFILTER query" );
                }

                var value = int.Parse( tokens[2] );
                iirFilterValue = value;
                return value;
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends IFILTER with the new value. The first reply line must be the "I = " answer, and
        /// its value is what gets cached.
        /// </summary>
        private void WriteIirFilterValue( int value )
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "IFILTER " + value.ToString( CultureInfo.InvariantCulture ) );

                // Check response
                string response = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Parse the value. (e.g. "I = 16")
                string[] tokens = response.Split( new[] { ' ' }, 3 );

                if ( tokens.Length != 3 || tokens[0] != "I" || tokens[1] != "=" )
                {
                    throw new SensorException( "Unexpected response to IFILTER command" );
                }

                var newIirFilterValue = int.Parse( tokens[2] );
                iirFilterValue = newIirFilterValue;
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends AVG and parses the value after "AVG = ", so "AVG = 16" gives 16. Both caches and
        /// returns it.
        /// </summary>
        private int ReadBoxcarFilterValue()
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "AVG" );

                string responseLine = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Parse the value. (e.g. "AVG = 16")
                string[] tokens = responseLine.Split( new[] { ' ' }, 3 );

                if ( tokens.Length != 3 || tokens[0] != "AVG" || tokens[1] != "=" )
                {
                    throw new SensorException( "Unexpected response to AVG query" );
                }

                var value = int.Parse( tokens[2] );
                boxcarFilterValue = value;
                return value;
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Sends AVG with the new value. The first reply line must be the "AVG = " answer, and its
        /// value is what gets cached.
        /// </summary>
        private void WriteBoxcarFilterValue( int value )
        {
            if ( !IsInitialized )
            {
                throw MustBeInitializedException();
            }

            if ( IsStreaming )
            {
                throw MustNotBeStreamingException();
            }

            try
            {
                Device.ReadExisting();
                Device.WriteLine( "AVG " + value.ToString( CultureInfo.InvariantCulture ) );

                // Check response
                string response = Device.ReadLine();
                Device.ReadTo( UserPrompt );

                // Parse the value. (e.g. "AVG = 16")
                string[] tokens = response.Split( new[] { ' ' }, 3 );

                if ( tokens.Length != 3 || tokens[0] != "AVG" || tokens[1] != "=" )
                {
                    throw new SensorException( "Unexpected response to AVG command" );
                }

                var newBoxcarFilterValue = int.Parse( tokens[2] );
                boxcarFilterValue = newBoxcarFilterValue;
            }
            catch ( FtdiException e )
            {
                throw new SensorException( "Error communicating with device", e );
            }
        }

        /// <summary>
        /// Runs on the streaming thread. It sends PC, waits on DataReceived in 100 ms slices, reads
        /// everything pending, decodes as many 3B packets as the bytes allow and raises
        /// MeasurementsAvailable with them. Unused tail bytes carry over to the next read. On a
        /// stop request it sends PS twice and drains the port, and on an FTDI, timeout or argument
        /// error it traces and ends.
        /// </summary>
        private void StreamingThreadLoop()
        {
            // Intentionally no WithRetry - We're already running in a dedicated thread loop having
            // been initialized/enabled in the UI thread

            var sw = new Stopwatch();
            EventHandler dataReceivedHandler = null;

            // Manual-reset, so a signal stays set until the loop resets it just before reading.
            using ( var dataReceivedEvent = new ManualResetEvent( false ) )
            {
                if ( dataReceivedHandler == null )
                {
                    // The handler only sets the event. All reading and decoding happens on this
                    // thread.
                    dataReceivedHandler = ( s, e ) =>
                    {
                        dataReceivedEvent.Set();
                    };
                }

                try
                {
                    Device.DataReceived += dataReceivedHandler;

                    Device.ReadExisting();
                    Device.WriteLine( "PC" );

                    // Timestamps are the wall clock read once at the start plus stopwatch time, so
                    // they advance steadily even if the system clock changes during the stream.
                    var timeSourceStartTime = DateTime.Now;
                    sw.Start();
                    // Marks the end of the previous batch. The first batch's samples are spread
                    // from this point.
                    var initialTime = timeSourceStartTime + sw.Elapsed;
                    int bufferDataUnconsumedIndex = 0;
                    int bufferDataUnconsumedLength = 0;
                    int noReadsInARow = 0;

                    const int PacketSize = 10;

                    // Holds the unconsumed tail between reads. Each read goes into a fresh
                    // tempBuffer sized to the pending bytes plus that tail.
                    byte[] buffer = new byte[PacketSize];

                    // Checked without waiting. Because the event is auto-reset, a true result also
                    // consumes the request.
                    while ( !requestStopStreamingEvent.WaitOne( 0 ) )
                    {
                        // Each 100 ms wait with no data counts toward the silence limits below,
                        // and any data resets the count.
                        if ( !dataReceivedEvent.WaitOne( 100 ) )
                        {
                            // The test sees the count before the increment, so the stream stops on
                            // the 102nd silent wait in a row, about ten seconds in, by signalling
                            // its own stop event.
                            if ( noReadsInARow++ > 100 )
                            {
                                SensorDiagnostics.SensorSource.TraceEvent(
                                    TraceEventType.Error,
                                    0,
                                    "{0:yyyy/MM/dd hh:mm:ss.fffff}: Stopping streaming because of 10 seconds streaming with no data.",
                                    timeSourceStartTime + sw.Elapsed );
                                requestStopStreamingEvent.Set();
                            }
                            else
                            {
                                // On the 35th and 70th silent waits, about 3.5 and 7 seconds, the
                                // port is reopened, PC is sent again and the time base restarts.
                                // The silent gap is then not spread over the next batch's samples.
                                if ( noReadsInARow == 35 || noReadsInARow == 70 )
                                {
                                    Device.Close();
                                    Device.Open();

                                    SensorDiagnostics.SensorSource.TraceEvent(
                                        TraceEventType.Warning,
                                        0,
                                        "{0:yyyy/MM/dd hh:mm:ss.fffff}: Reseting streaming because of 3.5 seconds streaming with no data.",
                                        timeSourceStartTime + sw.Elapsed );

                                    Device.WriteLine( "PC" );
                                    timeSourceStartTime = DateTime.Now;
                                    sw.Restart();
                                    initialTime = timeSourceStartTime + sw.Elapsed;
                                }
                            }
                        }
                        else
                        {
                            // The event is reset before the byte count is taken. Data that
                            // arrives during the read sets it again, so that data still gets a
                            // pass.
                            dataReceivedEvent.Reset();

                            // The count can be zero when an earlier pass already read the bytes
                            // that set the event again. Only the carried tail is scanned then.
                            int bytesToRead = Device.GetBytesToRead();

                            // Carried tail bytes go first and new bytes after them, so a packet
                            // split across reads is rebuilt in order. For example, 4 tail bytes
                            // and 12 pending bytes make a 16-byte array.
                            byte[] tempBuffer = new byte[bytesToRead + bufferDataUnconsumedLength];
                            Buffer.BlockCopy(
                                buffer,
                                bufferDataUnconsumedIndex,
                                tempBuffer,
                                0,
                                bufferDataUnconsumedLength );
                            Device.Read(
                                tempBuffer,
                                bufferDataUnconsumedLength,
                                bytesToRead );

                            noReadsInARow = 0;

                            int bufferOffset = 0;
                            // Every packet decoded from this read is stamped no later than this
                            // moment.
                            var endTime = timeSourceStartTime + sw.Elapsed;
                            var values = new List<float>();

                            // A doubled header at the very start is reduced to one by skipping the
                            // first pair.
                            if ( tempBuffer.Length > 4 &&
                                tempBuffer[0] == 0xAA &&
                                 tempBuffer[1] == ';' &&
                                tempBuffer[2] == 0xAA &&
                                tempBuffer[3] == ';' )
                            {
                                if ( SensorDiagnostics.HighSpeedStreamSwitch.Enabled )
                                {
                                    SensorDiagnostics.SensorSource.TraceEvent(
                                        TraceEventType.Verbose,
                                        0,
                                        "{0:yyyy/MM/dd hh:mm:ss.fffff} Double packet header (0xAA, 0x3B)",
                                        endTime );
                                }

                                bufferOffset += 2;
                            }

                            // Scanning stops once fewer than 6 bytes remain past bufferOffset, so
                            // a tail of up to 5 bytes, or a packet not yet complete, is carried
                            // into the next read. For example, 15 bytes with the packets ending at
                            // 9 leaves 6 bytes, which are parsed as one more packet.
                            var packetEnd = bufferOffset;
                            while ( bufferOffset <= tempBuffer.Length - 6 )
                            {
                                // A packet needs at least six bytes: the 0xAA ';' header plus four
                                // float bytes. An 0xAA that directly follows another 0xAA is not
                                // taken as a header, unless the packet before ended there, so
                                // stuffed payload bytes are not read as the start of a packet.
                                if ( tempBuffer.Length - bufferOffset >= 3 + 3 &&
                                    tempBuffer[bufferOffset] == 0xAA &&
                                    !( bufferOffset >= 1 && bufferOffset != packetEnd && tempBuffer[bufferOffset - 1] == 0xAA ) &&
                                    tempBuffer[bufferOffset + 1] == ';' )
                                {
                                    int bytesConsumed;
                                    var result = Parse3BPacket(
                                        tempBuffer,
                                        bufferOffset,
                                        out bytesConsumed );

                                    // Zero consumed means the packet runs past the data. The scan
                                    // stops, and the packet's bytes become the carried tail.
                                    if ( bytesConsumed == 0 )
                                    {
                                        break;
                                    }

                                    bufferOffset += bytesConsumed;
                                    packetEnd = bufferOffset;
                                    values.Add( result );
                                }
                                else
                                {
                                    if ( SensorDiagnostics.HighSpeedStreamSwitch.Enabled )
                                    {
                                        SensorDiagnostics.SensorSource.TraceEvent(
                                            TraceEventType.Verbose,
                                            0,
                                            "{0:yyyy/MM/dd hh:mm:ss.fffff} Unexpected byte in data stream",
                                            endTime );
                                    }

                                    // A byte that cannot start a packet is skipped and dropped for
                                    // good.
                                    bufferOffset++;
                                }
                            }

                            if ( values.Count > 0 )
                            {
                                // Spreads the batch evenly over the time since the previous batch
                                // and stamps each sample at the end of its slot. For example, 4
                                // values over 40 ms are stamped 10, 20, 30 and 40 ms after
                                // initialTime.
                                var uptimeGap = TimeSpan.FromTicks( ( endTime - initialTime ).Ticks /
                                                                    values.Count );
                                var measurements = new List<Measurement>();
                                var nextTime = initialTime + uptimeGap;

                                for ( int i = 0; i < values.Count; i++ )
                                {
                                    // UnitOfMeasure and PressureReference must already be cached
                                    // by Initialize. If either were empty, its getter would call
                                    // ReadEnq, which throws while IsStreaming is true.
                                    measurements.Add(
                                        new PressureMeasurement(
                                            values[i],
                                            UnitOfMeasure,
                                            nextTime,
                                            PressureReference ) );
                                    nextTime += uptimeGap;
                                }

                                // The next batch starts its slots here, so consecutive batches
                                // cover the timeline without gaps or overlaps.
                                initialTime = endTime;

                                OnMeasurementsAvailable(
                                    new MeasurementsAvailableEventArgs(
                                        measurements ) );
                            }

                            // Copy the remaining partial buffer to the start of tempBuffer
                            if ( bufferOffset < tempBuffer.Length )
                            {
                                // The leftover bytes are copied into the fixed 10-byte buffer. A
                                // leftover longer than 10 bytes makes BlockCopy throw an
                                // ArgumentException, which ends the stream like an FTDI error.
                                bufferDataUnconsumedIndex = 0;
                                bufferDataUnconsumedLength = tempBuffer.Length - bufferOffset;
                                Buffer.BlockCopy(
                                    tempBuffer,
                                    bufferOffset,
                                    buffer,
                                    0,
                                    bufferDataUnconsumedLength );
                            }
                            else
                            {
                                // Every byte was consumed, so nothing is carried into the next
                                // read.
                                bufferDataUnconsumedLength = 0;
                            }
                        }
                    }

                    // On a stop request, PS is sent twice, 200 ms apart, and leftover stream bytes
                    // are discarded before the thread ends.
                    Device.Write( "PS\r" );
                    Thread.Sleep( 200 );
                    Device.Write( "PS\r" );
                    Thread.Sleep( 200 );

                    Device.ReadExisting();
                }
                catch ( Exception e ) when ( e is FtdiException || e is TimeoutException || e is ArgumentException )
                {
                    // An exception escaping a thread's start method would end the process. These
                    // errors are therefore traced, and the stream simply ends.
                    SensorDiagnostics.SensorSource.TraceException(
                        TraceEventType.Error,
                        0,
                        "{1:O}: FTDI error while streaming binary readings {2}: {0}",
                        e,
                        DateTime.Now,
                        Identifier );
                }
                catch ( ThreadAbortException )
                {
                    // Suppress
                }
                finally
                {
                    // Runs on every exit path, so IsStreaming turns false and StartStreaming can
                    // start again even after a failure.
                    sw.Stop();
                    // Unsubscribing inside the using block keeps later DataReceived callbacks from
                    // setting the event after it is disposed.
                    Device.DataReceived -= dataReceivedHandler;
                    notStreamingEvent.Set();
                }
            }
        }

        #endregion Private helpers
    }
}
