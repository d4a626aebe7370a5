/*
 * Base for USB sensors driven through an FTDI D2xx device: subclasses configure the device in
 * SetupDevice and read it in GetMeasurement, while this class opens, closes and disposes it. Port
 * name and latency timer are read from the open device on first use and cached, so they need a
 * successful Initialize first. Identifier joins the subclass's IdentifierPrefix to the device
 * serial number.
 */
using Peldenor.IO.D2xx;
namespace Peldenor.Cake.Sensors.Usb {
    using System;
    using System.IO.Ports;

    using Peldenor.IO.D2xx;
    using Peldenor.Cake.Measures;

    public abstract class UsbSensorBaseD2xx : IUsbSensor, IDisposable {
        private FtdiDevice device;
        /// <summary>
        /// Once read, the cached port name is kept across later closes and reopens.
        /// </summary>
        private string portname;

        private byte? latencyTimer;

        protected UsbSensorBaseD2xx(FtdiDeviceInfo deviceInfo) {
            this.device = new FtdiDevice();
            this.Device.DeviceInfo = deviceInfo;
        }

        #region IUsbSensor
        public virtual bool IsInitialized { get { return this.Device.IsOpen; } }

        public virtual string UsbDescription { get { return this.device.DeviceInfo.Description; } }
        public virtual string UsbSerialNumber { get { return this.device.DeviceInfo.SerialNumber; } }

        public string PortName {
            get {
                if (String.IsNullOrEmpty(this.portname)) {
                    if (!this.IsInitialized) { throw new InvalidOperationException("Sensor must be initialized to read the assigned COM port"); }
                    // The device is queried only while the cache is null or empty.
                    this.portname = this.Device.PortName;
                }
                return this.portname;
            }
        }

        public byte LatencyTimeout {
            get {
                if (!this.latencyTimer.HasValue) {
                    if (!this.IsInitialized) { throw new InvalidOperationException("Sensor must be initialized to read the latency timer value"); }
                    this.latencyTimer = this.Device.LatencyTimer;
                }
                return this.latencyTimer.Value;
            }
            set {
                if (!this.IsInitialized) { throw new InvalidOperationException("Sensor must be initialized to set the latency timer value"); }
                this.Device.LatencyTimer = value;
                // The value is read back after the write, so the cache holds what the device
                // reports rather than what was requested.
                this.latencyTimer = this.Device.LatencyTimer;
            }
        }
        #endregion


        public abstract Measurement GetMeasurement();

        #region ISensor
        public virtual string Identifier {
            // For example, prefix "PX409" and serial "A1B2" give "PX409;A1B2"; a null prefix gives
            // ";A1B2".
            get { return this.IdentifierPrefix + ";" + this.device.DeviceInfo.SerialNumber; }
        }
        #endregion

        protected FtdiDevice Device { get { return this.device; } }
        protected string IdentifierPrefix { get; set; }

        protected abstract void SetupDevice();

        public virtual void Initialize() {
            try {
                // SetupDevice runs before each open, and calling Initialize on an already open
                // device does nothing.
                if (!this.Device.IsOpen) {
                    this.SetupDevice();
                    this.Device.Open();
                }
            }
            catch(Peldenor.IO.D2xx.FtdiException ex) {
                // FTDI errors are rethrown as SensorException with the original as inner
                // exception; other exception types pass through unchanged.
                throw new SensorException("Error initializing sensor", ex);
            }
        }
        public virtual void Close() {
            // Closing a device that is already closed does nothing.
            if (this.Device.IsOpen) { this.Device.Close(); }
        }

        #region IDispose
        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Subclasses override this to release their own resources; the device is disposed only on
        /// the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                this.Device.Dispose();
            }
        }
        #endregion
    }
}
