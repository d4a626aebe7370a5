using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Peldenor.Products.Usb
{
  /// <summary>
  /// Implements an interface &amp; driver for Peldenor's PX409-USBH OEM pressure transducer module.
  /// </summary>
  public class PX409Usbh : UsbDriverBase
  {
    #region Public types
    /// <summary>
    /// Specifies the device sample rate.
    /// </summary>
    public enum Rate
    {
      /// <summary>
      /// 5 samples / second.
      /// </summary>
      Sps5,

      /// <summary>
      /// 10 samples / second.
      /// </summary>
      Sps10,

      /// <summary>
      /// 20 samples / second.
      /// </summary>
      Sps20,

      /// <summary>
      /// 40 samples / second.
      /// </summary>
      Sps40,

      /// <summary>
      /// 80 samples / second.
      /// </summary>
      Sps80,

      /// <summary>
      /// 160 samples / second.
      /// </summary>
      Sps160,

      /// <summary>
      /// 320 samples / second.
      /// </summary>
      Sps320,

      /// <summary>
      /// 640 samples / second.
      /// </summary>
      Sps640,

      /// <summary>
      /// 1000 samples / second.
      /// </summary>
      Sps1000,
    }
    #endregion

    #region Constants
    /// <summary>
    /// Every command reply ends with this prompt. Reading up to it keeps the next command from
    /// seeing leftover text.
    /// </summary>
    private const string UserPrompt = ">";
    #endregion;

    #region Instance data
    private string firmwareName;
    private string firmwareVersion;
    private string range;
    private string units;
    private int iirFilter;
    private int movingAverageFilter;
    private int boxcarFilter;
    private Rate sampleRate;
    private Thread streamingThread;
    private AutoResetEvent requestStopStreaming;
    /// <summary>
    /// This event is set while idle and reset while the worker thread runs. IsStreaming is derived
    /// from it rather than from a separate flag.
    /// </summary>
    private ManualResetEvent notStreamingEvent;
    #endregion

    #region Construction
    /// <summary>
    /// Initializes a new instance of the <see cref="PX409Usbh"/> class.
    /// </summary>
    public PX409Usbh()
    {
      this.requestStopStreaming = new AutoResetEvent(false);
      // It starts signalled, so a new instance reports that it is not streaming.
      this.notStreamingEvent = new ManualResetEvent(true);
    }
    #endregion

    #region Public interface
    /// <summary>
    /// Occurs when pressure measurements are available.
    /// </summary>
    public event EventHandler<ReadingsReceivedEventArgs> ReadingsReceived;

    /// <summary>
    /// Gets the device firmware name.
    /// </summary>
    /// <value>The firmware name.</value>
    public string FirmwareName
    {
      get { return this.firmwareName; }
    }

    /// <summary>
    /// Gets the device firmware version.
    /// </summary>
    /// <value>The firmware version.</value>
    public string FirmwareVersion
    {
      get { return this.firmwareVersion; }
    }

    /// <summary>
    /// Gets the device range, in current <see cref="Units"/>.
    /// </summary>
    /// <value>The device range.</value>
    public string Range
    {
      get { return this.range; }
    }

    /// <summary>
    /// Gets the device units.
    /// </summary>
    /// <value>The device units.</value>
    public string Units
    {
      get { return this.units; }
    }

    /// <summary>
    /// Gets or sets the IIR filter value, in range [0 .. 99]. 0 is unfiltered.
    /// </summary>
    /// <value>The IIR filter value.</value>
    public int IirFilter
    {
      get { return this.iirFilter; }
      set { this.WriteIirFilter(value); }
    }

    /// <summary>
    /// Gets or sets the moving average filter sample count [0 .. 999].
    /// </summary>
    /// <value>The moving average filter sample count.</value>
    public int MovingAverageFilter
    {
      get { return this.movingAverageFilter; }
      set { this.WriteMovingAverageFilter(value); }
    }

    /// <summary>
    /// Gets or sets the boxcar filter sample count [0 .. 999].
    /// </summary>
    /// <value>The boxcar filter sample count.</value>
    public int BoxcarFilter
    {
      get { return this.boxcarFilter; }
      set { this.WriteBoxcarFilter(value); }
    }

    /// <summary>
    /// Gets or sets the device sample rate.
    /// </summary>
    /// <value>The sample rate.</value>
    public Rate SampleRate
    {
      get { return this.sampleRate; }
      set { this.WriteSampleRate(value); }
    }

    /// <summary>
    /// Determines if this instance is physically streaming.
    /// </summary>
    public bool IsStreaming
    {
      // WaitOne(0) only tests the event without blocking. Unsignalled means the streaming thread
      // has not yet finished.
      get { return !this.notStreamingEvent.WaitOne(0); }
    }

    /// <summary>
    /// Detects all PX409-USBH devices attached to the system.
    /// </summary>
    public static IEnumerable<PX409Usbh> DetectDevices()
    {
      return UsbDriverBase.DetectDevices<PX409Usbh>("USBPX2");
    }

    /// <summary>
    /// Queries instantaneous pressure in current <see cref="Units"/>.
    /// </summary>
    /// <returns>
    /// The instantaneous pressure in current <see cref="Units"/>.
    /// </returns>
    public double ReadPressure()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      // Streaming data and command replies share one port, so a text query during streaming would
      // read packet bytes instead of its answer.
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("P");

      string line = this.Port.ReadLine();

      // Consuming the trailing prompt keeps the next command from reading it as its reply.
      this.Port.ReadTo(UserPrompt);

      // Only the first space-separated word is parsed as the value, and any trailing text after it
      // is ignored.
      string[] words = line.Split(new char[] { ' ' }, 2);
      double result;

      if (!double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
      {
        throw new FormatException("Unexpected response to P query");
      }

      return result;
    }

    /// <summary>
    /// Starts streaming.
    /// </summary>
    public void StartStreaming()
    {
      if (!this.IsStreaming)
      {
        // The state changes to streaming before the thread starts, so a second call made
        // immediately afterwards sees IsStreaming and does nothing.
        this.notStreamingEvent.Reset();
        this.requestStopStreaming.Reset();

        this.streamingThread = new Thread(this.MonitorStreaming);
        this.streamingThread.IsBackground = true;
        this.streamingThread.Name = "PX409-USBH (" + this.SerialNumber + ") streaming";
        this.streamingThread.Start();
      }
    }

    /// <summary>
    /// Stops streaming.
    /// </summary>
    public void StopStreaming()
    {
      // Setting the stop request before the join lets the loop exit within one 250 ms wait.
      this.requestStopStreaming.Set();

      if (this.streamingThread != null)
      {
        // The join gives up after 5 seconds, so this method can return while the thread is still
        // running.
        this.streamingThread.Join(TimeSpan.FromSeconds(5));
      }

      if (this.IsInitialized)
      {
        // Leftover stream bytes are discarded so that the next text command reads a clean reply.
        this.Port.ReadExisting();
      }
    }
    #endregion

    #region Protected members
    /// <see cref="UsbDriverBase.SetupSerialPort"/>
    protected override void SetupSerialPort()
    {
      this.Port.BaudRate = 115200;
      this.Port.DataBits = 8;
      this.Port.Parity = Parity.None;
      this.Port.StopBits = StopBits.One;
      this.Port.Handshake = Handshake.None;
      this.Port.NewLine = "\r\n";
    }

    /// <see cref="UsbDriverBase.InitializeDevice"/>
    protected override void InitializeDevice()
    {
      base.InitializeDevice();

      // This command is sent with a bare carriage return through Write, and any reply to it is
      // discarded on the next line rather than read as a line.
      this.Port.Write("PS\r");  // put into UNITS mode

      this.Port.ReadExisting(); // discard any input from the remote

      // Query device information.
      this.Port.WriteLine("ENQ");

      this.firmwareName = this.Port.ReadLine();
      this.firmwareVersion = this.Port.ReadLine();
      this.range = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      // The range line is split into at most four words, and the fourth word, trimmed, is taken as
      // the units. With fewer than four words, units stays null.
      string[] words = this.range.Split(new char[] { ' ' }, 4);

      if (words.Length == 4)
      {
        this.units = words[3].Trim();
      }

      // Query current IIR filter value.
      this.iirFilter = this.ReadIirFilter();

      // Query current moving average filter value.
      this.movingAverageFilter = this.ReadMovingAverageFilter();

      // Query current boxcar filter value and sample rate.
      this.boxcarFilter = this.ReadBoxcarFilter();
      this.sampleRate = this.ReadSampleRate();
    }

    /// <summary>
    /// Handles <see cref="ReadingsReceived"/> events.
    /// </summary>
    /// <param name="args">The <see cref="ReadingsReceivedEventArgs"/> instance containing the event data.</param>
    protected virtual void OnReadingsReceived(ReadingsReceivedEventArgs args)
    {
      // Copying the delegate to a local first keeps an unsubscribe on another thread from nulling
      // it between the check and the call. On this type, handlers run on the streaming thread.
      EventHandler<ReadingsReceivedEventArgs> handler = this.ReadingsReceived;

      if (handler != null)
      {
        handler(this, args);
      }
    }

    /// <see cref="UsbDriverBase.Dispose(bool)"/>
    protected override void Dispose(bool disposing)
    {
      // Streaming is stopped before the base class disposes the port, which the worker thread is
      // still using.
      if (disposing && this.IsStreaming)
      {
        this.StopStreaming();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// Returns an <see cref="InvalidOperationException"/> that signals that this <see cref="PX409Usbh"/> must not be actively streaming measurements in order to perform the intended operation.
    /// </summary>
    /// <returns>
    /// An <see cref="InvalidOperationException"/>.
    /// </returns>
    protected static InvalidOperationException MustNotBeStreamingException()
    {
      return new InvalidOperationException("device is busy streaming");
    }
    #endregion

    #region Utility methods
    private static int ParseIirFilterReponse(string line)
    {
      // Replies are expected to hold three space-separated fields, with the value as the integer
      // in the third. Any other shape throws FormatException.
      string[] fields = line.Split(new char[] { ' ' }, 3);
      int result;

      if (fields.Length != 3 || !int.TryParse(fields[2], out result))
      {
        throw new FormatException("Unexpected IFILTER response");
      }

      return result;
    }

    private static int ParseMovingAverageFilterReponse(string line)
    {
      string[] fields = line.Split(new char[] { ' ' }, 3);
      int result;

      if (fields.Length != 3 || !int.TryParse(fields[2], out result))
      {
        throw new FormatException("Unexpected MFILTER response");
      }

      return result;
    }

    private static int ParseBoxcarFilterReponse(string line)
    {
      string[] fields = line.Split(new char[] { ' ' }, 3);
      int result;

      if (fields.Length != 3 || !int.TryParse(fields[2], out result))
      {
        throw new FormatException("Unexpected AVG response");
      }

      return result;
    }

    /// <summary>
    /// The integer is cast to Rate without a range check, so a value outside the enum still yields
    /// a Rate.
    /// </summary>
    private static Rate ParseSampleRateReponse(string line)
    {
      string[] fields = line.Split(new char[] { ' ' }, 3);
      int result;

      if (fields.Length != 3 || !int.TryParse(fields[2], out result))
      {
        throw new FormatException("Unexpected RATE response");
      }

      return (Rate)result;
    }

    /// <summary>
    /// Interprets a 3B packet from a buffer.
    /// </summary>
    /// <param name="buffer">The buffer.</param>
    /// <param name="offset">The offset at which to start interpreting.</param>
    /// <returns>
    /// A pressure value.
    /// </returns>
    private static float Parse3BPacket(byte[] buffer, int offset, out int bytesConsumed)
    {
      //
      // Sync characters must present.
      //

      if (offset + 1 < buffer.Length)
      {
        if (buffer[offset] != 0xAA || buffer[offset + 1] != 0x3B)
          throw new FormatException("Not a valid 3B packet");
      }

      //
      // Extract data bytes.
      //

      byte[] data = new byte[4];
      int dataBytesPulled = 0;
      int currentOffset = offset + 2; // skip past sync chars

      // Each 0xAA here is an escape byte, and the byte after it is taken as data. For example, AA
      // 3B 01 AA AA 02 03 decodes to 01 AA 02 03 and consumes 7 bytes.
      while (dataBytesPulled < data.Length && currentOffset < buffer.Length)
      {
        // Check for escape byte.
        if (buffer[currentOffset] == 0xAA)
        {
          currentOffset++;
        }

        // Copy the data byte, if available.
        if (currentOffset >= buffer.Length)
        {
          bytesConsumed = 0;
          return 0;
        }

        data[dataBytesPulled++] = buffer[currentOffset++];
      }

      // More data must become available first --
      // report nothing consumed and return.
      if (dataBytesPulled != 4)
      {
        bytesConsumed = 0;
        return 0;
      }

      // The consumed count covers the sync bytes and any escape bytes, so it is between 6 and 10.
      bytesConsumed = currentOffset - offset;

      // The four bytes are read with the machine's byte order, which matches the low-byte-first
      // packet format on a little-endian host.
      return BitConverter.ToSingle(data, 0);
    }
    #endregion

    #region Directly-interfaced properties
    private int ReadIirFilter()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("IFILTER");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      return ParseIirFilterReponse(line);
    }

    private void WriteIirFilter(int value)
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("IFILTER " + value.ToString());

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      this.iirFilter = ParseIirFilterReponse(line);
    }

    private int ReadMovingAverageFilter()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("MFILTER");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      return ParseMovingAverageFilterReponse(line);
    }

    private void WriteMovingAverageFilter(int value)
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("MFILTER " + value.ToString());

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      this.movingAverageFilter = ParseMovingAverageFilterReponse(line);
    }

    private int ReadBoxcarFilter()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("AVG");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      return ParseBoxcarFilterReponse(line);
    }

    private void WriteBoxcarFilter(int value)
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("AVG " + value.ToString());

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      this.boxcarFilter = ParseBoxcarFilterReponse(line);
    }

    private Rate ReadSampleRate()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("RATE");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      return ParseSampleRateReponse(line);
    }

    private void WriteSampleRate(Rate value)
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();
      if (this.IsStreaming)
        throw MustNotBeStreamingException();

      this.Port.WriteLine("RATE " + ((int)value).ToString());

      // The first reply line is read and dropped. The line that gets parsed follows it.
      this.Port.ReadLine();

      int savedTimeout = this.Port.ReadTimeout;

      // The device may take longer to answer a rate change than the 1500 ms default allows, so the
      // timeout is raised for this one read.
      this.Port.ReadTimeout = 8000;

      string line;

      try
      {
        line = this.Port.ReadLine();

        this.Port.ReadTo(UserPrompt);
      }
      finally
      {
        this.Port.ReadTimeout = savedTimeout;
      }

      this.sampleRate = ParseSampleRateReponse(line);
    }
    #endregion

    #region 3B Packet format
    //
    // Packet format:
    //
    // 0xAA 0x3B d1 ... d4
    //
    // d1, d2, d3, d4 are a four-byte IEEE-754 pressure
    // value, low byte first.
    //
    // A data byte with a value of 0xAA is preceded by an
    // additional 0xAA escape byte, so as to prevent such
    // bytes from being interpreted as sync characters.
    //
    #endregion

    #region Private members
    private void MonitorStreaming()
    {
      SerialDataReceivedEventHandler dataReceived;

      using (ManualResetEvent dataReceivedEvent = new ManualResetEvent(false))
      {
        dataReceived = (s, e) =>
          {
            // Only character data wakes the loop. An end-of-file notification is ignored.
            if (e.EventType == SerialData.Chars)
            {
              dataReceivedEvent.Set();
            }
          };

        try
        {
          //
          // Prepare to start streaming: clear any existing
          // input data and then restore a known state.
          //

          this.Port.DataReceived += dataReceived;
          this.Port.ReadExisting();
          this.Port.WriteLine("PC");

          // The longest possible packet is 10 bytes (2 sync bytes plus 4 escaped data bytes), so
          // any incomplete tail fits here.
          byte[] remainderBytes = new byte[10];   // incomplete packets go here
          int remainderByteOffset = 0;
          int remainderByteCount = 0;
          int silentWaits = 0;

          while (!this.requestStopStreaming.WaitOne(0))
          {
            if (!dataReceivedEvent.WaitOne(250))
            {
              // This count is reset whenever data arrives, but the loop never reads it to decide
              // anything.
              silentWaits += 1;   // watch out for physical interruptions (loss of serial connection)

              continue;
            }

            // The event is reset before BytesToRead is sampled. Bytes that arrive afterwards set
            // the event again and are picked up on the next pass.
            dataReceivedEvent.Reset();

            int immediateBytesAvailable = this.Port.BytesToRead;

            // Bytes carried over from the last pass go first, so a packet split across two reads
            // comes back together here.
            byte[] buffer = new byte[immediateBytesAvailable + remainderByteCount];

            Buffer.BlockCopy(remainderBytes, remainderByteOffset, buffer, 0, remainderByteCount);
            int bytesRead = this.Port.Read(buffer, remainderByteCount, immediateBytesAvailable);
            Array.Resize(ref buffer, remainderByteCount + bytesRead);

            silentWaits = 0;

            int bufferOffset = 0;
            var pressures = new List<double>();

            // A complete packet needs at least 6 bytes, so scanning stops while fewer remain. The
            // tail is carried over to the next pass.
            while (bufferOffset <= buffer.Length - 6)
            {
              if (buffer[bufferOffset] == 0xAA && buffer[bufferOffset + 1] == 0x3B)
              {
                int bytesConsumed = 0;

                float pressure = Parse3BPacket(buffer, bufferOffset, out bytesConsumed);

                if (bytesConsumed == 0)
                  break;

                bufferOffset += bytesConsumed;

                pressures.Add(pressure);
              }
              else
              {
                // Bytes that do not start a packet are skipped one at a time until the sync pair
                // is found again.
                bufferOffset++;
              }
            }

            // Push any available data to external handlers.
            if (pressures.Count > 0)
            {
              this.OnReadingsReceived(new ReadingsReceivedEventArgs(pressures));
            }

            // Save off unconsumed bytes in preparation for the next
            // read.
            if (bufferOffset < buffer.Length)
            {
              remainderByteOffset = 0;
              // The carried-over count can reach 10 only when the tail is a single escaped packet.
              // Tails ending before the last 5 bytes are never stopped on, so they never get here.
              remainderByteCount = buffer.Length - bufferOffset;

              Buffer.BlockCopy(buffer, bufferOffset, remainderBytes, remainderByteOffset, remainderByteCount);
            }
            else
            {
              remainderByteCount = 0;
            }
          }

          // This leaves streaming mode. The same command is sent a second time after a pause, and
          // the stray bytes are drained afterwards.
          this.Port.Write("PS\r");

          Thread.Sleep(200);

          this.Port.Write("PS\r"); // somtimes the device will still come back with another pressure reading

          Thread.Sleep(200);

          this.Port.ReadExisting();
        }
        catch (Exception) // so that we don't hang around, should something here explode..
        {
        }
        finally           // ..don't leave the event handler hanging, and always signal that we've stopped streaming
        {
          this.Port.DataReceived -= dataReceived;
          // Every exit path sets this event, including an exception, so IsStreaming turns false
          // and StartStreaming can start again.
          this.notStreamingEvent.Set();
        }
      }
    }
    #endregion
  }
}
