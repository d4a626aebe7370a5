using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace Peldenor.Products.Usb
{
  /// <summary>
  /// Implements an interface &amp; driver for Peldenor's RH-USB-# OEM humidity and temperature sensor.
  /// </summary>
  public class RHUsb : UsbDriverBase
  {
    #region Constants
    private const string UserPrompt = ">";
    #endregion

    #region Instance data
    private string firmwareName;
    private string firmwareVersion;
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
    /// Detects all RH-USB devices attached to the system.
    /// </summary>
    public static IEnumerable<RHUsb> DetectDevices()
    {
      return UsbDriverBase.DetectDevices<RHUsb>("RH-USB");
    }

    /// <summary>
    /// Queries the instantaneous relative humidty.
    /// </summary>
    /// <returns>
    /// The instantaneous relative humidity.
    /// </returns>
    public double ReadRelativeHumidity()
    {
      if (!this.IsInitialized)
        throw MustBeInitializedException();

      this.Port.WriteLine("H");

      string line = this.Port.ReadLine();

      this.Port.ReadTo(UserPrompt);

      // The reply must contain a space: the number comes first, and at least one more word must
      // follow it, or FormatException is thrown.
      string[] fields = line.Split(new char[] { ' ' }, 2);
      double result;

      if (fields.Length != 2 || !double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
      {
        throw new FormatException("Unexpected response to H query");
      }

      return result;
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

      string[] fields = line.Split(new char[] { ' ' }, 2);
      double result;

      if (fields.Length != 2 || !double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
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

      string[] fields = line.Split(new char[] { ' ' }, 2);
      double result;

      if (fields.Length != 2 || !double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
      {
        throw new FormatException("Unexpected response to C query");
      }

      return result;
    }
    #endregion

    #region Protected members
    /// <see cref="UsbDriverBase.SetupSerialPort"/>
    protected override void SetupSerialPort()
    {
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

      // ENQ returns only two lines on this device, and the prompt is read straight after them.
      this.Port.ReadTo(UserPrompt);
    }
    #endregion
  }
}
