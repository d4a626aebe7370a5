/*
 * Drives a thermocouple-reading USB device using the same exchange: a command line is written, its
 * reply line is parsed, and the ">" prompt is read off so the next exchange starts clean.
 * Initialize waits for the idle prompt and then caches the ENQ firmware lines, both filter
 * settings and the thermocouple type, so the getters normally answer from those fields. Setters
 * send the new setting and cache what the device echoes back, and the thermocouple type is first
 * checked against a fixed list. Every device call requires IsInitialized and turns FtdiException
 * into SensorException.
 */
namespace Peldenor.Cake.Sensors.Usb
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO.Ports;
    using System.Reflection;
    using System.Text;
    using Peldenor.Cake.Measures;
    using Peldenor.IO.D2xx;

    [UsbDescription("USB Thermocouple")]
    public class UtcUsbSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription
    {
        private const string UserPrompt = ">";
        private const string IdPrefix = "UTC-USB";

        /// <summary>
        /// Shared by all instances. WriteTCType accepts only these exact single upper-case letters
        /// and compares them case-sensitively, so "k" is rejected.
        /// </summary>
        private static List<string> validTCTypes = new List<string>
        {
            "B", "C", "E", "K", "J", "N", "R", "S", "T"
        };

        private string firmwareName;
        private string firmwareVersion;

        /// <summary>
        /// Cached settings: null means not yet read, and each is set only from a device reply.
        /// </summary>
        private int? movingAverageFilterValue;
        private int? iirFilterValue;
        /// <summary>
        /// Thermocouple type as trimmed from the TCTYPE reply; null until it is read.
        /// </summary>
        private string tcType;

        public UtcUsbSensorD2xx(FtdiDeviceInfo deviceInfo)
            : base(deviceInfo)
        {
            this.IdentifierPrefix = IdPrefix;
        }

        /// <summary>
        /// Gets the thermocouple types that are supported by this device.
        /// </summary>
        public static IEnumerable<string> ValidTCTypes
        {
            // Exposes the same list that WriteTCType checks, typed as IEnumerable<string>.
            get { return validTCTypes; }
        }

        public string FirmwareName
        {
            get
            {
                // Empty counts as missing, so an empty ENQ line makes each later access query the
                // device again.
                if (string.IsNullOrEmpty(this.firmwareName))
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
                if (string.IsNullOrEmpty(this.firmwareVersion))
                {
                    this.ReadEnq();
                }

                return this.firmwareVersion;
            }
        }

        /// <summary>
        /// Gets the value of the temperature filter.
        /// </summary>
        /// <remarks>
        /// This value is read the first time it is accessed, updated
        /// each time it's read or written.
        /// </remarks>
        public int MovingAverageFilterValue
        {
            get
            {
                // HasValue keeps a cached 0, and after a successful Initialize this branch is not
                // taken.
                if (!this.movingAverageFilterValue.HasValue)
                {
                    this.ReadMovingAverageFilterValue();
                }

                return this.movingAverageFilterValue.Value;
            }

            // Goes through WriteMovingAverageFilterValue, which caches the device's echoed value
            // rather than the argument.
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

        /// <summary>
        /// Gets or sets the TC Type - (B, C, E, J, K, N, R, S, T).
        /// </summary>
        public string TCType
        {
            // Re-reads whenever the cache is null or empty.
            get
            {
                if (string.IsNullOrEmpty(this.tcType))
                {
                    this.ReadTCType();
                }

                return this.tcType;
            }

            // Throws ArgumentException for anything outside ValidTCTypes, including null, before
            // touching the device.
            set
            {
                this.WriteTCType(value);
            }
        }

        /// <summary>
        /// The whole reply line must parse as a number under invariant culture. "-12.75" gives
        /// -12.75, while an empty line or extra text raises SensorException wrapping the
        /// FormatException.
        /// </summary>
        public Measurement GetTemperatureInCelsius()
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                this.Device.WriteLine("C");
                string response = this.Device.ReadLine();
                // Reading past the prompt leaves the buffer empty for the next command's reply
                // line.
                this.Device.ReadTo(UserPrompt);

                double tempC;
                try
                {
                    tempC = double.Parse(response, CultureInfo.InvariantCulture);
                }
                catch (FormatException e)
                {
                    throw new SensorException("Unexpected response from C query", e);
                }

                return new Measurement(tempC, EngineeringUnit.DegreeCelsius);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Fahrenheit twin of the Celsius query, tagged DegreeFahrenheit with no conversion here.
        /// </summary>
        public Measurement GetTemperatureInFahrenheit()
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                this.Device.WriteLine("F");
                string response = this.Device.ReadLine();
                this.Device.ReadTo(UserPrompt);

                double tempF;
                try
                {
                    tempF = double.Parse(response, CultureInfo.InvariantCulture);
                }
                catch (FormatException e)
                {
                    throw new SensorException("Unexpected response from F query", e);
                }

                return new Measurement(tempF, EngineeringUnit.DegreeFahrenheit);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        #region UsbSensorD2xx members

        /// <summary>
        /// Reports Fahrenheit temperature. Timing is traced at Verbose only when the diagnostics
        /// switch was on at the start and the read succeeded.
        /// </summary>
        public override Measurement GetMeasurement()
        {
            Stopwatch timer = null;
            if (SensorDiagnostics.GetMeasurementTiming.Enabled)
            {
                timer = new Stopwatch();
                timer.Start();
            }

            Measurement result = GetTemperatureInFahrenheit();

            if (timer != null && timer.IsRunning)
            {
                var lapse = timer.ElapsedMilliseconds;
                timer.Stop();

                SensorDiagnostics.SensorSource.TraceEvent(
                    TraceEventType.Verbose, 0, 
                    "({0}) {1}.{2} took {3} ms",
                    this.UsbSerialNumber, 
                    this.GetType().Name, 
                    MethodBase.GetCurrentMethod().Name, 
                    lapse);
            }

            return result;
        }

        /// <summary>
        /// After base.Initialize the order is idle prompt, ENQ, IIR filter, moving-average filter,
        /// thermocouple type. Each step consumes its reply and prompt before the next begins, and
        /// each throws unless IsInitialized is already true.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // The device returns ">" to an empty command when idle
            Device.WriteLine(" ");
            Device.ReadTo(UserPrompt);
            // Clears any bytes after the idle prompt, so the ENQ reply is read from its first
            // line.
            Device.ReadExisting();

            this.ReadEnq();
            this.ReadIirFilterValue();
            this.ReadMovingAverageFilterValue();
            this.ReadTCType();
        }

        protected override void SetupDevice()
        {
            // 38400 baud, 8 data bits, no parity, one stop bit, no handshake, CR LF lines and
            // ASCII text; reads here wait up to 1500 against 1000 for writes.
            this.Device.BaudRate = 38400;
            this.Device.DataBits = 8;
            this.Device.Parity = Parity.None;
            this.Device.StopBits = StopBits.One;
            this.Device.Handshake = Handshake.None;
            this.Device.NewLine = "\r\n";
            this.Device.Encoding = Encoding.ASCII;
            this.Device.ReadTimeout = 1500;
            this.Device.WriteTimeout = 1000;
        }

        #endregion

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw
        /// MustBeInitializedException().
        /// </summary>
        private static InvalidOperationException MustBeInitializedException()
        {
            return new InvalidOperationException("Sensor must be initialized");
        }
        
        /// <summary>
        /// Read the ENQ (firmware name and firmware version).
        /// These are all static values that only need to be read once.
        /// </summary>
        private void ReadEnq()
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                // The reply is two lines, name then version, then the prompt. ReadTo swallows any
                // extra lines that arrive before the ">".
                this.Device.WriteLine("ENQ");
                this.firmwareName = this.Device.ReadLine();
                this.firmwareVersion = this.Device.ReadLine();

                // consume the prompt (">")
                this.Device.ReadTo(UserPrompt);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// With a count of 3, "M = 0" splits into "M", "=", "0" and caches 0. A reply without the
        /// spaced "=" raises SensorException, while a non-numeric third part raises an unconverted
        /// FormatException from int.Parse.
        /// </summary>
        private int ReadMovingAverageFilterValue()
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                this.Device.WriteLine("MFILTER");
                string response = this.Device.ReadLine();

                // consume the prompt (">")
                this.Device.ReadTo(UserPrompt);

                // e.g. "M = 0"
                string[] result = response.Split(new char[] { ' ' }, 3);
                if (result.Length != 3 || result[0] != "M" || result[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER query");
                }

                var filterValue = int.Parse(result[2]);
                this.movingAverageFilterValue = filterValue;

                return filterValue;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends e.g. "MFILTER 4" and caches n from the device's "M = n" reply. A malformed reply
        /// throws before the cache is touched.
        /// </summary>
        private void WriteMovingAverageFilterValue(int value)
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                this.Device.WriteLine("MFILTER " + value.ToString(CultureInfo.InvariantCulture));
                string response = this.Device.ReadLine();

                // consume the prompt (">")
                this.Device.ReadTo(UserPrompt);

                // e.g. "M = 0"
                string[] result = response.Split(new char[] { ' ' }, 3);
                if (result.Length != 3 || result[0] != "M" || result[1] != "=")
                {
                    throw new SensorException("Unexpected response to MFILTER command");
                }

                var filterValue = int.Parse(result[2]);
                this.movingAverageFilterValue = filterValue;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        private int ReadIirFilterValue()
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                this.Device.WriteLine("IFILTER");
                string response = this.Device.ReadLine();

                // consume the prompt (">")
                this.Device.ReadTo(UserPrompt);

                // e.g. "I = 20"
                string[] result = response.Split(new char[] { ' ' }, 3);
                if (result.Length != 3 || result[0] != "I" || result[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER query");
                }

                var filterValue = int.Parse(result[2]);
                this.iirFilterValue = filterValue;

                return filterValue;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Sends e.g. "IFILTER 20" with no range check here, then caches the value the device
        /// echoes rather than the argument.
        /// </summary>
        private void WriteIirFilterValue(int value)
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                this.Device.WriteLine("IFILTER " + value.ToString(CultureInfo.InvariantCulture));
                string response = this.Device.ReadLine();

                // consume the prompt (">")
                this.Device.ReadTo(UserPrompt);

                // e.g. "I = 20"
                string[] result = response.Split(new char[] { ' ' }, 3);
                if (result.Length != 3 || result[0] != "I" || result[1] != "=")
                {
                    throw new SensorException("Unexpected response to IFILTER command");
                }

                var filterValue = int.Parse(result[2]);
                this.iirFilterValue = filterValue;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Expects a reply like "TC = K". A count of 3 leaves result[2] as everything after the
        /// second space, and Trim strips surrounding whitespace, so "TC = K " caches "K". The value
        /// read is not checked against ValidTCTypes, so whatever the device reports is cached.
        /// </summary>
        private string ReadTCType()
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                this.Device.WriteLine("TCTYPE");
                string response = this.Device.ReadLine();

                // consume the prompt (">")
                this.Device.ReadTo(UserPrompt);

                // e.g. "TC = K"
                string[] result = response.Split(new char[] { ' ' }, 3);
                if (result.Length != 3 || result[0] != "TC" || result[1] != "=")
                {
                    throw new SensorException("Unexpected response to TCTYPE query");
                }

                var tctype = result[2].Trim();
                this.tcType = tctype;

                return tctype;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        private void WriteTCType(string value)
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            // Validation happens before any I/O, so a rejected value leaves both the device and
            // the cache untouched.
            if (!validTCTypes.Contains(value))
            {
                throw new ArgumentException("value is not a supported thermocouple type", "value");
            }

            try
            {
                // Sends e.g. "TCTYPE J". The cache is then set from the device's "TC = x" echo,
                // not from value.
                this.Device.WriteLine("TCTYPE " + value.ToString(CultureInfo.InvariantCulture));
                string response = this.Device.ReadLine();

                // consume the prompt (">")
                this.Device.ReadTo(UserPrompt);

                // e.g. "TC = K"
                string[] result = response.Split(new char[] { ' ' }, 3);
                if (result.Length != 3 || result[0] != "TC" || result[1] != "=")
                {
                    throw new SensorException("Unexpected response to TCTYPE command");
                }

                var tctype = result[2].Trim();
                this.tcType = tctype;
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }
    }
}
