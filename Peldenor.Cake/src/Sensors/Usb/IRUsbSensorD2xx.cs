/*
 * Drives an infrared temperature sensor over an FTDI D2XX serial link with a text command
 * protocol. Each exchange writes one command line, reads the response lines, then reads up to the
 * ">" prompt so the next exchange starts at a clean point. Initialize wakes the device, drains
 * pending input, then fills nullable caches with the firmware identity, the two filter settings
 * and the emissivity. Getters answer from those caches and query the device only while a cache is
 * empty. Setters send the new value and cache whatever value the device echoes back. Every query
 * and command method checks IsInitialized first and wraps FtdiException in SensorException.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors.Usb;
using Peldenor.IO.D2xx;

namespace Peldenor.Cake.Sensors.Usb
{
    /// <summary>
    /// Detection compares each FTDI device's description string with this value and builds this
    /// class for devices reporting "IR-USB".
    /// </summary>
    [UsbDescription("IR-USB")]
    public class IRUsbSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription
    {
        /// <summary>
        /// The device ends every response with this prompt, and each exchange reads up to it.
        /// </summary>
        private const string UserPrompt = ">";
        private const string IdPrefix = "IR-USB";
        private string firmwareName = null;
        private string firmwareVersion = null;
        /// <summary>
        /// For these caches, null means the value has not been read yet. Initialize or the first
        /// getter call fills them, and each successful write replaces them.
        /// </summary>
        private int? movingAverageFilterValue = null;
        private int? iirFilterValue = null;
        private double? emissivity = null;

        public IRUsbSensorD2xx(FtdiDeviceInfo deviceInfo)
            : base(deviceInfo)
        {
            IdentifierPrefix = IdPrefix;
        }

        public string FirmwareName
        {
            get
            {
                // An empty string also triggers a query. ReadEnq fills name and version together,
                // so reading either property refreshes both.
                if (string.IsNullOrEmpty(firmwareName))
                    ReadEnq();

                return firmwareName;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                if (string.IsNullOrEmpty(firmwareVersion))
                    ReadEnq();

                return firmwareVersion;
            }
        }

        public string SerialNumber
        {
            // Comes from the base class's USB data and needs neither a device exchange nor
            // initialization.
            get { return UsbSerialNumber; }
        }

        public int MovingAverageFilterValue
        {
            get
            {
                if (!movingAverageFilterValue.HasValue)
                    ReadMovingAverageFilterValue();

                // Value is set once ReadMovingAverageFilterValue returns; if the read throws, the
                // exception propagates and the cache stays empty.
                return movingAverageFilterValue.Value;
            }
            set
            {
                // The cache takes the value the device reports back, not the assigned one, so a
                // later get returns the device's answer.
                WriteMovingAverageFilterValue(value);
            }
        }

        public int IirFilterValue
        {
            get
            {
                if (!iirFilterValue.HasValue)
                    ReadIirFilterValue();

                return iirFilterValue.Value;
            }

            set
            {
                WriteIirFilterValue(value);
            }
        }

        public double Emissivity
        {
            get
            {
                if (!emissivity.HasValue)
                    ReadEmissivity();

                return emissivity.Value;
            }

            set
            {
                WriteEmissivity(value);
            }
        }

        public Measurement GetTemperatureInCelsius()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                // The device answers with one numeric line, for example "23.5", which parses to
                // 23.5 degrees Celsius.
                Device.WriteLine("C");
                var response = Device.ReadLine();
                // Consuming the trailing prompt keeps it from being read as the response to the
                // next command.
                Device.ReadTo(UserPrompt);

                double tempC;
                try
                {
                    // Invariant culture makes "23.5" parse the same way on machines whose culture
                    // uses a decimal comma.
                    tempC = double.Parse(response, CultureInfo.InvariantCulture);
                }
                catch (FormatException fex)
                {
                    // This SensorException is thrown inside the outer try, but the outer catch
                    // handles only FtdiException, so it reaches the caller unchanged.
                    throw new SensorException("Unexpected response from C query", fex);
                }

                return new Measurement(tempC, EngineeringUnit.DegreeCelsius);
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }

        public Measurement GetTemperatureInFahrenheit()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                Device.WriteLine("F");
                var response = Device.ReadLine();
                Device.ReadTo(UserPrompt);

                double tempF;
                try
                {
                    tempF = double.Parse(response, CultureInfo.InvariantCulture);
                }
                catch (FormatException fex)
                {
                    throw new SensorException("Unexpected response from F query", fex);
                }

                return new Measurement(tempF, EngineeringUnit.DegreeFahrenheit);
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }

        /// <summary>
        /// The generic measurement for this sensor is the Fahrenheit reading.
        /// </summary>
        public override Measurement GetMeasurement()
        {
            Stopwatch sw = null;
            // A Stopwatch is created only when the timing switch is enabled, so an untimed call
            // does no timing work.
            if (SensorDiagnostics.GetMeasurementTiming.Enabled)
            {
                sw = new Stopwatch();
                sw.Start();
            }

            var measurement = GetTemperatureInFahrenheit();

            if (sw != null && sw.IsRunning)
            {
                // Elapsed time is read before stopping the watch and covers the full command and
                // response exchange.
                var elapsed = sw.ElapsedMilliseconds;
                sw.Stop();
                // The method name is taken by reflection, so the trace reads GetMeasurement.
                SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0, "({0}) {1}.{2} took {3} ms", this.UsbSerialNumber, this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, elapsed);
            }

            return measurement;
        }

        public override void Initialize()
        {
            base.Initialize();
            // A blank line makes the device print its prompt. Waiting for it and then discarding
            // leftover input keeps stale output from being parsed as the ENQ reply.
            Device.WriteLine(" ");
            Device.ReadTo(UserPrompt);
            Device.ReadExisting();

            // ReadEnq and the reads below check IsInitialized, so they succeed only if
            // base.Initialize leaves the sensor marked as initialized.
            ReadEnq();

            // setup the filter values
            ReadIirFilterValue();
            // With every cache filled here, later getters answer without talking to the device.
            ReadMovingAverageFilterValue();
            ReadEmissivity();
        }

        protected override void SetupDevice()
        {
            // Sets the link to 9600 baud, 8 data bits, no parity, one stop bit, no handshake,
            // ASCII text and a read and write timeout of 1000.
            Device.BaudRate = 9600;
            Device.DataBits = 8;
            Device.Parity = Parity.None;
            Device.StopBits = StopBits.One;
            Device.Handshake = Handshake.None;
            // CR LF is the delimiter for the line-based writes and reads used by every exchange.
            Device.NewLine = "\r\n";
            Device.Encoding = Encoding.ASCII;
            Device.ReadTimeout = 1000;
            Device.WriteTimeout = 1000;
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write "throw
        /// MustBeInitializedException()" and the compiler still sees each path end.
        /// </summary>
        private static InvalidOperationException MustBeInitializedException()
        {
            return new InvalidOperationException("Sensor must be initialized");
        }

        private void ReadEnq()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                // ENQ is answered by two lines, the firmware name and then the version, before the
                // prompt.
                Device.WriteLine("ENQ");
                firmwareName = Device.ReadLine();
                firmwareVersion = Device.ReadLine();
                Device.ReadTo(UserPrompt);
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }

        private int ReadMovingAverageFilterValue()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                Device.WriteLine("MFILTER");
                var response = Device.ReadLine();
                Device.ReadTo(UserPrompt);

                // Splitting into at most three parts turns "M = 8" into "M", "=" and "8", and any
                // further spaces stay in the third part.
                var split = response.Split(new[] { ' ' }, 3);
                if (split.Length != 3 || split[0] != "M" || split[1] != "=")
                    throw new SensorException("Unexpected response to MFILTER query");

                // A non-numeric third part makes int.Parse throw FormatException, which passes out
                // unwrapped because only FtdiException is caught.
                var value = int.Parse(split[2]);
                // The cache is updated only after the reply has been validated and parsed.
                movingAverageFilterValue = value;
                return value;
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }

        private void WriteMovingAverageFilterValue(int value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                // Sends a command such as "MFILTER 8" and expects an echo like "M = 8", which
                // becomes the new cached value.
                Device.WriteLine("MFILTER " + value.ToString(CultureInfo.InvariantCulture));
                var response = Device.ReadLine();
                Device.ReadTo(UserPrompt);

                var split = response.Split(new[] { ' ' }, 3);
                if (split.Length != 3 || split[0] != "M" || split[1] != "=")
                    throw new SensorException("Unexpected response to MFILTER command");

                var newValue = int.Parse(split[2]);
                movingAverageFilterValue = newValue;
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }

        private int ReadIirFilterValue()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                // The reply has the form "I = n", checked in the same way as the MFILTER reply.
                Device.WriteLine("IFILTER");
                var response = Device.ReadLine();
                Device.ReadTo(UserPrompt);

                var split = response.Split(new[] { ' ' }, 3);
                if (split.Length != 3 || split[0] != "I" || split[1] != "=")
                    throw new SensorException("Unexpected response to IFILTER query");

                var value = int.Parse(split[2]);
                iirFilterValue = value;
                return value;
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }

        private void WriteIirFilterValue(int value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                // Sends a command such as "IFILTER 4", and the "I = 4" echo becomes the cached
                // value.
                Device.WriteLine("IFILTER " + value.ToString(CultureInfo.InvariantCulture));
                var response = Device.ReadLine();
                Device.ReadTo(UserPrompt);

                var split = response.Split(new[] { ' ' }, 3);
                if (split.Length != 3 || split[0] != "I" || split[1] != "=")
                    throw new SensorException("Unexpected response to IFILTER command");

                var newValue = int.Parse(split[2]);
                iirFilterValue = newValue;
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }

        private double ReadEmissivity()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                // The reply has the form "E = 0.95", which parses with invariant culture to 0.95.
                Device.WriteLine("E");
                var response = Device.ReadLine();
                Device.ReadTo(UserPrompt);

                var split = response.Split(new[] { ' ' }, 3);
                if (split.Length != 3 || split[0] != "E" || split[1] != "=")
                    throw new SensorException("Unexpected response to E query");

                var value = double.Parse(split[2], CultureInfo.InvariantCulture);
                emissivity = value;
                return value;
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }

        private void WriteEmissivity(double value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            try
            {
                // Invariant formatting sends 0.95 as "E 0.95" regardless of the machine's culture.
                Device.WriteLine("E " + value.ToString(CultureInfo.InvariantCulture));
                var response = Device.ReadLine();
                Device.ReadTo(UserPrompt);

                var split = response.Split(new[] { ' ' }, 3);
                if (split.Length != 3 || split[0] != "E" || split[1] != "=")
                    throw new SensorException("Unexpected response to E command");

                var newValue = double.Parse(split[2], CultureInfo.InvariantCulture);
                emissivity = newValue;
            }
            catch (FtdiException fex)
            {
                throw new SensorException("Error communicating with device", fex);
            }
        }
    }
}
