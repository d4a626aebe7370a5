/*
 * Finds and talks to sensors reached through FTDI USB-serial devices: it walks the driver's device
 * list, turns each free device into a COM port name, and keeps it only if a full configuration
 * read over that port succeeds. Every public operation builds its own SerialPort through
 * ConnectToSensor, sends short ASCII commands with WriteLine, parses the reply line by splitting
 * on spaces, and disposes the port. Reads and writes of one configuration run in sequence on the
 * same open port, because each helper consumes the reply to its own command before the next
 * command is sent. Static state is built once and shared by all instances: the invariant culture
 * for number text, a case-insensitive table from unit name to unit code taken from UsbhUnit, and
 * the path of the change log that writes append to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Peldenor.UsbhInlineCalibrationWizard.Services
{
    /// <summary>
    /// Holds no per-instance state; every field is static, so all instances share one unit table
    /// and one log path.
    /// </summary>
    public class UsbhInlineService : IUsbhInlineService
    {

        /// <summary>
        /// Copied unchanged into every configuration read; this value is never read from the
        /// sensor.
        /// </summary>
        private const double FactoryMillivoltValue = 12.8;
        /// <summary>
        /// Like the value above, this is placed in each configuration as a constant, not queried
        /// from the device.
        /// </summary>
        private const double AppliedSensorExcitation = 4.096;
        /// <summary>
        /// Used for numbers parsed from or formatted for the sensor, so the decimal separator is
        /// '.' whatever the PC's regional settings are.
        /// </summary>
        private static System.Globalization.CultureInfo sensorCulture;
        /// <summary>
        /// Unit name to unit code, filled once in the static constructor and used when the unit of
        /// measure is written.
        /// </summary>
        private static Dictionary<string, int> unitToCodeMapping;
        /// <summary>
        /// Points into the user's local application data folder; set once and exposed through
        /// LogFilePath.
        /// </summary>
        private static string logFilePath;

        static UsbhInlineService()
        {
            sensorCulture = System.Globalization.CultureInfo.InvariantCulture;
            // The case-insensitive comparer lets "psi g" find the code for "PSI G". Add throws if
            // two supported units share a name ignoring case, and that would fail the
            // initialization of the whole type.
            unitToCodeMapping = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            UsbhUnit.SupportedUnits.ToList().ForEach(u => unitToCodeMapping.Add(u.Name, u.Code));
            logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Peldenor\USBH Application\usbh_inline_wizard.log");
            // Check that the directory exists
            if (!Directory.Exists(Path.GetDirectoryName(logFilePath)))
            {
                // A failure to create the folder is swallowed here. A later log write then throws
                // from StreamWriter inside the write task instead.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                }
                catch (Exception)
                {
                    // Ignore failure to create the log directory.
                }
            }
        }

        public string LogFilePath
        {
            get { return logFilePath; }
        }

        public IEnumerable<string> ValidUnits
        {
            get
            {
                // Returns the dictionary's live key collection: the unit names exactly as UsbhUnit
                // spells them, in an order the dictionary does not guarantee.
                return unitToCodeMapping.Keys;
            }
        }

        /// <summary>
        /// This is an iterator, so nothing is scanned until the result is enumerated, and each new
        /// enumeration rescans and re-probes every device. A probe of a device that does not answer
        /// can wait up to the 4 s read timeout before it is dropped.
        /// </summary>
        public IEnumerable<DetectedSensorInfo> DetectSensors()
        {
            // Scan the device list for sensors that are not in use and answer a configuration read
            FTStatus status = NativeMethods.FT_CreateDeviceInfoList(out uint deviceCount);
            for (uint i = 0; i < deviceCount; i++)
            {
                StringBuilder description = new StringBuilder(64);
                StringBuilder serialNumber = new StringBuilder(64);
                // Queries details by index. The handle output is discarded because the device is
                // opened separately below, by its location.
                status = NativeMethods.FT_GetDeviceInfoDetail(
                                        i,
                                        out NativeMethods.DeviceInfoFlags flags,
                                        out NativeMethods.FTDeviceType deviceType,
                                        out uint deviceId,
                                        out uint locationId,
                                        serialNumber,
                                        description,
                                        out SafeFtdiHandle _);

                // Exclude if the device is already open
                if (status != FTStatus.Ok || (flags & NativeMethods.DeviceInfoFlags.FT_FLAGS_OPENED) > 0)
                {
                    continue;
                }
                // Open sensor at LocID
                status = NativeMethods.FT_OpenEx(locationId, NativeMethods.FtdiOpenExFlags.FT_OPEN_BY_LOCATION, out SafeFtdiHandle ftHandle);
                if (status != FTStatus.Ok)
                {
                    continue;
                }
                uint comPort;
                // The driver handle is released here, before the probe opens the COM port, so only
                // the port number is kept.
                using (ftHandle)
                {
                    status = NativeMethods.FT_GetComPortNumber(ftHandle, out comPort);
                }
                if (status != FTStatus.Ok)
                {
                    continue;
                }
                // A COM number of 3 gives the PortName "COM3", which ConnectToSensor later opens.
                var info = new DetectedSensorInfo 
                {
                    SerialNumber = serialNumber.ToString(),
                    Description = description.ToString(),
                    PortName = String.Format("COM{0}", comPort),
                };
                bool confirmSensor = false;
                // The probe is a full configuration read whose result is thrown away. Any
                // exception, such as a timeout or a reply that cannot be parsed, silently excludes
                // the device.
                try
                {
                    ReadInlineSensorConfiguration(info);
                    confirmSensor = true;
                }
                catch (Exception)
                {
                }
                if (!confirmSensor)
                {
                    continue;
                }
                yield return info;
            }
        }

        /// <summary>
        /// Opens the port, sends the reads in a fixed order, and closes the port on return or on
        /// any exception. ENQ must go first because its reply supplies the firmware version tested
        /// below and the unit of measure stored in the result.
        /// </summary>
        public InlineSensorConfiguration ReadInlineSensorConfiguration(DetectedSensorInfo sensorInfo)
        {
            using (var serial = ConnectToSensor(sensorInfo))
            {
                serial.Open();
                var config = new InlineSensorConfiguration();
                string unitOfMeasure;
                config.FirmwareDescription = ReadSensorFirmware(serial, out unitOfMeasure);
                // These two fields come from the class constants, not from the sensor.
                config.FactoryMillivolts = FactoryMillivoltValue;
                config.GainApplied = ReadGainValue(serial);
                config.SensorAppliedVolts = AppliedSensorExcitation;
                config.FactoryZeroCounts = ReadFactoryZeroCounts(serial);
                config.FactoryHighCounts = ReadFactoryFullCounts(serial);
                config.UserSensorLowScale = ReadUserSensorZeroScale(serial);
                config.UserSensorHighScale = ReadUserSensorFullScale(serial);
                config.UserSensorScaleUnitOfMeasure = unitOfMeasure;
                config.UserSensorLowOutputCounts = ReadUserSensorZeroOutputCounts(serial);
                config.UserSensorHighOutputCounts = ReadUserSensorFullOutputCounts(serial);
                config.UserSensorLowOutputScaleValue = ReadUserSensorZeroOutputScaleValue(serial);
                config.UserSensorHighOutputScaleValue = ReadUserSensorFullOutputScaleValue(serial);
                // The overload alarm is read only when the firmware version is newer than
                // 1.1.14.1010, compared as a version number.
                if (new Version(config.FirmwareDescription.Version).CompareTo(new Version("1.1.14.1010")) > 0)
                {
                    // Otherwise the alarm field is left unset, so a configuration from older
                    // firmware carries no alarm value.
                    config.SensorOverloadAlarmValue = ReadSensorAlarmValue(serial);
                }
                return config;
            }
        }

        /// <summary>
        /// Takes five UATOD readings and returns their mean as a running average: after reading i,
        /// the average moves by (reading - average) / i. For the readings 100, 104, 102, 101 and
        /// 103 the average goes 100, 102, 102, 101.75, 102, and 102 is returned.
        /// </summary>
        public int ReadCounts(DetectedSensorInfo sensorInfo)
        {
            double result = 0.0;
            using (var serial = ConnectToSensor(sensorInfo))
            {
                serial.Open();
                for (int i = 1; i <= 5; i++)
                {
                    serial.WriteLine("UATOD");
                    // The line returned here is overwritten; only the second CR-terminated line is
                    // parsed.
                    string response = serial.ReadTo("\r");
                    // Sometimes we need to do twice to get the right response
                    response = serial.ReadTo("\r").Trim();
                    // Consumes everything up to the '>' prompt so that the next UATOD reply starts
                    // clean.
                    serial.ReadTo(">");
                    // A leading '@' is stripped, so "@1234" parses as 1234. Any other non-numeric
                    // reply makes int.Parse throw and aborts the whole reading.
                    if (response.StartsWith("@"))
                    {
                        response = response.Substring(1);
                    }
                    int reading = int.Parse(response, sensorCulture);
                    result += (reading - result) / i;
                }
            }
            // Math.Round uses banker's rounding here, so an average of 102.5 becomes 102 and 103.5
            // becomes 104.
            return System.Convert.ToInt32(Math.Round(result));
        }

        /// <summary>
        /// Opens a port only for the UGAIN query; the result is the gain rebuilt from the sensor's
        /// power-of-two exponent.
        /// </summary>
        public int ReadGainApplied(DetectedSensorInfo sensorInfo)
        {
            using (var serial = ConnectToSensor(sensorInfo))
            {
                serial.Open();
                return ReadGainValue(serial);
            }
        }

        /// <summary>
        /// The value is reduced to the nearest power-of-two exponent before it is sent; see
        /// WriteGainValue.
        /// </summary>
        public void WriteGainApplied(DetectedSensorInfo sensorInfo, int value)
        {
            using (var serial = ConnectToSensor(sensorInfo))
            {
                serial.Open();
                WriteGainValue(serial, value);
            }
        }

        /// <summary>
        /// Runs the write sequence on a Task that is started before it is returned. Exceptions from
        /// the port, from parsing or from an unknown unit surface when the task is awaited, not
        /// from this call. The passed config is changed: its overload alarm is replaced by the
        /// sensor's echo.
        /// </summary>
        public Task WriteInlineSensorConfiguration(DetectedSensorInfo sensorInfo, InlineSensorConfiguration config, Action<int, string> progressAction, bool writeToLog)
        {
            Task task = new Task(() =>
            {
                InlineSensorConfiguration originalConfig = null;
                // The original configuration is read and logged on its own connection, which is
                // closed before the write connection below opens the same port.
                if (writeToLog)
                {
                    originalConfig = this.ReadInlineSensorConfiguration(sensorInfo);
                    WriteConfigurationToLog(logFilePath, originalConfig, "Original Configuration for " + sensorInfo.Description + " - " + sensorInfo.SerialNumber);
                }
                // Progress is reported only at 0, 25 and 75, and from inside the task rather than
                // from the caller.
                if (progressAction != null)
                {
                    progressAction(0, Resources.Strings.ConnectingToSensorMessage);
                }
                using (var serial = ConnectToSensor(sensorInfo))
                {
                    serial.Open();
                    if (progressAction != null)
                    {
                        progressAction(25, Resources.Strings.WritingScaleMessage);
                    }
                    // Each command waits for its echo before the next one is sent. If one throws,
                    // the commands already sent stay applied on the sensor and the rest are
                    // skipped. The unit is written after both ends of the scale, so an unknown
                    // unit name fails after the scales have already changed.
                    WriteUserSensorZeroScale(serial, config.UserSensorLowScale);
                    WriteUserSensorFullScale(serial, config.UserSensorHighScale);
                    WriteUserSensorScaleUom(serial, config.UserSensorScaleUnitOfMeasure);
                    if (progressAction != null)
                    {
                        progressAction(75, Resources.Strings.WritingOutputMessage);
                    }
                    // The output counts sent are Uzraw and Ufsraw, the same fields that the log
                    // prints as UZSRAW and UFSRAW.
                    WriteGainValue(serial, config.GainApplied);
                    WriteUserSensorZeroOutputCounts(serial, config.Uzraw);
                    WriteUserSensorFullOutputCounts(serial, config.Ufsraw);
                    WriteUserSensorZeroOutputScaleValue(serial, config.UserSensorLowOutputScaleValue);
                    WriteUserSensorFullOutputScaleValue(serial, config.UserSensorHighOutputScaleValue);
                    // Uses the same version gate as the read. The value sent is
                    // SaturationAlarmValue, and the value the sensor echoes is stored back into
                    // the config.
                    if (new Version(config.FirmwareDescription.Version).CompareTo(new Version("1.1.14.1010")) > 0)
                    {
                        config.SensorOverloadAlarmValue = WriteSensorAlarmValue(serial, config.SaturationAlarmValue);
                    }
                    if (writeToLog)
                    {
                        // The new configuration is logged only after every write returned an echo;
                        // if a write failed, the log holds just the original entry.
                        WriteConfigurationToLog(logFilePath, config, "New Configuration for " + sensorInfo.Description + " - " + sensorInfo.SerialNumber + Environment.NewLine + "    Written on " + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"));
                    }
                }
            });
            task.Start();
            return task;
        }

        /// <summary>
        /// Appends one block per call: the message line, fifteen labelled fields indented four
        /// spaces, then a blank line. StreamWriter creates the file if it is missing.
        /// </summary>
        private static void WriteConfigurationToLog(string logFile, InlineSensorConfiguration config, string message)
        {
            using (var w = new StreamWriter(logFile, true))
            {
                w.WriteLine(message);
                w.WriteLine("    {0}:{1}", "Firmware    ", config.FirmwareDescription.Name);
                w.WriteLine("    {0}:{1}", "Version     ", config.FirmwareDescription.Version);
                w.WriteLine("    {0}:{1}", "Low A2D Cal ", config.FactoryZeroCounts);
                w.WriteLine("    {0}:{1}", "High A2D Cal", config.FactoryHighCounts);
                w.WriteLine("    {0}:{1}", "Low Scale   ", config.UserSensorLowScale);
                w.WriteLine("    {0}:{1}", "High Scale  ", config.UserSensorHighScale);
                w.WriteLine("    {0}:{1}", "Units       ", config.UserSensorScaleUnitOfMeasure);
                w.WriteLine("    {0}:{1}", "Gain        ", config.GainApplied);
                w.WriteLine("    {0}:{1}", "Low Ratio   ", config.UserSensorLowOutputRatiometric);
                w.WriteLine("    {0}:{1}", "High Ratio  ", config.UserSensorHighOutputRatiometric);
                w.WriteLine("    {0}:{1}", "UZSRAW      ", config.Uzraw);
                w.WriteLine("    {0}:{1}", "UFSRAW      ", config.Ufsraw);
                w.WriteLine("    {0}:{1}", "UZCAL       ", config.UserSensorLowOutputScaleValue);
                w.WriteLine("    {0}:{1}", "UFSCAL      ", config.UserSensorHighOutputScaleValue);
                w.WriteLine("    {0}:{1}", "OVRALRM     ", config.SensorOverloadAlarmValue);
                w.WriteLine();
            }
        }

        /// <summary>
        /// Returns an unopened port; every caller opens it and disposes it with using. NewLine
        /// "\r\n" is both what WriteLine appends to each command and what ReadLine waits for, and
        /// ReadLine throws TimeoutException after 4 s without it.
        /// </summary>
        private static SerialPort ConnectToSensor(DetectedSensorInfo info)
        {
            return new SerialPort
            {
                PortName = info.PortName,
                BaudRate = 115200,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                NewLine = "\r\n",
                ReadTimeout = 4000,
                WriteTimeout = 1000
            };
        }

        /// <summary>
        /// The code reads three reply lines: the name, the version, and a line whose fourth
        /// space-separated part onward is the unit. Splitting into at most four parts keeps a unit
        /// such as "PSI G" whole; with fewer than four parts the unit is empty. ReadExisting then
        /// drops anything else that is buffered, so the next reply is read cleanly.
        /// </summary>
        private static FirmwareDescription ReadSensorFirmware(SerialPort serial, out string unitOfMeasure)
        {
            serial.WriteLine("ENQ");            
            FirmwareDescription description = new FirmwareDescription();
            description.Name = serial.ReadLine().Trim();
            description.Version = serial.ReadLine().Trim();
            string response = serial.ReadLine();
            string[] responseParts = response.Split(new char[] { ' ' }, 4);
            unitOfMeasure = (responseParts.Length == 4) ? responseParts[3] : string.Empty;
            serial.ReadExisting();
            return description;
        }

        /// <summary>
        /// The reply must split into four space-separated parts. The value is the third part, and
        /// the fourth part absorbs the rest of the line. Text still buffered after the line is
        /// discarded.
        /// </summary>
        private static double ReadUserSensorZeroScale(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("URNGL");
            string response = serial.ReadLine();
            serial.ReadExisting();
            string[] responseParts = response.Split(delimiter, 4);
            if (responseParts.Length < 4)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2].Trim(), sensorCulture);
        }

        /// <summary>
        /// Sends the value with up to five decimals in invariant form, so 12.3456789 becomes "URNGL
        /// 12.34568" and 5.0 becomes "URNGL 5". Returns the value parsed from the echo, which the
        /// write task ignores.
        /// </summary>
        private static double WriteUserSensorZeroScale(SerialPort serial, double value)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine(String.Format(sensorCulture, "URNGL {0:0.#####}", value));
            string response = serial.ReadLine(); // URNGL echo
            serial.ReadExisting();
            string[] responseParts = response.Split(delimiter, 4);
            if (responseParts.Length < 4)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2].Trim(), sensorCulture);
        }

        /// <summary>
        /// Has the same reply layout as URNGL. The third part is parsed without Trim, and
        /// double.Parse still accepts surrounding spaces.
        /// </summary>
        private static double ReadUserSensorFullScale(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("URNGH");
            string response = serial.ReadLine();
            serial.ReadExisting();
            string[] responseParts = response.Split(delimiter, 4);
            if (responseParts.Length < 4)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2], sensorCulture);
        }

        private static double WriteUserSensorFullScale(SerialPort serial, double value)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine(String.Format(sensorCulture, "URNGH {0:0.#####}", value));
            string response = serial.ReadLine();
            serial.ReadExisting();
            string[] responseParts = response.Split(delimiter, 4);
            if (responseParts.Length < 4)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2].Trim(), sensorCulture);
        }

        /// <summary>
        /// Called only for firmware that passes the version gate; the reply has the same four-part
        /// layout.
        /// </summary>
        private static double ReadSensorAlarmValue(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("OVRALRM");
            string response = serial.ReadLine();
            serial.ReadExisting();
            string[] responseParts = response.Split(delimiter, 4);
            if (responseParts.Length < 4)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2], sensorCulture);
        }

        /// <summary>
        /// Unlike most of the writers, the echoed value is used: the write task stores it as the
        /// configuration's overload alarm.
        /// </summary>
        private static double WriteSensorAlarmValue(SerialPort serial, double value)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine(String.Format(sensorCulture, "OVRALRM {0:0.#####}", value));
            string response = serial.ReadLine();
            serial.ReadExisting();
            string[] responseParts = response.Split(delimiter, 4);
            if (responseParts.Length < 4)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2].Trim(), sensorCulture);
        }

        private static string ReadUserSensorScaleUom(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("UUNITS");
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return responseParts[2].Trim();
        }

        /// <summary>
        /// Turns the unit name into its numeric code through the case-insensitive table, so "kpa g"
        /// sends "UUNITS 33". An unknown name throws ArgumentException before anything is sent.
        /// Replies for this command and the ones below split into at most three parts and use the
        /// third.
        /// </summary>
        private static string WriteUserSensorScaleUom(SerialPort serial, string uom)
        {
            char[] delimiter = new char[] { ' ' };
            int code;
            if (!unitToCodeMapping.TryGetValue(uom, out code))
            {
                throw new ArgumentException("Unknown unit of measure, " + uom, nameof(uom));
            }
            serial.WriteLine(String.Format(sensorCulture, "UUNITS {0}", code));
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return responseParts[2].Trim();
        }

        /// <summary>
        /// Factory counts are only read; no command in this class writes SZSRAW or SFSRAW.
        /// </summary>
        private static int ReadFactoryZeroCounts(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("SZSRAW");
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return int.Parse(responseParts[2].Trim(), sensorCulture);
        }

        private static int ReadFactoryFullCounts(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("SFSRAW");
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return int.Parse(responseParts[2].Trim(), sensorCulture);
        }

        /// <summary>
        /// The sensor stores the gain as a power-of-two exponent, so a reply part of "3" comes back
        /// as a gain of 8.
        /// </summary>
        private static int ReadGainValue(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("UGAIN");
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            int intValue = int.Parse(responseParts[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            return (int)Math.Round(Math.Pow(2.0, intValue));
        }

        /// <summary>
        /// Converts the gain to the nearest exponent: 8 sends "UGAIN 3", and 6 rounds log2 6 ≈ 2.58
        /// up to 3, so it also sends 3. Only powers of two therefore survive a round trip. Returns
        /// the gain rebuilt from the echoed exponent.
        /// </summary>
        private static int WriteGainValue(SerialPort serial, int gainValue)
        {
            int intValue = (int)Math.Round(Math.Log(gainValue, 2.0));
            var delimiter = new char[] { ' ' };
            serial.WriteLine(String.Format(sensorCulture, "UGAIN {0}", intValue));
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            intValue = int.Parse(responseParts[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            return (int)Math.Round(Math.Pow(2.0, intValue));
        }

        /// <summary>
        /// Reads the user zero output counts; these are stored as UserSensorLowOutputCounts.
        /// </summary>
        private static int ReadUserSensorZeroOutputCounts(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("UZRAW");
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return int.Parse(responseParts[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sends the integer as it is and returns the echoed integer, which the write task ignores.
        /// </summary>
        private static int WriteUserSensorZeroOutputCounts(SerialPort serial, int value)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine(String.Format(sensorCulture, "UZRAW {0}", value));
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return int.Parse(responseParts[2].Trim(), sensorCulture);
        }

        /// <summary>
        /// Reads the scale value paired with the zero output counts.
        /// </summary>
        private static double ReadUserSensorZeroOutputScaleValue(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("UCAL0");
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2].Trim(), sensorCulture);
        }

        /// <summary>
        /// Formats the value to at most five decimals, the same way the range writers do.
        /// </summary>
        private static double WriteUserSensorZeroOutputScaleValue(SerialPort serial, double value)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine(String.Format(sensorCulture, "UCAL0 {0:0.#####}", value));
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2].Trim(), sensorCulture);
        }

        /// <summary>
        /// Reads the user full-scale output counts; these are stored as UserSensorHighOutputCounts.
        /// </summary>
        private static int ReadUserSensorFullOutputCounts(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("UFSRAW");
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return int.Parse(responseParts[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int WriteUserSensorFullOutputCounts(SerialPort serial, int value)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine(String.Format(sensorCulture, "UFSRAW {0}", value));
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return int.Parse(responseParts[2].Trim(), sensorCulture);
        }

        /// <summary>
        /// Reads the scale value paired with the full-scale output counts; the third part is parsed
        /// without Trim.
        /// </summary>
        private static double ReadUserSensorFullOutputScaleValue(SerialPort serial)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine("UCALFS");
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2], sensorCulture);
        }

        /// <summary>
        /// Last command of the non-alarm write sequence; the echoed value is parsed only to confirm
        /// that the reply has the expected layout.
        /// </summary>
        private static double WriteUserSensorFullOutputScaleValue(SerialPort serial, double value)
        {
            char[] delimiter = new char[] { ' ' };
            serial.WriteLine(String.Format(sensorCulture, "UCALFS {0:0.#####}", value));
            string response = serial.ReadLine();
            string[] responseParts = response.Split(delimiter, 3);
            if (responseParts.Length < 3)
            {
                throw new Exception("Unexpected response from sensor");
            }
            return double.Parse(responseParts[2].Trim(), sensorCulture);
        }
    }
}
