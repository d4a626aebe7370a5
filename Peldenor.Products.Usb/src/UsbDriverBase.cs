using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace Peldenor.Products.Usb
{
  /// <summary>
  /// Provides base functionality for USB-class Peldenor products.
  /// </summary>
  public abstract class UsbDriverBase : IDisposable
  {
    #region Protected members
    /// <summary>
    /// Performs device-specific <see cref="Port"/> setup.
    /// </summary>
    protected abstract void SetupSerialPort();
    #endregion

    #region Instance data
    private string usbDescription;
    private string usbSerialNumber;

    private SerialPort port;
    #endregion

    #region Construction/destruction
    /// <summary>
    /// Initializes a new instance of the <see cref="UsbDriverBase"/> class.
    /// </summary>
    public UsbDriverBase()
    {
      // Every derived driver shares this one port, and the 1500 ms timeouts apply to all of its
      // reads and writes unless a driver changes them for a single exchange.
      this.port = new SerialPort();
      this.port.ReadTimeout = 1500;
      this.port.WriteTimeout = 1500;
    }

    /// <summary>
    /// Releases unmanaged resources and performs other cleanup operations before the
    /// <see cref="UsbDriverBase"/> is reclaimed by garbage collection.
    /// </summary>
    ~UsbDriverBase()
    {
      // The finalizer passes false, so the port is never disposed from it. Only an explicit
      // Dispose call releases the port.
      this.Dispose(false);
    }
    #endregion

    #region Public interface
    /// <summary>
    /// Gets a value indicating whether this instance has been initialized.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance has been initialized; otherwise, <c>false</c>.
    /// </value>
    public bool IsInitialized
    {
      // This reports whether the port is open. If a device query throws during Initialize, the
      // port is closed again and this returns false.
      get { return this.port.IsOpen; }
    }

    /// <summary>
    /// Gets the USB/serial port object representing the underlying connection to the device.
    /// </summary>
    /// <value>
    /// A <see cref="SerialPort"/> object.
    /// </value>
    public SerialPort Port
    {
      get { return this.port; }
    }

    /// <summary>
    /// Gets the device type description, expressed as a USB descriptor.
    /// </summary>
    /// <value>The USB description.</value>
    public string UsbDescription
    {
      get { return this.usbDescription; }
    }

    /// <summary>
    /// Gets the device serial number, expressed as a USB descriptor.
    /// </summary>
    /// <value>The USB serial number.</value>
    public string UsbSerialNumber
    {
      get { return this.usbSerialNumber; }
    }

    /// <summary>
    /// Gets the device serial number.
    /// </summary>
    /// <value>The device serial number.</value>
    public virtual string SerialNumber
    {
      get { return this.UsbSerialNumber; }
    }

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    public void Initialize()
    {
      // Port settings must be applied before Open, and the device queries need an open port, so
      // these three calls must stay in this order.
      this.SetupSerialPort();
      this.port.Open();
      try
      {
        this.InitializeDevice();
      }
      catch
      {
        this.port.Close();
        throw;
      }
    }

    /// <summary>
    /// Initializes this instance of connecting to the specified port.
    /// </summary>
    /// <param name="portName">Name of the port.</param>
    public void Initialize(string portName)
    {
      // Assigning PortName while the port is open makes SerialPort throw, so call this overload
      // only on a closed instance.
      this.Port.PortName = portName;
      this.Initialize();
    }

    /// <summary>
    /// Closes this instance.
    /// </summary>
    public void Close()
    {
      // Device-specific closing runs first, while the port is still open and able to carry any
      // final commands.
      this.CloseDevice();
      this.port.Close();
    }

    /// <see cref="IDisposable.Dispose"/>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    internal static IEnumerable<T> DetectDevices<T>(string usbDescription) where T: UsbDriverBase
    {
      NativeMethods.FTDeviceListInfoNode[] nodes;
      StringBuilder serialNumber, description;
      uint ftdiDeviceCount;

      // The FTDI list is snapshotted here, so the count and the per-index details below describe
      // the same set of devices.
      NativeMethods.FT_CreateDeviceInfoList(out ftdiDeviceCount);

      nodes = new NativeMethods.FTDeviceListInfoNode[ftdiDeviceCount];
      // These capacities are the buffer sizes handed to the native call for the serial number and
      // the description.
      serialNumber = new StringBuilder(16);
      description = new StringBuilder(64);

      // The two builders are reused on every pass. Each node copies their text only when the
      // device is not already open.
      for (uint i = 0; i < ftdiDeviceCount; i++)
      {
        NativeMethods.FT_GetDeviceInfoDetail(i, out nodes[i].flags, out nodes[i].type, out nodes[i].id, out nodes[i].locId, serialNumber, description, out nodes[i].ftHandle);

        // A device that another process has already opened keeps null strings, so it can never
        // match a description below and is skipped.
        if ((nodes[i].flags & NativeMethods.DeviceInfoFlags.FT_FLAGS_OPENED) == 0)
        {
          nodes[i].serialNumber = serialNumber.ToString();
          nodes[i].description = description.ToString();
        }
      }

      // Detection is lazy, so nothing below runs until the caller enumerates the result. Each
      // match opens the device only long enough to read its COM number.
      foreach (NativeMethods.FTDeviceListInfoNode node in nodes)
      {
        if (node.description == usbDescription)
        {
          SafeFtdiHandle device;

          NativeMethods.FT_OpenEx(node.locId, NativeMethods.FtdiOpenExFlags.FT_OPEN_BY_LOCATION, out device);

          // The FTDI handle is released before the instance is returned: the instance reaches the
          // device only through its COM port, which stays busy while the handle is open.
          using (device)
          {
            uint portNumber;

            NativeMethods.FT_GetComPortNumber(device, out portNumber);

            // The constraint does not enforce it, but T needs a public parameterless constructor
            // for this call to work.
            T instance = (T)Activator.CreateInstance(typeof(T));
            instance.usbDescription = node.description;
            instance.usbSerialNumber = node.serialNumber;
            // The port is named from the number FTDI reports. For example, 7 gives "COM7".
            instance.port.PortName = string.Format("COM{0}", portNumber);

            device.Dispose();
            yield return instance;
          }
        }
      }
    }
    #endregion

    #region Protected members
    /// <summary>
    /// Returns an <see cref="InvalidOperationException"/> that signals that this <see cref="UsbDriverBase"/> must be initialized in order to perform the intended operation.
    /// </summary>
    /// <returns>
    /// An <see cref="InvalidOperationException"/>.
    /// </returns>
    protected static InvalidOperationException MustBeInitializedException()
    {
      return new InvalidOperationException("device must be initialized");
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The port is disposed only on an explicit Dispose, never from the finalizer path.
        this.port.Dispose();
      }
    }

    /// <summary>
    /// Performs device-specific initialization.
    /// </summary>
    protected virtual void InitializeDevice()
    {
    }

    /// <summary>
    /// Performs device-specific closing.
    /// </summary>
    protected virtual void CloseDevice()
    {
    }
    #endregion
  }
}
