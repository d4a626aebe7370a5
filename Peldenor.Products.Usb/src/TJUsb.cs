using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace Peldenor.Products.Usb
{
  /// <summary>
  /// Implements an interface &amp; driver for Peldenor's TJ-USB OEM temperature logger module.
  /// </summary>
  public class TJUsb : UsbDriverBase
  {
    #region Constants
    private const string UserPrompt = ">";
    #endregion;

    #region Instance data
    private string firmwareName;
    private string firmwareVersion;
    private string serialNumber;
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
    /// Gets the device serial number.
    /// </summary>
    /// <value>The device serial number.</value>
    public override string SerialNumber
    {
      // Before ENQ is answered, this falls back to the USB descriptor serial number.
      get { return this.serialNumber ?? this.UsbSerialNumber; }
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
    /// Detects all TJ-USB devices attached to the system.
    /// </summary>
    public static IEnumerable<TJUsb> DetectDevices()
    {
      return UsbDriverBase.DetectDevices<TJUsb>("Peldenor Eng TJ-USB");
    }

    /// <summary>
    /// Queries instantaneous temperature in Fahrenheit.
    /// </summary>
    /// <returns>
    /// The instantaneous temperature in Fahrenheit.
    /// </returns>
    public double ReadTemperatureFahrenheit()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();

      this.Port.WriteLine("F");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      double result;
     
      // The whole reply line must parse as a number, unlike the RH-USB driver, which parses only
      // the first word.
      if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
      {
        throw new FormatException("Unexpected response to F query");
      }

      return result;
    }

    /// <summary>
    /// Queries instantaneous temperature in Celsius.
    /// </summary>
    /// <returns>
    /// The instantaneous temperature in Celsius.
    /// </returns>
    public double ReadTemperatureCelsius()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();

      this.Port.WriteLine("C");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      double result;

      if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
      {
        throw new FormatException("Unexpected response to C query");
      }

      return result;
    }

    /// <summary>
    /// Queries the CJ temperature (device temperature) in Fahrenheit.
    /// </summary>
    /// <returns>
    /// The CJ temperature (device temperature) in Fahrenheit.
    /// </returns>
    public double ReadAmbientTemperatureFahrenheit()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();

      this.Port.WriteLine("PA");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      // The reply is split at the first space or comma, and the second part must be a number. For
      // example, "x,72.5" gives 72.5.
      string[] words = line.Split(new char[] { ' ', ',' }, 2);

      double result;

      if (words.Length != 2 || !double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
      {
        throw new FormatException("Unexpected response to PA query");
      }

      return result;
    }
    #endregion

    #region Protected members
    /// <see cref="UsbDriverBase.SetupSerialPort"/>
    protected override void SetupSerialPort()
    {
      this.Port.BaudRate = 38400;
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

      // On this device, ENQ returns the serial number as its second line, ahead of the firmware
      // version.
      this.firmwareName = this.Port.ReadLine();
      this.serialNumber = this.Port.ReadLine();
      this.firmwareVersion = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      // Query current IIR filter value.
      this.iirFilter = this.ReadIirFilter();

      // Query current moving average filter value.
      this.movingAverageFilter = this.ReadMovingAverageFilter();

    }
    #endregion

    #region Utility methods
    private static int ParseIirFilterReponse(string line)
    {
      // A reply with exactly three space-separated fields is expected, and the third must be an
      // integer.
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
      // This driver has no streaming, so being initialized is the only precondition.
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
