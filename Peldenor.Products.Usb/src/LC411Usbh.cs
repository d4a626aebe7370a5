/*
 * Drives a load-measuring instrument over a serial port using a line-based text protocol. Each
 * query writes a command, reads the reply line, then consumes input through the ">" prompt.
 * InitializeDevice caches identity, filter and sample-rate settings, and property setters update
 * that cache from the device's echoed reply. StartStreaming runs MonitorStreaming on a background
 * thread, which decodes binary packets and raises ReadingsReceived. notStreamingEvent is the
 * shared state: it is reset while that thread runs, and every query method refuses to run during
 * that time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Peldenor.Products.Usb
{
    /// <summary>
    /// Overrides the base class hooks SetupSerialPort, InitializeDevice and Dispose.
    /// </summary>
    public class LC411Usbh : UsbDriverBase
    {
        /// <summary>
        /// Every command reply ends with this prompt. ReadTo consumes through it, so the next
        /// command starts at a clean boundary.
        /// </summary>
        const string UserPrompt = ">";

        /// <summary>
        /// Cached settings are filled by InitializeDevice and updated by the setters from the value
        /// the device echoes back, not from the requested value.
        /// </summary>
        string firmwareName;
        string firmwareVersion;
        string range;
        string units;
        string serialNumber;
        int iirFilter;
        int movingAverageFilter;
        int boxcarFilter;
        Rate sampleRate;

        /// <summary>
        /// requestStopStreaming is set by StopStreaming and polled by the streaming loop.
        /// notStreamingEvent is signalled whenever no streaming thread is running.
        /// </summary>
        Thread streamingThread;
        AutoResetEvent requestStopStreaming;
        ManualResetEvent notStreamingEvent;

        public LC411Usbh()
        {
            // notStreamingEvent starts signalled, so IsStreaming reads false before any thread is
            // started.
            requestStopStreaming = new AutoResetEvent(false);
            notStreamingEvent = new ManualResetEvent(true);
        }

        public string FirmwareName { get { return firmwareName; } }
        public string FirmwareVersion { get { return firmwareVersion; } }
        public string Range { get { return range; } }
        public string Units { get { return units; } }
        public override string SerialNumber
        {
            // Falls back to the base class UsbSerialNumber until InitializeDevice has read the SNR
            // reply.
            get { return serialNumber ?? UsbSerialNumber; }
        }
        /// <summary>
        /// Setters perform blocking serial I/O and throw while streaming or uninitialised. Getters
        /// return only the cached value.
        /// </summary>
        public int IirFilter { get { return iirFilter; } set { WriteIirFilter(value); } }
        public int MovingAverageFilter { get { return movingAverageFilter; } set { WriteMovingAverageFilter(value); } }
        public int BoxcarFilter { get { return boxcarFilter; } set { WriteBoxcarFilter(value); } }
        public Rate SampleRate { get { return sampleRate; } set { WriteSampleRate(value); } }
        /// <summary>
        /// WaitOne(0) tests the event without blocking. An unsignalled event means a streaming
        /// thread is active.
        /// </summary>
        public bool IsStreaming { get { return !notStreamingEvent.WaitOne(0); } }

        public static IEnumerable<LC411Usbh> DetectDevices()
        {
            return DetectDevices<LC411Usbh>("USBLC1");
        }

        /// <summary>
        /// Sends "P" and parses the first space-separated token of the reply with the invariant
        /// culture. For example, a reply of "12.5 kg" gives 12.5.
        /// </summary>
        public double ReadLoad()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("P");
            var firstLine = Port.ReadLine();
            // The prompt is consumed before parsing, so a FormatException still leaves the port
            // ready for the next command.
            Port.ReadTo(UserPrompt);

            // With a limit of 2, only the first token matters. An empty line yields "", which
            // fails TryParse and throws.
            var parts = firstLine.Split(new char[] { ' ' }, 2);
            double load;
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out load))
                throw new FormatException("Unexpected response to P query");

            return load;
        }

        public void StartStreaming()
        {
            // Does nothing if already streaming. Both events are reset before the thread starts,
            // so IsStreaming is true immediately and a stop request left over from an earlier
            // StopStreaming is cleared.
            if (!IsStreaming)
            {
                notStreamingEvent.Reset();
                requestStopStreaming.Reset();
                streamingThread = new Thread(MonitorStreaming);
                // A background thread does not keep the process alive.
                streamingThread.IsBackground = true;
                streamingThread.Name = "PX409-USBH (" + SerialNumber + ") streaming";
                streamingThread.Start();
            }
        }

        /// <summary>
        /// Safe to call when not streaming. It waits at most 5 seconds and returns even if the
        /// thread is still running, then discards any unread input.
        /// </summary>
        public void StopStreaming()
        {
            requestStopStreaming.Set();
            if (streamingThread != null)
                streamingThread.Join(TimeSpan.FromSeconds(5));
            if (IsInitialized)
                Port.ReadExisting();
        }

        protected static InvalidOperationException MustNotBeStreamingException()
        {
            return new InvalidOperationException("device is busy streaming");
        }

        protected override void SetupSerialPort()
        {
            // 115200 baud, 8 data bits, no parity, one stop bit, no handshake. NewLine is what
            // WriteLine appends and ReadLine splits on.
            Port.BaudRate = 115200;
            Port.DataBits = 8;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            Port.Handshake = Handshake.None;
            Port.NewLine = "\r\n";
        }

        protected override void InitializeDevice()
        {
            // The base initialisation runs first. The Read helpers called below throw unless
            // IsInitialized is already true at this point.
            base.InitializeDevice();
            // ENQ replies with exactly three lines (name, version, range) before the prompt.
            Port.WriteLine("ENQ");
            firmwareName = Port.ReadLine();
            firmwareVersion = Port.ReadLine();
            range = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // Parse the units from the range
            var rangeParts = range.Split(new char[] { ' ' }, 4);
            // The range is split into at most four pieces and the fourth is the units. For
            // example, "0 to 100 lb" gives "lb". With fewer pieces, units stays null.
            if (rangeParts.Length == 4)
                units = rangeParts[3].Trim();

            serialNumber = ReadSerialNumber();
            iirFilter = ReadIirFilter();
            movingAverageFilter = ReadMovingAverageFilter();
            boxcarFilter = ReadBoxcarFilter();
            sampleRate = ReadSampleRate();
        }

        protected virtual void OnReadingsReceived(ReadingsReceivedEventArgs args)
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot cause a NullReferenceException.
            EventHandler<ReadingsReceivedEventArgs> handler = ReadingsReceived;
            if (handler != null)
                handler(this, args);
        }
        /// <summary>
        /// Raised on the streaming thread, not the caller's thread. An exception thrown by a
        /// handler is caught by MonitorStreaming and ends streaming.
        /// </summary>
        public event EventHandler<ReadingsReceivedEventArgs> ReadingsReceived;

        protected override void Dispose(bool disposing)
        {
            // Streaming is stopped before base disposal so the thread is signalled before the base
            // class disposes its resources.
            if (disposing && IsStreaming)
                StopStreaming();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Expects at least three space-separated fields and returns the third as an int. For
        /// example, "a b 16" gives 16, while "a b 16 x" fails because the third piece keeps the
        /// rest of the line. The three following parsers use the same rule.
        /// </summary>
        static int ParseIirFilterReponse(string line)
        {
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

        static int ParseBoxcarFilterReponse(string line)
        {
            var parts = line.Split(new char[] { ' ' }, 3);
            int value;
            if (parts.Length != 3 || !int.TryParse(parts[2], out value))
                throw new FormatException("Unexpected AVG response");
            return value;
        }

        static Rate ParseSampleRateReponse(string line)
        {
            var parts = line.Split(new char[] { ' ' }, 3);
            int value;
            if (parts.Length != 3 || !int.TryParse(parts[2], out value))
                throw new FormatException("Unexpected RATE response");
            // The int is cast without a range check, so 0 gives Sps5 and 8 gives Sps1000.
            return (Rate)value;
        }

        /// <summary>
        /// A packet is 0xAA 0x3B followed by four payload bytes, where a payload 0xAA arrives
        /// doubled. The four bytes become a float through BitConverter in machine byte order. For
        /// example, AA 3B AA AA 01 02 03 gives payload AA 01 02 03 and bytesConsumed 7.
        /// bytesConsumed of 0 means the packet is incomplete.
        /// </summary>
        static float Parse3BPacket(byte[] buffer, int offset, out int bytesConsumed)
        {
            if (offset + 1 < buffer.Length)
            {
                if (buffer[offset] != 0xAA || buffer[offset + 1] != 0x3B)
                    throw new FormatException("Not a valid 3B packet");
            }
            var raw = new byte[4];
            int count = 0;
            int index = offset + 2;
            while (count < raw.Length && index < buffer.Length)
            {
                // Skips the escape byte so the byte after it is taken as data.
                if (buffer[index] == 0xAA)
                    index++;
                // An escape byte at the end of the buffer means the escaped data byte has not
                // arrived yet.
                if (index >= buffer.Length)
                {
                    bytesConsumed = 0;
                    return 0;
                }

                raw[count++] = buffer[index++];
            }

            if (count != 4)
            {
                bytesConsumed = 0;
                return 0;
            }

            // Counts the header plus any escape bytes. An unescaped packet consumes 6 bytes.
            bytesConsumed = index - offset;
            return BitConverter.ToSingle(raw, 0);
        }

        string ReadSerialNumber()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("SNR");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // The serial number is the fourth space-separated piece of the SNR reply, trimmed.
            var snrParts = firstLine.Split(new char[] { ' ' }, 4);
            if (snrParts.Length != 4)
                throw new FormatException("Unexpected SNR response");

            return snrParts[3].Trim();
        }

        int ReadIirFilter()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("IFILTER");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            return ParseIirFilterReponse(firstLine);
        }

        void WriteIirFilter(int value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("IFILTER " + value.ToString());
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            // The device's echoed value is cached, so the property may differ from what was
            // requested.
            iirFilter = ParseIirFilterReponse(firstLine);
        }

        int ReadMovingAverageFilter()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("MFILTER");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            return ParseMovingAverageFilterReponse(firstLine);
        }

        void WriteMovingAverageFilter(int value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("MFILTER " + value.ToString());
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            movingAverageFilter = ParseMovingAverageFilterReponse(firstLine);
        }

        int ReadBoxcarFilter()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("AVG");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            return ParseBoxcarFilterReponse(firstLine);
        }

        void WriteBoxcarFilter(int value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("AVG " + value.ToString());
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            boxcarFilter = ParseBoxcarFilterReponse(firstLine);
        }

        Rate ReadSampleRate()
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();

            Port.WriteLine("RATE");
            var firstLine = Port.ReadLine();
            Port.ReadTo(UserPrompt);

            return ParseSampleRateReponse(firstLine);
        }

        void WriteSampleRate(Rate value)
        {
            if (!IsInitialized)
                throw MustBeInitializedException();
            if (IsStreaming)
                throw MustNotBeStreamingException();


            // The enum's ordinal is sent. For example, Sps80 sends "RATE 4".
            Port.WriteLine("RATE " + ((int)value).ToString());
            // Command ALWAYS responds with "Calibrating..."
            Port.ReadLine();
            // This read discards the "Calibrating..." line before the timeout is raised for the
            // real reply.
            var oldTimeout = Port.ReadTimeout;
            // The normal port timeout is too short for calibration. The previous timeout is
            // restored whether or not the reads succeed.
            Port.ReadTimeout = 8000; // calibrating can take a while
            string firstLine;
            try
            {
                firstLine = Port.ReadLine();
                Port.ReadTo(UserPrompt);
            }
            finally
            {
                Port.ReadTimeout = oldTimeout;
            }

            sampleRate = ParseSampleRateReponse(firstLine);
        }

        /// <summary>
        /// Runs on the streaming thread until requestStopStreaming is signalled. Received bytes are
        /// merged with any partial packet left from the previous pass, complete packets are decoded
        /// into a batch, and the undecoded tail is carried forward.
        /// </summary>
        void MonitorStreaming()
        {
            using (var dataReceivedEvent = new ManualResetEvent(false))
            {
                SerialDataReceivedEventHandler eventHandler = (object s, SerialDataReceivedEventArgs e) =>
                {
                    // Only character arrivals wake the loop. End-of-file notifications are
                    // ignored.
                    if (e.EventType == SerialData.Chars)
                        dataReceivedEvent.Set();
                };
                // Any exception, including one from a ReadingsReceived handler, silently ends
                // streaming. The finally block always unhooks the handler and marks the device as
                // not streaming.
                try
                {
                    // The handler is removed in the finally block before the using block disposes
                    // dataReceivedEvent, so it never signals a disposed event.
                    Port.DataReceived += eventHandler;
                    Port.ReadExisting();   // Flush the input buffer before we start
                    Port.WriteLine("PC");
                    // The carried tail is at most 9 bytes, either a partial escaped packet or
                    // fewer than 6 bytes left by the scan, so 10 bytes always hold it.
                    var pending = new byte[10];
                    var pendingOffset = 0;
                    var pendingCount = 0;
                    int timeouts = 0;
                    while (!requestStopStreaming.WaitOne(0))
                    {
                        // The 250 ms wait bounds how long a stop request can go unnoticed when no
                        // data arrives.
                        if (!dataReceivedEvent.WaitOne(250))
                        {
                            ++timeouts;
                            continue;
                        }

                        // The event is reset before BytesToRead is sampled. Bytes that arrive
                        // afterwards raise a fresh event, so they are picked up on the next pass.
                        dataReceivedEvent.Reset();
                        var rxCount = Port.BytesToRead;

                        // Pending bytes go first, then the new bytes. Read may return fewer than
                        // requested, so the buffer is then trimmed to the actual length.
                        var buffer = new byte[rxCount + pendingCount];

                        Buffer.BlockCopy(pending, pendingOffset, buffer, 0, pendingCount);
                        var rxRead = Port.Read(buffer, pendingCount, rxCount);
                        Array.Resize(ref buffer, pendingCount + rxRead);
                        timeouts = 0;

                        int offset = 0;
                        var readings = new List<double>();
                        // The scan needs at least 6 bytes, the size of an unescaped packet. Bytes
                        // that are not a packet header are skipped one at a time.
                        while (offset <= buffer.Length - 6)
                        {
                            if (buffer[offset] == 0xAA && buffer[offset + 1] == 0x3B)
                            {
                                int count;
                                var value = Parse3BPacket(buffer, offset, out count);
                                // Incomplete packet: the scan stops here and the bytes from offset
                                // onward are carried to the next pass.
                                if (count == 0)
                                    break;
                                offset += count;
                                readings.Add(value);
                            }
                            else
                                ++offset;
                        }

                        if (readings.Count > 0)
                            OnReadingsReceived(new ReadingsReceivedEventArgs(readings));

                        // Whatever the scan did not consume becomes the pending prefix for the
                        // next read.
                        if (offset < buffer.Length)
                        {
                            pendingOffset = 0;
                            pendingCount = buffer.Length - offset;
                            Buffer.BlockCopy(buffer, offset, pending, pendingOffset, pendingCount);
                        }
                        else
                            pendingCount = 0;
                    }
                    // After the loop ends, "PS" is sent twice with pauses, and everything received
                    // meanwhile is discarded so later queries start from an empty buffer.
                    Port.Write("PS\r");
                    Thread.Sleep(200);
                    Port.Write("PS\r");
                    Thread.Sleep(200);
                    Port.ReadExisting();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Port.DataReceived -= eventHandler;
                    // Signalling here makes IsStreaming false and lets StartStreaming create a new
                    // thread.
                    notStreamingEvent.Set();
                }
            }
        }

        /// <summary>
        /// The ordinals 0 to 8 are the integers exchanged by the RATE command, so the member order
        /// must not change.
        /// </summary>
        public enum Rate
        {
            Sps5,
            Sps10,
            Sps20,
            Sps40,
            Sps80,
            Sps160,
            Sps320,
            Sps640,
            Sps1000
        }
    }
}
