/*
 * Wraps the native FT_PROGRAM_DATA struct in a class whose properties read and write its FT232R
 * fields. Integers are narrowed to ushort, flags are stored as the bytes 1 and 0, and strings and
 * CBUS options pass through unchanged. A new instance starts from
 * NativeMethods.InitializedProgramData. The internal constructor and the ProgramData property let
 * the EEPROM code move the struct to and from the driver.
 */
using System;

namespace Peldenor.IO.D2xx
{
	/// <summary>
	/// The FT232R program data that FT_EE_Read returns and FT_EE_Program writes.
	/// </summary>
	public class FtdiProgramData
	{
		/// <summary>
		/// Each flag is stored as 1 or 0, which the FT232REeprom constructor reads back as true
		/// only when it equals 1.
		/// </summary>
		private NativeMethods.FtdiProgramData programData;

		/// <summary>
		/// Initializes a new instance of the <see cref="FtdiProgramData"/> class.
		/// </summary>
		public FtdiProgramData()
			: this(NativeMethods.InitializedProgramData)
		{
		}

		/// <summary>
		/// The struct is a value type, so this keeps its own copy; later changes to the caller's
		/// struct do not reach this instance.
		/// </summary>
		internal FtdiProgramData(NativeMethods.FtdiProgramData programData)
		{
			this.programData = programData;
		}

		public int VendorId
		{
			get { return this.programData.vendorId; }
			// Convert.ToUInt16 throws OverflowException outside 0 to 65535, for example 70000 or
			// -1, and the field keeps its old value.
			set { this.programData.vendorId = Convert.ToUInt16(value); }
		}

		public int ProductId
		{
			get { return this.programData.productId; }
			set { this.programData.productId = Convert.ToUInt16(value); }
		}

		public bool SerialNumberEnabled
		{
			get { return this.programData.SerNumEnableR == 1; }
			// Maps to the FT232R (Rev 6) SerNumEnableR byte, not to the Rev4 SerNumEnable byte or
			// the later SerNumEnable5, 7, 8 and H bytes.
			set { this.programData.SerNumEnableR = Flag(value); }
		}

		public int MaxPower
		{
			get { return this.programData.maxPower; }
			// Same narrowing as VendorId: a value outside the ushort range throws and leaves
			// maxPower unchanged.
			set { this.programData.maxPower = Convert.ToUInt16(value); }
		}

		public bool SelfPowered
		{
			get { return this.programData.SelfPowered == 1; }
			set { this.programData.SelfPowered = Flag(value); }
		}

		public bool RemoteWakeup
		{
			get { return this.programData.RemoteWakeup == 1; }
			set { this.programData.RemoteWakeup = Flag(value); }
		}

		public bool PullDownEnabled
		{
			get { return this.programData.PullDownEnableR == 1; }
			// Maps to the FT232R PullDownEnableR byte, in the same way that SerialNumberEnabled
			// uses SerNumEnableR.
			set { this.programData.PullDownEnableR = Flag(value); }
		}

		public string Manufacturer
		{
			// On an instance built by the public constructor, this returns 32 NUL characters until
			// a read or a set replaces it.
			get { return this.programData.manufacturer; }
			set { this.programData.manufacturer = value; }
		}

		public string ManufacturerId
		{
			get { return this.programData.manufacturerId; }
			set { this.programData.manufacturerId = value; }
		}

		public string Description
		{
			get { return this.programData.description; }
			set { this.programData.description = value; }
		}

		public string SerialNumber
		{
			get { return this.programData.serialNumber; }
			set { this.programData.serialNumber = value; }
		}

		public bool HighDriveIOs
		{
			get { return this.programData.HighDriveIOs == 1; }
			set { this.programData.HighDriveIOs = Flag(value); }
		}

		public bool UseExternalOscillator
		{
			get { return this.programData.UseExtOsc == 1; }
			set { this.programData.UseExtOsc = Flag(value); }
		}

		public bool InvertCTS
		{
			get { return this.programData.InvertCTS == 1; }
			set { this.programData.InvertCTS = Flag(value); }
		}

		public bool InvertDCD
		{
			get { return this.programData.InvertDCD == 1; }
			set { this.programData.InvertDCD = Flag(value); }
		}

		public bool InvertDSR
		{
			get { return this.programData.InvertDSR == 1; }
			set { this.programData.InvertDSR = Flag(value); }
		}

		public bool InvertDTR
		{
			get { return this.programData.InvertDTR == 1; }
			set { this.programData.InvertDTR = Flag(value); }
		}

		public bool InvertRI
		{
			get { return this.programData.InvertRI == 1; }
			set { this.programData.InvertRI = Flag(value); }
		}

		public bool InvertRTS
		{
			get { return this.programData.InvertRTS == 1; }
			set { this.programData.InvertRTS = Flag(value); }
		}

		public bool InvertRXD
		{
			get { return this.programData.InvertRXD == 1; }
			set { this.programData.InvertRXD = Flag(value); }
		}

		public bool InvertTXD
		{
			get { return this.programData.InvertTXD == 1; }
			set { this.programData.InvertTXD = Flag(value); }
		}

		public FT232RCBusOption Cbus0
		{
			// The enum value is stored as is; nothing limits it to defined FT232RCBusOption
			// members.
			get { return this.programData.Cbus0; }
			set { this.programData.Cbus0 = value; }
		}

		public FT232RCBusOption Cbus1
		{
			get { return this.programData.Cbus1; }
			set { this.programData.Cbus1 = value; }
		}

		public FT232RCBusOption Cbus2
		{
			get { return this.programData.Cbus2; }
			set { this.programData.Cbus2 = value; }
		}

		public FT232RCBusOption Cbus3
		{
			get { return this.programData.Cbus3; }
			set { this.programData.Cbus3 = value; }
		}

		public FT232RCBusOption Cbus4
		{
			get { return this.programData.Cbus4; }
			set { this.programData.Cbus4 = value; }
		}

		public bool RIsD2XX
		{
			get { return this.programData.RIsD2XX == 1; }
			set { this.programData.RIsD2XX = Flag(value); }
		}

		/// <summary>
		/// Gets the native program data structure.
		/// </summary>
		internal NativeMethods.FtdiProgramData ProgramData
		{
			// Returns a copy of the struct. A change made to that copy reaches a wrapper only if
			// the copy is passed back through the internal constructor.
			get { return this.programData; }
		}

		private static byte Flag(bool value)
		{
			// Maps true to 1 and false to 0, the only values the getters compare against.
			return (byte)(value ? 1 : 0);
		}
	}
}
