/*
 * Drives a TJ-USB temperature device through command and reply exchanges. Each command line gets a
 * reply line and then a ">" prompt, which is read off before returning. Initialize waits for the
 * idle prompt and caches the IIR and moving-average filter settings; firmware name, serial number
 * and version are fetched lazily by the first getter that finds its field empty. Filter setters
 * send the new value and cache what the device echoes back, so the cached values follow the
 * device's answers. Temperatures are parsed from the whole reply line, every device call requires
 * IsInitialized, and FtdiException becomes SensorException.
 */
namespace Peldenor.Cake.Sensors.Usb
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO.Ports;
    using System.Reflection;
    using System.Text;
    using Peldenor.Cake.Measures;
    using Peldenor.IO.D2xx;

    [UsbDescription("Peldenor Eng TJ-USB")]
    public class TJUsbSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription
    {
        private const string UserPrompt = ">";
        private const string IdPrefix = "TJ-USB";

        /// <summary>
        /// ENQ reply lines: null until ReadEnq runs, and all three are replaced by each ReadEnq
        /// call.
        /// </summary>
        private string firmwareName;
        private string firmwareVersion;
        private string serialNumber;

        /// <summary>
        /// Null means not yet read. These are set only from a device reply by the read and write
        /// helpers, never from the value passed to a setter.
        /// </summary>
        private int? movingAverageFilterValue;
        private int? iirFilterValue;

        public TJUsbSensorD2xx(FtdiDeviceInfo deviceInfo)
            : base(deviceInfo)
        {
            this.IdentifierPrefix = IdPrefix;
        }

        public string FirmwareName
        {
            get
            {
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
        /// Comes from the device's ENQ reply, not from UsbSerialNumber, which GetMeasurement uses
        /// for tracing.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (string.IsNullOrEmpty(this.serialNumber))
                {
                    this.ReadEnq();
                }

                return this.serialNumber;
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
                // HasValue is used rather than a sentinel, so a cached 0 is kept; after a
                // successful Initialize both filter values are already cached.
                if (!this.movingAverageFilterValue.HasValue)
                {
                    this.ReadMovingAverageFilterValue();
                }

                return this.movingAverageFilterValue.Value;
            }

            // Sends MFILTER with the value, and the getter then returns whatever the device
            // echoed. For example, setting 5 and getting the reply "M = 4" caches 4.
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

            // Same echo-based caching as MovingAverageFilterValue, through the IFILTER command.
            set
            {
                this.WriteIirFilterValue(value);
            }
        }

        /// <summary>
        /// The whole reply line is handed to double.Parse with invariant culture. "21.5" gives
        /// 21.5, but a line with trailing text such as "21.5 C" fails and becomes SensorException.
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
                // Consuming the prompt here keeps it from landing in the reply of the next
                // command.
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
        /// Fahrenheit twin of the Celsius query; the number is only tagged DegreeFahrenheit, with
        /// no conversion here.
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
        /// This type reports Fahrenheit temperature as its measurement. Timing is traced only when
        /// the diagnostics switch is enabled and only after a successful read.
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
        /// base.Initialize runs first, since each helper called after it throws unless
        /// IsInitialized is true. ENQ is not read here, so the firmware and serial getters query
        /// the device on first use.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // The device returns ">" to an empty command when idle
            Device.WriteLine(" ");
            Device.ReadTo(UserPrompt);
            // Drops bytes left after the prompt, so the IFILTER reply is the next line read.
            Device.ReadExisting();

            // Each read consumes its own reply and prompt before the next command is sent, which
            // keeps the two exchanges from mixing.
            this.ReadIirFilterValue();
            this.ReadMovingAverageFilterValue();
        }

        protected override void SetupDevice()
        {
            // 38400 baud, 8 data bits, no parity, one stop bit, no handshake, CR LF lines, ASCII
            // text, and read and write timeouts of 1000.
            this.Device.BaudRate = 38400;
            this.Device.DataBits = 8;
            this.Device.Parity = Parity.None;
            this.Device.StopBits = StopBits.One;
            this.Device.Handshake = Handshake.None;
            this.Device.NewLine = "\r\n";
            this.Device.Encoding = Encoding.ASCII;
            this.Device.ReadTimeout = 1000;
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
        /// Read the ENQ (firmware name, serial number and firmware version).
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
                // Three reply lines arrive in the order name, serial number, version, and the
                // assignments must keep that order.
                this.Device.WriteLine("ENQ");
                this.firmwareName = this.Device.ReadLine();
                this.serialNumber = this.Device.ReadLine();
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
        /// Splits the MFILTER reply with a count of 3, so everything after the second space lands
        /// in result[2]. "M = 0" yields 0, "M=0" gives one part and a SensorException, and "M = 1
        /// 2" makes int.Parse throw a FormatException that is not converted. The value is cached
        /// and also returned.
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
        /// Sends "MFILTER " plus the value in invariant digits, e.g. "MFILTER 8", and expects the
        /// same "M = n" reply as the query. The cache takes n from the reply; nothing is cached if
        /// the reply is malformed.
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
        /// Sends e.g. "IFILTER 20" and caches the number from the device's "I = n" echo, not the
        /// argument. No range check happens here, so a negative argument goes out as written, such
        /// as "IFILTER -1".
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
    }
}
