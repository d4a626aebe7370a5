/*
 * Talks to a device that answers temperature and humidity queries over a line-based text protocol.
 * Each query writes a one-word command, reads one reply line, then reads up to the ">" prompt so
 * the next exchange starts clean. SetupDevice supplies the link settings. Initialize waits for the
 * idle prompt and caches the firmware name and version through ReadEnq, and the three Get methods
 * parse the first space-separated token of a reply into a Measurement. Every device call first
 * checks IsInitialized and turns FtdiException into SensorException, and GetMeasurement reports
 * relative humidity, timing itself when diagnostics are on.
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

    [UsbDescription("RH-USB")]
    public class RHUsbSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription
    {
        private const string UserPrompt = ">";
        private const string IdPrefix = "RH-USB";

        /// <summary>
        /// Cached ENQ reply lines: null until ReadEnq runs, and both are overwritten together by
        /// each ReadEnq call.
        /// </summary>
        private string firmwareName;
        private string firmwareVersion;

        public RHUsbSensorD2xx(FtdiDeviceInfo deviceInfo)
            : base(deviceInfo)
        {
            this.IdentifierPrefix = IdPrefix;
        }

        #region IFirmwareDescription members

        /// <summary>
        /// Filled lazily: a null or empty cached name triggers ReadEnq, which throws
        /// InvalidOperationException before IsInitialized is true. If the device sends an empty
        /// line, the field stays empty and every later access queries the device again.
        /// </summary>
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

        /// <summary>
        /// Shares ReadEnq with FirmwareName, so reading either property refreshes both fields.
        /// </summary>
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

        #endregion

        /// <summary>
        /// Sends C and reads one reply line, parsing only the text before the first space with
        /// invariant culture. A line such as "23.5 C" gives 23.5, while an empty line or a
        /// non-number raises SensorException with the FormatException inside.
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
                string result = this.Device.ReadLine();
                // Reading through the ">" prompt keeps it out of the buffer; otherwise it could
                // end up at the start of the next command's ReadLine result and break that parse.
                this.Device.ReadTo(UserPrompt);

                // A count of 2 splits at the first space only, so substrings[0] always exists,
                // even for an empty reply.
                var substrings = result.Split(new char[] { ' ' }, 2);

                double temp;

                try
                {
                    temp = double.Parse(substrings[0], CultureInfo.InvariantCulture);
                }
                catch (FormatException e)
                {
                    throw new SensorException("Unexpected response from C query", e);
                }

                return new Measurement(temp, EngineeringUnit.DegreeCelsius);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Same exchange as the Celsius query but with the F command; the parsed number is only
        /// tagged with the Fahrenheit unit, not converted.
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
                string result = this.Device.ReadLine();
                this.Device.ReadTo(UserPrompt);

                var substrings = result.Split(new char[] { ' ' }, 2);

                double temp;

                try
                {
                    temp = double.Parse(substrings[0], CultureInfo.InvariantCulture);
                }
                catch (FormatException e)
                {
                    throw new SensorException("Unexpected response from F query", e);
                }
                
                return new Measurement(temp, EngineeringUnit.DegreeFahrenheit);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        /// <summary>
        /// Uses H with the same first-token parsing, and the number is returned as-is with the
        /// RelativeHumidity unit.
        /// </summary>
        public Measurement GetRelativeHumidity()
        {
            if (!this.IsInitialized)
            {
                throw MustBeInitializedException();
            }

            try
            {
                this.Device.WriteLine("H");
                string result = this.Device.ReadLine();
                this.Device.ReadTo(UserPrompt);

                var substrings = result.Split(new char[] { ' ' }, 2);

                double rh;

                try
                {
                    rh = double.Parse(substrings[0], CultureInfo.InvariantCulture);
                }
                catch (FormatException e)
                {
                    throw new SensorException("Unexpected response from H query", e);
                }
                
                return new Measurement(rh, EngineeringUnit.RelativeHumidity);
            }
            catch (FtdiException ex)
            {
                throw new SensorException("Error communicating with device", ex);
            }
        }

        #region UsbSensorD2xx members

        /// <summary>
        /// Relative humidity is the measurement this sensor type reports. When diagnostics timing
        /// is enabled, elapsed time is read before the stopwatch stops and traced at Verbose with
        /// the USB serial number, type name and method name. If GetRelativeHumidity throws, nothing
        /// is traced.
        /// </summary>
        public override Measurement GetMeasurement()
        {
            Stopwatch timer = null;
            if (SensorDiagnostics.GetMeasurementTiming.Enabled)
            {
                timer = new Stopwatch();
                timer.Start();
            }

            Measurement result = GetRelativeHumidity();

            // IsRunning is true whenever timer was created, so this test amounts to the
            // diagnostics switch having been on at the start.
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
        /// base.Initialize must run first, because ReadEnq throws unless IsInitialized is already
        /// true once it returns.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // The device returns ">" to an empty command when idle
            Device.WriteLine(" ");
            // Waits until the idle prompt arrives or the read timeout set in SetupDevice runs out.
            Device.ReadTo(UserPrompt);
            // Any bytes still buffered after the idle prompt are discarded, so the ENQ reply is
            // read cleanly.
            Device.ReadExisting();
            // Caches firmware name and version now, so the IFirmwareDescription getters normally
            // return without device traffic.
            this.ReadEnq();
        }

        /// <summary>
        /// Link settings for this device: 9600 baud, 8 data bits, no parity, one stop bit, no
        /// handshake, a CR LF line ending, ASCII text, and read and write timeouts of 1000.
        /// </summary>
        protected override void SetupDevice()
        {
            this.Device.BaudRate = 9600;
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
        /// Returns the exception rather than throwing it, so each caller writes throw
        /// MustBeInitializedException() and the compiler sees that branch end.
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
                // The reply is two lines in fixed order, name then version, followed by the
                // prompt; reading them in another order would swap the two fields.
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
    }
}
