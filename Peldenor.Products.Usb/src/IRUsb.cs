/*
 * Drives an infrared thermometer over a serial port by exchanging text commands. Each operation
 * writes one CRLF-terminated command, reads the reply line or lines, then reads through the ">"
 * prompt so the next exchange begins after it. InitializeDevice reads the identity lines, then
 * caches emissivity and the two filter settings. The properties return those cached fields, and
 * their setters send a write command and store the value the device reports back. Temperature
 * reads are never cached and query the device on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace Peldenor.Products.Usb
{
    /// <summary>
    /// Driver for the infrared thermometer. It uses the same command/reply/prompt pattern at 9600
    /// baud.
    /// </summary>
    public class IRUsb : UsbDriverBase
    {
        /// <summary>
        /// Reading through this prompt at the end of every exchange leaves the next reply at the
        /// front of the input buffer.
        /// </summary>
        const string UserPrompt = ">";

        /// <summary>
        /// These cached fields hold their defaults (null, 0, 0.0) until InitializeDevice fills
        /// them. After that they change only from parsed device replies.
        /// </summary>
        string firmwareName;
        string firmwareVersion;
        int iirFilter;
        int movingAverageFilter;
        double emissivity;

        public string FirmwareName { get { return firmwareName; } }
        public string FirmwareVersion { get { return firmwareVersion; } }
        /// <summary>
        /// The setters never store the requested value directly. The field changes only if the
        /// device's reply parses, and a parse failure throws and keeps the old cached value.
        /// </summary>
        public int IirFilter { get { return iirFilter; } set { WriteIirFilter(value); } }
        public int MovingAverageFilter { get { return movingAverageFilter; } set { WriteMovingAverageFilter(value); } }
        public double Emissivity { get { return emissivity; } set { WriteEmissivity(value); } }

        public static IEnumerable<IRUsb> DetectDevices()
        {
            // Only the device type and its identifying string are chosen here. The search itself
            // is inherited.
            return DetectDevices<IRUsb>("IR-USB");
        }

        public double ReadTemperatureFahrenheit()
        {
            // This check runs before any port I/O, so an uninitialized driver throws without
            // writing a command.
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("F");
            var firstLine = Port.ReadLine();
            // The prompt is consumed before parsing, so a malformed reply still leaves the port
            // aligned for the next command.
            Port.ReadTo(UserPrompt);

            double value;
            // The whole line must be a number. NumberStyles.Float allows a sign, a decimal point,
            // an exponent and surrounding whitespace, so " 98.6" parses but "98.6 F" throws. With
            // the invariant culture, "98,6" fails on any machine locale.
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
            if (!double.TryParse(firstLine, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Unexpected response to C query");

            return value;
        }

        public double ReadAmbientTemperatureFahrenheit()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("PA");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // The line is split once, on the first space or comma, e.g. "x,72.5" gives 72.5. A
            // line with neither separator yields one part and throws.
            var parts = firstLine.Split(new char[] { ' ', ',' }, 2);
            double value;
            if (parts.Length != 2 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Unexpected response to PA query");

            return value;
        }

        protected override void SetupSerialPort()
        {
            // Each driver sets its own baud rate. The wrong rate garbles every reply, and
            // ReadLine/ReadTo then time out or fail to parse.
            Port.BaudRate = 9600;
            Port.DataBits = 8;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            Port.Handshake = Handshake.None;
            // WriteLine appends this sequence and ReadLine waits for it, so a reply ending in a
            // different line break would make ReadLine time out.
            Port.NewLine = "\r\n";
        }

        protected override void InitializeDevice()
        {
            base.InitializeDevice();
            // ENQ answers with two lines, kept as name then version in that order, before the
            // prompt.
            Port.WriteLine("ENQ");
            firmwareName = Port.ReadLine();
            firmwareVersion = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // Emissivity is read first during initialization, so a malformed E reply aborts it
            // before the filter values are read.
            emissivity = ReadEmissivity();
            // These reads check IsInitialized, so initialization completes only if that is already
            // true once the base call returns.
            iirFilter = ReadIirFilter();
            movingAverageFilter = ReadMovingAverageFilter();
        }

        static int ParseIirFilterReponse(string line)
        {
            // The number must be the third of at most three space-separated tokens, e.g. "a b 4"
            // gives 4. "a b 4 x" leaves "4 x" in the last part and fails, and fewer than three
            // tokens also throw.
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

        static double ParseEmissivityResponse(string line)
        {
            // This uses the same three-token rule, but the value is a double parsed with the
            // invariant culture, e.g. "a b 0.95" gives 0.95.
            var parts = line.Split(new char[] { ' ' }, 3);
            double value;
            if (parts.Length != 3 || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Unexpected E response");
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

            // The cache takes the filter value reported in the reply, which need not equal the
            // value that was written.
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

        double ReadEmissivity()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            Port.WriteLine("E");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            return ParseEmissivityResponse(firstLine);
        }

        void WriteEmissivity(double value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();

            // Rounds to two decimals before sending, e.g. 0.956 is sent as "E 0.96". The stored
            // value is the device's reply, not the requested one.
            Port.WriteLine("E " + value.ToString("0.00", CultureInfo.InvariantCulture));
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            emissivity = ParseEmissivityResponse(firstLine);
        }
    }
}
