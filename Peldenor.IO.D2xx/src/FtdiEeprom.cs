using System;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Peldenor.IO.D2xx
{
	/// <summary>
	/// Stores information about the EEPROM attached to a device.
	/// </summary>
	public abstract class FtdiEeprom
	{
		/// <summary>
		/// Holds the header settings shared by all device types. Derived classes keep their own
		/// native structure and must copy this header into it before handing it out.
		/// </summary>
		private NativeMethods.FtdiEepromHeader common;
		private string manufacturer;
		private string manufacturerId;
		private string description;
		private string serialNumber;

		/// <summary>
		/// Initializes an instance of the <see cref="FtdiEeprom"/> class with
		/// the specified information.
		/// </summary>
		internal FtdiEeprom(
			NativeMethods.FtdiEepromHeader common,
			string manufacturer,
			string manufacturerId,
			string description,
			string serialNumber)
		{
			this.common = common;
			this.manufacturer = manufacturer;
			this.manufacturerId = manufacturerId;
			this.description = description;
			this.serialNumber = serialNumber;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtdiEeprom"/> class.
		/// </summary>
		/// <param name="deviceType">The type of device.</param>
		protected FtdiEeprom(FTDeviceType deviceType)
		{
			// The device type is set only here and in the internal constructor and has no public
			// setter, so each derived class passes its own.
			this.common = new NativeMethods.FtdiEepromHeader();
			this.common.deviceType = deviceType;
		}

		/// <summary>
		/// Gets or sets the vendor ID.
		/// </summary>
		public int VendorId
		{
			get { return this.common.vendorId; }
			// Convert.ToUInt16 throws OverflowException for values below 0 or above 65535; no
			// other check is made.
			set { this.common.vendorId = Convert.ToUInt16(value); }
		}

		/// <summary>
		/// Gets or sets the product ID.
		/// </summary>
		public int ProductId
		{
			get { return this.common.productId; }
			set { this.common.productId = Convert.ToUInt16(value); }
		}

		/// <summary>
		/// Gets or sets whether the serial number is enabled for this device.
		/// </summary>
		public bool SerialNumberEnabled
		{
			get { return this.common.serialNumberEnable; }
			set { this.common.serialNumberEnable = value; }
		}

		/// <summary>
		/// Gets or sets the maximum power draw for this device.  Valid values
		/// range from 0 to 500 mA.
		/// </summary>
		public int MaxPower
		{
			get { return this.common.maxPower; }

			set
			{
				// Checked before conversion so an out-of-range value raises ArgumentException
				// instead of being stored; 500 is kept, 501 is rejected.
				if (value < 0 || value > 500)
				{
					throw new ArgumentException(
						"value must be between 0 and 500 inclusive",
						"value");
				}

				this.common.maxPower = Convert.ToUInt16(value);
			}
		}

		/// <summary>
		/// Gets or sets whether the device is self-powered.
		/// </summary>
		public bool IsSelfPowered
		{
			get { return this.common.selfPowered; }
			set { this.common.selfPowered = value; }
		}

		/// <summary>
		/// Gets or sets whether remote wakeup is enabled.
		/// </summary>
		public bool RemoteWakeupEnabled
		{
			get { return this.common.remoteWakeup; }
			set { this.common.remoteWakeup = value; }
		}

		/// <summary>
		/// Gets or sets whether pull-down is enabled for this device.
		/// </summary>
		public bool PullDownEnabled
		{
			get { return this.common.pullDownEnable; }
			set { this.common.pullDownEnable = value; }
		}

		/// <summary>
		/// Gets or sets the manufacturer.
		/// </summary>
		public string Manufacturer
		{
			// The name strings are stored as given, including null; no length or content check is
			// made here.
			get { return this.manufacturer; }
			set { this.manufacturer = value; }
		}

		/// <summary>
		/// Gets or sets the manufacturer ID.
		/// </summary>
		public string ManufacturerId
		{
			get { return this.manufacturerId; }
			set { this.manufacturerId = value; }
		}

		/// <summary>
		/// Gets or sets the device description.
		/// </summary>
		public string Description
		{
			get { return this.description; }
			set { this.description = value; }
		}

		/// <summary>
		/// Gets or sets the serial number.
		/// </summary>
		public string SerialNumber
		{
			get { return this.serialNumber; }
			set { this.serialNumber = value; }
		}

		/// <summary>
		/// Gets the EEPROM header information.
		/// </summary>
		internal NativeMethods.FtdiEepromHeader Common
		{
			get { return this.common; }
		}
	}
}
