/*
 * Drives a thermocouple meter over a serial port at 38400 baud with text commands. Each command
 * gets one reply line and a ">" prompt, which is read through before the next command.
 * InitializeDevice reads the identity lines, then caches the thermocouple type and both filter
 * settings. Properties return those caches, and their setters send a write command and keep the
 * value the device reports back. Temperature and ambient reads query the device on every call, and
 * every command except the ENQ inside InitializeDevice first requires IsInitialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace Peldenor.Products.Usb
{
    /// <summary>
    /// Driver for the thermocouple meter. It uses the same command/reply/prompt pattern as the load
    /// cell, with no streaming mode.
    /// </summary>
    public class UtcUsb : UsbDriverBase
    {
        /// <summary>
        /// Each exchange ends by consuming this prompt, so a reply's trailing prompt is never taken
        /// as the first line of the next reply.
        /// </summary>
        const string UserPrompt = ">";

        /// <summary>
        /// These hold defaults (null, 0, and the first enum member, B) until InitializeDevice fills
        /// them. After that they change only from parsed replies.
        /// </summary>
        string firmwareName;
        string firmwareVersion;
        int iirFilter;
        int movingAverageFilter;
        ThermocoupleType tcType;

        public string FirmwareName { get { return firmwareName; } }
        public string FirmwareVersion { get { return firmwareVersion; } }
        public int IirFilter { get { return iirFilter; } set { WriteIirFilter(value); } }
        public int MovingAverageFilter { get { return movingAverageFilter; } set { WriteMovingAverageFilter(value); } }
        /// <summary>
        /// The setter sends TCTYPE and caches the type the device reports. A reply that does not
        /// parse throws and keeps the previous type.
        /// </summary>
        public ThermocoupleType TCType { get { return tcType; } set { WriteTCType(value); } }

        public static IEnumerable<UtcUsb> DetectDevices()
        {
            // Only the device type and its identifying string are chosen here. The search itself
            // is inherited.
            return DetectDevices<UtcUsb>("USB Thermocouple");
        }

        public double ReadTemperatureFahrenheit()
        {
            // This check runs before writing, so no command reaches the port on an uninitialized
            // driver.
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("F");
            var firstLine = Port.ReadLine();
            // The prompt is read through before parsing, so a malformed reply still leaves the
            // next command aligned.
            Port.ReadTo(UserPrompt);

            double value;
            // The whole reply line must parse as a number. Extra text makes this throw.
            if (!double.TryParse(firstLine, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Unexpected response to F query");

            return value;
        }

        public double ReadTemperatureCelsius()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("C");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            double value;
            // The invariant culture requires a period as the decimal separator on any machine
            // locale, e.g. "21.5" parses but "21,5" throws.
            if (!double.TryParse(firstLine, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Unexpected response to C query");

            return value;
        }

        /// <summary>
        /// Unlike the two temperature reads, this one ignores whatever comes before the first
        /// separator, e.g. "x,75.1" returns 75.1.
        /// </summary>
        public double ReadAmbientTemperatureFahrenheit()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("PA");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // Splits on the first space or comma only. The second part holds the rest of the line,
            // so it must be a bare number.
            var parts = firstLine.Split(new char[] { ' ', ',' }, 2);
            double value;
            if (parts.Length != 2 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Unexpected response to PA query");

            return value;
        }

        protected override void SetupSerialPort()
        {
            // This must match the meter's own rate. Otherwise ReadLine sees garbled bytes and
            // either times out or passes text that the parsers reject.
            Port.BaudRate = 38400;
            Port.DataBits = 8;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            Port.Handshake = Handshake.None;
            Port.NewLine = "\r\n";
        }

        protected override void InitializeDevice()
        {
            base.InitializeDevice();
            // ENQ answers with two lines, kept as name then version, before the prompt.
            Port.WriteLine("ENQ");
            firmwareName = Port.ReadLine();
            firmwareVersion = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // Reads the thermocouple type first, so an unparseable type fails initialization
            // before the filter values are read.
            tcType = ReadTCType();
            // These reads check IsInitialized, so initialization completes only if that is already
            // true once the base call returns.
            iirFilter = ReadIirFilter();
            movingAverageFilter = ReadMovingAverageFilter();
        }

        static int ParseIirFilterReponse(string line)
        {
            // The number must be the third of at most three space-separated tokens, e.g. "a b 8"
            // gives 8. "a b 8 x" leaves "8 x" and throws, as does a reply with fewer tokens.
            var parts = line.Split(new char[] { ' ' }, 3);
            int value;
            if (parts.Length != 3 || !int.TryParse(parts[2], out value))
                throw new FormatException("Unexpected IFILTER response");
            return value;
        }

        static int ParseMovingAverageFilterReponse(string line)
        {
            var parts = line.Split(new char[] { ' ' }, 3);
            int value;
            if (parts.Length != 3 || !int.TryParse(parts[2], out value))
                throw new FormatException("Unexpected MFILTER response");
            return value;
        }

        static ThermocoupleType ParseTCTypeReponse(string line)
        {
            // This uses the same three-token rule as the filter replies, e.g. "a b K" yields K,
            // while "a b K x" throws.
            var parts = line.Split(new char[] { ' ' }, 3);
            ThermocoupleType value;
            // Enum.TryParse is case-sensitive here and also accepts numeric strings, including
            // ones outside the defined names.
            if (parts.Length != 3 || !Enum.TryParse<ThermocoupleType>(parts[2], out value))
                throw new FormatException("Unexpected TCType response");
            return value;
        }

        int ReadIirFilter()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("IFILTER");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            return ParseIirFilterReponse(firstLine);
        }

        void WriteIirFilter(int value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("IFILTER " + value.ToString());
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // The cache takes the value reported in the reply, which need not equal the value that
            // was written.
            iirFilter = ParseIirFilterReponse(firstLine);
        }

        int ReadMovingAverageFilter()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("MFILTER");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            return ParseMovingAverageFilterReponse(firstLine);
        }

        void WriteMovingAverageFilter(int value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("MFILTER " + value.ToString());
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            movingAverageFilter = ParseMovingAverageFilterReponse(firstLine);
        }

        ThermocoupleType ReadTCType()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("TCTYPE");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            return ParseTCTypeReponse(firstLine);
        }

        void WriteTCType(ThermocoupleType type)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            // Sends the enum name, e.g. "TCTYPE K".
            Port.WriteLine("TCTYPE " + type.ToString());
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // An enum value cast from an undefined int is sent as its digits by ToString. The
            // cache still takes only the parsed reply.
            tcType = ParseTCTypeReponse(firstLine);
        }

        /// <summary>
        /// Names are the single-letter thermocouple types the device reports. Their order does not
        /// matter, because the type is exchanged by name.
        /// </summary>
        public enum ThermocoupleType
        {
            /// <summary>
            /// A numeric reply parses by position, e.g. "3" becomes K in this order, so reordering
            /// the members changes how digits map.
            /// </summary>
            B,
            C,
            E,
            K,
            J,
            N,
            R,
            S,
            T
        }
    }
}
