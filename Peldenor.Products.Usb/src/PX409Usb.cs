using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace Peldenor.Products.Usb
{
  /// <summary>
  /// Implements an interface &amp; driver for Peldenor's PX409-USB(V/I)(-#) OEM pressure transducer module.
  /// </summary>
  public class PX409Usb : UsbDriverBase
  {
    #region Constants
    private const string UserPrompt = ">";
    #endregion

    #region Instance data
    private string firmwareName;
    private string firmwareVersion;
    private string range;
    private string units;
    private int iirFilter;
    private int movingAverageFilter;
    #endregion

    #region Public interface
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
    /// Detects all PX409-USB(V|I)(-#) devices attached to the system.
    /// </summary>
    public static IEnumerable<PX409Usb> DetectDevices()
    {
      return UsbDriverBase.DetectDevices<PX409Usb>("USB Pressure");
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

      this.Port.WriteLine("P");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      // Only the first word of the reply is parsed. A reply with no spaces still works, because
      // Split then returns the whole line.
      string[] words = line.Split(new char[] { ' ' }, 2);
      double result;

      if (!double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
      {
        throw new FormatException("Unexpected response to P query");
      }

      return result;
    }
    #endregion

    #region Protected members
    /// <see cref="UsbDriverBase.SetupSerialPort"/>
    protected override void SetupSerialPort()
    {
      // This model runs at 9600 baud, while the PX409-USBH uses 115200. Setting the wrong rate
      // produces garbled replies that only surface as timeouts.
      this.Port.BaudRate = 9600;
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

      // Query device information.
      this.Port.WriteLine("ENQ");

      this.firmwareName = this.Port.ReadLine();
      this.firmwareVersion = this.Port.ReadLine();
      this.range = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      // The fourth space-separated word of the range line becomes the units. With fewer words,
      // units stays null.
      string[] words = this.range.Split(new char[] { ' ' }, 4);

      if (words.Length == 4)
      {
        this.units = words[3].Trim();
      }

      // Query current IIR filter value.
      this.iirFilter = this.ReadIirFilter();

      // Query current moving average filter value.
      this.movingAverageFilter = this.ReadMovingAverageFilter();

    }
    #endregion

    #region Utility methods
    private static int ParseIirFilterReponse(string line)
    {
      // The reply is expected to have three fields, with the integer value in the third.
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
    #endregion

    #region Directly-interfaced properties
    private int ReadIirFilter()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();

      this.Port.WriteLine("IFILTER");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      return ParseIirFilterReponse(line);
    }

    private void WriteIirFilter(int value)
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();

      this.Port.WriteLine("IFILTER " + value.ToString());

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      this.iirFilter = ParseIirFilterReponse(line);
    }

    private int ReadMovingAverageFilter()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();

      this.Port.WriteLine("MFILTER");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      return ParseMovingAverageFilterReponse(line);
    }

    private void WriteMovingAverageFilter(int value)
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();

      this.Port.WriteLine("MFILTER " + value.ToString());

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      this.movingAverageFilter = ParseMovingAverageFilterReponse(line);
    }
    #endregion
  }
}
