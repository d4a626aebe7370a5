using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Peldenor.IO.D2xx
{
	/// <summary>
	/// Stores information about the EEPROM attached to an FT232R device.
	/// </summary>
	public class FT232REeprom : FtdiEeprom
	{
		/// <summary>
		/// Holds the FT232R-specific settings. The header properties do not write to its common
		/// member, so read it only through Eeprom.
		/// </summary>
		private NativeMethods.FtdiEeprom232R eeprom;

		/// <summary>
		/// Initializes a new instance of the <see cref="FT232REeprom"/> class.
		/// </summary>
		public FT232REeprom()
			: base(FTDeviceType.Device232R)
		{
			this.eeprom = new NativeMethods.FtdiEeprom232R();
		}

		/// <summary>
		/// Initializes an instance of the <see cref="FT232REeprom"/> class
		/// </summary>
		/// <param name="eeprom">
		/// The native EEPROM structure.
		/// </param>
		/// <param name="manufacturer">The manufacturer.</param>
		/// <param name="manufacturerId">The manufacturer ID.</param>
		/// <param name="description">The device description.</param>
		/// <param name="serialNumber">The serial number.</param>
		internal FT232REeprom(
			NativeMethods.FtdiEeprom232R eeprom,
			string manufacturer,
			string manufacturerId,
			string description,
			string serialNumber)
			: base(eeprom.common, manufacturer, manufacturerId, description, serialNumber)
		{
			// The base class took eeprom.common as its header; the Eeprom getter writes that
			// header back into this field before returning it.
			this.eeprom = eeprom;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="FT232REeprom"/> class
		/// with the specified program data.
		/// </summary>
		/// <param name="programData">
		/// The native program data structure.
		/// </param>
		internal FT232REeprom(NativeMethods.FtdiProgramData programData)
			: base(FTDeviceType.Device232R)
		{
			// Assigns through the properties so their checks apply: a maxPower above 500 throws
			// ArgumentException here. Each flag counts as set only when it equals 1; any other
			// value reads as false.
			this.VendorId = programData.vendorId;
			this.ProductId = programData.productId;
			this.SerialNumberEnabled = programData.SerNumEnableR == 1;
			this.MaxPower = programData.maxPower;
			this.IsSelfPowered = programData.SelfPowered == 1;
			this.RemoteWakeupEnabled = programData.RemoteWakeup == 1;
			this.PullDownEnabled = programData.PullDownEnableR == 1;
			this.Manufacturer = programData.manufacturer;
			this.ManufacturerId = programData.manufacturerId;
			this.Description = programData.description;
			this.SerialNumber = programData.serialNumber;
			this.IsHighCurrent = programData.HighDriveIOs == 1;
			this.UseExternalOscillator = programData.UseExtOsc == 1;
			this.InvertClearToSend = programData.InvertCTS == 1;
			this.InvertCarrierDetect = programData.InvertDCD == 1;
			this.InvertDataSetReady = programData.InvertDSR == 1;
			this.InvertDataTerminalReady = programData.InvertDTR == 1;
			this.InvertRingIndicator = programData.InvertRI == 1;
			this.InvertRequestToSend = programData.InvertRTS == 1;
			this.InvertReceivedData = programData.InvertRXD == 1;
			this.InvertTransmittedData = programData.InvertTXD == 1;
			this.Cbus0MuxControl = programData.Cbus0;
			this.Cbus1MuxControl = programData.Cbus1;
			this.Cbus2MuxControl = programData.Cbus2;
			this.Cbus3MuxControl = programData.Cbus3;
			this.Cbus4MuxControl = programData.Cbus4;
			// Any value other than 1 selects the virtual COM port driver.
			this.DriverType = (programData.RIsD2XX == 1) ? FtdiDriverType.D2XX : FtdiDriverType.Vcp;
		}

		/// <summary>
		/// Gets or sets whether high current I/O is enabled for this device.
		/// </summary>
		public bool IsHighCurrent
		{
			get { return this.eeprom.IsHighCurrent; }
			set { this.eeprom.IsHighCurrent = value; }
		}

		/// <summary>
		/// Gets or sets whether the device uses an external oscillator.
		/// </summary>
		public bool UseExternalOscillator
		{
			get { return this.eeprom.UseExtOsc; }
			set { this.eeprom.UseExtOsc = value; }
		}

		/// <summary>
		/// Gets or sets whether the clear-to-send (CTS) signal is inverted.
		/// </summary>
		public bool InvertClearToSend
		{
			get { return this.eeprom.InvertCTS; }
			set { this.eeprom.InvertCTS = value; }
		}

		/// <summary>
		/// Gets or sets whether the carrier-detect (CD) signal is inverted.
		/// </summary>
		public bool InvertCarrierDetect
		{
			get { return this.eeprom.InvertDCD; }
			set { this.eeprom.InvertDCD = value; }
		}

		/// <summary>
		/// Gets or sets whether the data set ready (DSR) signal is inverted.
		/// </summary>
		public bool InvertDataSetReady
		{
			get { return this.eeprom.InvertDSR; }
			set { this.eeprom.InvertDSR = value; }
		}

		/// <summary>
		/// Gets or sets whether the data terminal ready (DTR) signal is
		/// inverted.
		/// </summary>
		public bool InvertDataTerminalReady
		{
			get { return this.eeprom.InvertDTR; }
			set { this.eeprom.InvertDTR = value; }
		}

		/// <summary>
		/// Gets or sets whether the ring indicator (RI) signal is inverted.
		/// </summary>
		public bool InvertRingIndicator
		{
			get { return this.eeprom.InvertRI; }
			set { this.eeprom.InvertRI = value; }
		}

		/// <summary>
		/// Gets or sets whether the request-to-send (RTS) signal is inverted.
		/// </summary>
		public bool InvertRequestToSend
		{
			get { return this.eeprom.InvertRTS; }
			set { this.eeprom.InvertRTS = value; }
		}

		/// <summary>
		/// Gets or sets whether the received data (RXD) is inverted.
		/// </summary>
		public bool InvertReceivedData
		{
			get { return this.eeprom.InvertRXD; }
			set { this.eeprom.InvertRXD = value; }
		}

		/// <summary>
		/// Gets or sets whether the transmitted data (TXD) is inverted.
		/// </summary>
		public bool InvertTransmittedData
		{
			get { return this.eeprom.InvertTXD; }
			set { this.eeprom.InvertTXD = value; }
		}

		/// <summary>
		/// Gets or sets the CBUS0 multiplexer mode.
		/// </summary>
		public FT232RCBusOption Cbus0MuxControl
		{
			get { return this.eeprom.Cbus0; }
			set { this.eeprom.Cbus0 = value; }
		}

		/// <summary>
		/// Gets or sets the CBUS1 multiplexer mode.
		/// </summary>
		public FT232RCBusOption Cbus1MuxControl
		{
			get { return this.eeprom.Cbus1; }
			set { this.eeprom.Cbus1 = value; }
		}

		/// <summary>
		/// Gets or sets the CBUS2 multiplexer mode.
		/// </summary>
		public FT232RCBusOption Cbus2MuxControl
		{
			get { return this.eeprom.Cbus2; }
			set { this.eeprom.Cbus2 = value; }
		}

		/// <summary>
		/// Gets or sets the CBUS3 multiplexer mode.
		/// </summary>
		public FT232RCBusOption Cbus3MuxControl
		{
			get { return this.eeprom.Cbus3; }
			set { this.eeprom.Cbus3 = value; }
		}

		/// <summary>
		/// Gets or sets the CBUS4 multiplexer mode.
		/// </summary>
		public FT232RCBusOption Cbus4MuxControl
		{
			get { return this.eeprom.Cbus4; }
			set { this.eeprom.Cbus4 = value; }
		}

		/// <summary>
		/// Gets or sets the driver type.
		/// </summary>
		public FtdiDriverType DriverType
		{
			// The driver type is kept as one byte. The getter casts it back without checking that
			// it is a defined FtdiDriverType value.
			get { return (FtdiDriverType)this.eeprom.DriverType; }
			set { this.eeprom.DriverType = (byte)value; }
		}

		/// <summary>
		/// Gets the native EEPROM structure.
		/// </summary>
		internal NativeMethods.FtdiEeprom232R Eeprom
		{
			get
			{
				// The header is copied in first because the base class properties write only to
				// their own header. Without this, the returned structure would carry the header as
				// it was at construction. The copy also stays in the field.
				this.eeprom.common = this.Common;
				return this.eeprom;
			}
		}

		/// <summary>
		/// Gets the program data from this EEPROM.  This information can be
		/// written to the device.
		/// </summary>
		/// <returns>
		/// The program data.
		/// </returns>
		public FtdiProgramData GetProgramData()
		{
			// Mirrors the program-data constructor field for field, so a setting added to one
			// should be added to the other, or it is lost on a read and write cycle.
			FtdiProgramData result = new FtdiProgramData();
			result.VendorId = this.VendorId;
			result.ProductId = this.ProductId;
			result.SerialNumberEnabled = this.SerialNumberEnabled;
			result.MaxPower = this.MaxPower;
			result.SelfPowered = this.IsSelfPowered;
			result.RemoteWakeup = this.RemoteWakeupEnabled;
			result.PullDownEnabled = this.PullDownEnabled;
			result.Manufacturer = this.Manufacturer;
			result.ManufacturerId = this.ManufacturerId;
			result.Description = this.Description;
			result.SerialNumber = this.SerialNumber;
			result.HighDriveIOs = this.IsHighCurrent;
			result.UseExternalOscillator = this.UseExternalOscillator;
			result.InvertCTS = this.InvertClearToSend;
			result.InvertDCD = this.InvertCarrierDetect;
			result.InvertDSR = this.InvertDataSetReady;
			result.InvertDTR = this.InvertDataTerminalReady;
			result.InvertRI = this.InvertRingIndicator;
			result.InvertRTS = this.InvertRequestToSend;
			result.InvertRXD = this.InvertReceivedData;
			result.InvertTXD = this.InvertTransmittedData;
			result.Cbus0 = this.Cbus0MuxControl;
			result.Cbus1 = this.Cbus1MuxControl;
			result.Cbus2 = this.Cbus2MuxControl;
			result.Cbus3 = this.Cbus3MuxControl;
			result.Cbus4 = this.Cbus4MuxControl;
			// True only for D2XX; any other driver type is written as not D2XX, which the
			// program-data constructor reads back as Vcp.
			result.RIsD2XX = (this.DriverType == FtdiDriverType.D2XX);
			return result;
		}
	}
}
