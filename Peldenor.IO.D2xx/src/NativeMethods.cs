/*
 * Declares the P/Invoke surface of the FTDI D2XX driver, together with the sequential-layout
 * structs those calls marshal. It covers device enumeration, opening and closing, port setup,
 * reads and writes, event notification and EEPROM access. Most calls take a SafeFtdiHandle
 * obtained from an FT_OpenEx overload, and every call except FT_W32_CloseHandle returns an
 * FTStatus cast directly from the native status. FT_EE_Read fills caller-supplied string buffers,
 * which InitializedProgramData provides. The FT_EEPROM_Read overloads instead take one FT_EEPROM_*
 * struct, its size and four StringBuilder buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// Holds all of the native methods we p-invoke into the FTDI D2XX
    /// library, and any other marshalled to/from unmanaged types.
    /// </summary>
    static class NativeMethods
    {
        #region Private Constants

        /// <summary>
        /// The library is resolved by the Windows DLL search on the first call into any of these
        /// methods; if it is missing, that call throws DllNotFoundException.
        /// </summary>
        private const string Ftd2xxDll = "ftd2xx.dll";
        #endregion

        #region Auxiliary Types

        /// <summary>
        /// The values are D2XX open-by flags; each FT_OpenEx overload below takes the argument its
        /// flag names.
        /// </summary>
        internal enum FtdiOpenExFlags
        {
            /// <summary>
            /// With this flag FT_OpenEx reads its first argument as an ANSI serial-number string,
            /// so it pairs with the string overload.
            /// </summary>
            FT_OPEN_BY_SERIAL_NUMBER = 0x01,
            /// <summary>
            /// With this flag the first argument is the uint location id, the value
            /// FT_GetDeviceInfoDetail reports as locId; it pairs with the uint overload.
            /// </summary>
            FT_OPEN_BY_LOCATION = 0x04
        }

        /// <summary>
        /// These are bit flags, so a device can report both bits at once, for example 0x3 for an
        /// opened high-speed device.
        /// </summary>
        [Flags]
        internal enum DeviceInfoFlags : uint
        {
            /// <summary>
            /// Set when the device is already open.
            /// </summary>
            FT_FLAGS_OPENED = 0x00000001,
            FT_FLAGS_HISPEED = 0x00000002
        };

        /// <summary>
        /// Event mask bits for FT_SetEventNotification.
        /// </summary>
        [Flags]
        internal enum FtdiEventStatus : uint
        {
            /// <summary>
            /// The only mask bit defined here: FT_SetEventNotification signals the given event when
            /// a character is received.
            /// </summary>
            FT_EVENT_RXCHAR = 0x00000001
        }

        /// <summary>
        /// The sequential layout mirrors FT_DEVICE_LIST_INFO_NODE field by field. The two strings
        /// are ByValTStr, so they are inline character arrays of 16 and 64 rather than pointers,
        /// and with no CharSet given they marshal as ANSI.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FTDeviceListInfoNode
        {
            /// <summary>
            /// Combination of FT_FLAGS flags,
            /// i.e. FT_FLAGS_OPENED, FT_FLAGS_HISPEED, etc.
            /// </summary>
            public DeviceInfoFlags flags;
            /// <summary>Type of USB device</summary>
            public FTDeviceType type;
            /// <summary>Vendor and Product IDs</summary>
            public uint id;
            /// <summary>Location ID where the device is connected</summary>
            public uint locId;
            /// <summary>Device serial number</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public String serialNumber;
            /// <summary>Device description</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String description;
            /// <summary>Handle of the device</summary>
            public IntPtr ftHandle;
        };

        /// <summary>
        /// FT_PROGRAM_DATA, for FT_EE_Read and FT_EE_Program. The driver reads the strings into
        /// the caller's buffers, so InitializedProgramData gives buffers of the documented sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct FtdiProgramData
        {
            public uint signature1;             // Header - must be 0x00000000
            public uint signature2;             // Header - must be 0xffffffff
            public uint version;                // Header - FT_PROGRAM_DATA version, 2 = FT232R extensions
            public ushort vendorId;
            public ushort productId;
            /// <summary>
            /// LPStr makes each string a pointer to an ANSI buffer. The marshaler allocates that
            /// buffer from the managed string on the way in, and after a ref call reads it back up
            /// to the first NUL.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string manufacturer;
            [MarshalAs(UnmanagedType.LPStr)] public string manufacturerId;
            [MarshalAs(UnmanagedType.LPStr)] public string description;
            [MarshalAs(UnmanagedType.LPStr)] public string serialNumber;
            public ushort maxPower;
            /// <summary>
            /// FtdiProgramData exposes no property for PnP, so this byte is left as the driver or
            /// InitializedProgramData set it.
            /// </summary>
            public ushort PnP;
            public ushort SelfPowered;
            public ushort RemoteWakeup;
            // Rev4 (FT232B) extensions
            public byte Rev4, IsoIn, IsoOut, PullDownEnable, SerNumEnable, USBVersionEnable;
            /// <summary>
            /// Every field from here to the end must keep its order and width, even when only
            /// FT232R fields are used. Sequential layout places each later field by the sizes of
            /// all the fields before it, and that includes the FT2232, FT2232H, FT4232H and FT232H
            /// groups.
            /// </summary>
            public ushort USBVersion;
            // Rev 5 (FT2232) extensions
            public byte Rev5, IsoInA, IsoInB, IsoOutA, IsoOutB, PullDownEnable5, SerNumEnable5, USBVersionEnable5;
            public ushort USBVersion5;
            public byte AIsHighCurrent, BIsHighCurrent, IFAIsFifo, IFAIsFifoTar, IFAIsFastSer, AIsVCP,
                IFBIsFifo, IFBIsFifoTar, IFBIsFastSer, BIsVCP;
            // Rev 6 (FT232R) extensions
            public byte UseExtOsc, HighDriveIOs, EndpointSize, PullDownEnableR, SerNumEnableR,
                InvertTXD, InvertRXD, InvertRTS, InvertCTS, InvertDTR, InvertDSR, InvertDCD, InvertRI;
            /// <summary>
            /// Typed as FT232RCBusOption; the enum's underlying type decides how many bytes each
            /// CBUS field takes in the layout.
            /// </summary>
            public FT232RCBusOption Cbus0, Cbus1, Cbus2, Cbus3, Cbus4;
            public byte RIsD2XX;
            // Rev 7 (FT2232H) extensions
            public byte PullDownEnable7, SerNumEnable7, ALSlowSlew, ALSchmittInput, ALDriveCurrent,
                AHSlowSlew, AHSchmittInput, AHDriveCurrent, BLSlowSlew, BLSchmittInput, BLDriveCurrent,
                BHSlowSlew, BHSchmittInput, BHDriveCurrent, IFAIsFifo7, IFAIsFifoTar7, IFAIsFastSer7, AIsVCP7,
                IFBIsFifo7, IFBIsFifoTar7, IFBIsFastSer7, BIsVCP7, PowerSaveEnable;
            // Rev 8 (FT4232H) extensions
            public byte PullDownEnable8, SerNumEnable8, ASlowSlew, ASchmittInput, ADriveCurrent,
                BSlowSlew, BSchmittInput, BDriveCurrent, CSlowSlew, CSchmittInput, CDriveCurrent,
                DSlowSlew, DSchmittInput, DDriveCurrent, ARIIsTXDEN, BRIIsTXDEN, CRIIsTXDEN, DRIIsTXDEN,
                AIsVCP8, BIsVCP8, CIsVCP8, DIsVCP8;
            // Rev 9 (FT232H) extensions
            public byte PullDownEnableH, SerNumEnableH, ACSlowSlewH, ACSchmittInputH, ACDriveCurrentH,
                ADSlowSlewH, ADSchmittInputH, ADDriveCurrentH, Cbus0H, Cbus1H, Cbus2H, Cbus3H, Cbus4H,
                Cbus5H, Cbus6H, Cbus7H, Cbus8H, Cbus9H, IsFifoH, IsFifoTarH, IsFastSerH, IsFT1248H,
                FT1248CpolH, FT1248LsbH, FT1248FlowControlH, IsVCPH, PowerSaveEnableH;
        }

        /// <summary>
        /// A program data structure with its header set and string buffers of 32, 16, 64 and 16
        /// characters for the driver to fill.
        /// </summary>
        internal static FtdiProgramData InitializedProgramData
        {
            get
            {
                // Because this is a property, every read builds a fresh struct, and a change to
                // one returned value never reaches the next.
                FtdiProgramData programData = new FtdiProgramData();
                programData.signature1 = 0x00000000;
                programData.signature2 = 0xFFFFFFFF;
                programData.version = 2;
                // The NUL characters carry no text; they only size the native ANSI buffer the
                // marshaler allocates, for example at least 32 bytes for the manufacturer.
                programData.manufacturer = new string('\0', 32);
                programData.manufacturerId = new string('\0', 16);
                programData.description = new string('\0', 64);
                programData.serialNumber = new string('\0', 16);
                return programData;
            }
        }

        /// <summary>
        /// FT_EEPROM_HEADER, the common part of every FT_EEPROM_* structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FtdiEepromHeader
        {
            /// <summary>
            /// deviceType leads the header, so every FT_EEPROM_* struct below starts with it as
            /// well.
            /// </summary>
            public FTDeviceType deviceType;
            public ushort vendorId;
            public ushort productId;
            /// <summary>
            /// U1 marshals this bool as one byte instead of the default four-byte Win32 BOOL, which
            /// keeps the later offsets in line with the one-byte native field.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)] public bool serialNumberEnable;
            public ushort maxPower;
            [MarshalAs(UnmanagedType.U1)] public bool selfPowered;
            [MarshalAs(UnmanagedType.U1)] public bool remoteWakeup;
            [MarshalAs(UnmanagedType.U1)] public bool pullDownEnable;
        }

        /// <summary>FT_EEPROM_232B.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FtdiEeprom232B
        {
            /// <summary>
            /// Nesting the header as the first field gives each FT_EEPROM_* struct the same leading
            /// bytes, so the header sits at offset 0 whichever struct is passed.
            /// </summary>
            public FtdiEepromHeader common;
        }

        /// <summary>FT_EEPROM_2232.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FtdiEeprom2232
        {
            public FtdiEepromHeader common;
            /// <summary>
            /// These flags are plain bytes rather than bools, so the raw stored values come back
            /// and the caller decides what nonzero means.
            /// </summary>
            public byte AIsHighCurrent, BIsHighCurrent, AIsFifo, AIsFifoTar, AIsFastSer, BIsFifo, BIsFifoTar,
                BIsFastSer, ADriverType, BDriverType;
        }

        /// <summary>FT_EEPROM_232R.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FtdiEeprom232R
        {
            public FtdiEepromHeader common;
            /// <summary>
            /// Unlike the program-data struct, these FT232R flags are U1 bools, so any stored
            /// nonzero byte reads back as true, not only 1.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)] public bool IsHighCurrent;
            [MarshalAs(UnmanagedType.U1)] public bool UseExtOsc;
            [MarshalAs(UnmanagedType.U1)] public bool InvertTXD;
            [MarshalAs(UnmanagedType.U1)] public bool InvertRXD;
            [MarshalAs(UnmanagedType.U1)] public bool InvertRTS;
            [MarshalAs(UnmanagedType.U1)] public bool InvertCTS;
            [MarshalAs(UnmanagedType.U1)] public bool InvertDTR;
            [MarshalAs(UnmanagedType.U1)] public bool InvertDSR;
            [MarshalAs(UnmanagedType.U1)] public bool InvertDCD;
            [MarshalAs(UnmanagedType.U1)] public bool InvertRI;
            /// <summary>
            /// Uses the same FT232RCBusOption type as the CBUS fields of the program-data struct.
            /// </summary>
            public FT232RCBusOption Cbus0, Cbus1, Cbus2, Cbus3, Cbus4;
            public byte DriverType;
        }

        /// <summary>FT_EEPROM_2232H.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FtdiEeprom2232H
        {
            public FtdiEepromHeader common;
            public byte ALSlowSlew, ALSchmittInput, ALDriveCurrent, AHSlowSlew, AHSchmittInput, AHDriveCurrent,
                BLSlowSlew, BLSchmittInput, BLDriveCurrent, BHSlowSlew, BHSchmittInput, BHDriveCurrent,
                AIsFifo, AIsFifoTar, AIsFastSer, BIsFifo, BIsFifoTar, BIsFastSer, PowerSaveEnable,
                ADriverType, BDriverType;
        }

        /// <summary>FT_EEPROM_4232H.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FtdiEeprom4232H
        {
            public FtdiEepromHeader common;
            public byte ASlowSlew, ASchmittInput, ADriveCurrent, BSlowSlew, BSchmittInput, BDriveCurrent,
                CSlowSlew, CSchmittInput, CDriveCurrent, DSlowSlew, DSchmittInput, DDriveCurrent,
                ARIIsTXDEN, BRIIsTXDEN, CRIIsTXDEN, DRIIsTXDEN, ADriverType, BDriverType, CDriverType, DDriverType;
        }

        /// <summary>FT_EEPROM_232H.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FtdiEeprom232H
        {
            public FtdiEepromHeader common;
            public byte ACSlowSlew, ACSchmittInput, ACDriveCurrent, ADSlowSlew, ADSchmittInput, ADDriveCurrent;
            /// <summary>
            /// The FT232H struct has ten CBUS fields, typed with their own FT232HCBusOption enum
            /// rather than the FT232R one.
            /// </summary>
            public FT232HCBusOption Cbus0, Cbus1, Cbus2, Cbus3, Cbus4, Cbus5, Cbus6, Cbus7, Cbus8, Cbus9;
            public byte FT1248Cpol, FT1248Lsb, FT1248FlowControl, IsFifo, IsFifoTar, IsFastSer, IsFT1248,
                PowerSaveEnable, DriverType;
        }

        /// <summary>FT_EEPROM_X_SERIES.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FtdiEepromXSeries
        {
            public FtdiEepromHeader common;
            public byte ACSlowSlew, ACSchmittInput, ACDriveCurrent, ADSlowSlew, ADSchmittInput, ADDriveCurrent;
            /// <summary>
            /// The X-series struct has seven CBUS fields, typed with FTXSeriesCBusOption.
            /// </summary>
            public FTXSeriesCBusOption Cbus0, Cbus1, Cbus2, Cbus3, Cbus4, Cbus5, Cbus6;
            public byte InvertTXD, InvertRXD, InvertRTS, InvertCTS, InvertDTR, InvertDSR, InvertDCD, InvertRI,
                BCDEnable, BCDForceCbusPWREN, BCDDisableSleep;
            /// <summary>
            /// A ushort and a uint sit between byte fields. The default sequential packing aligns
            /// them to their natural boundaries, which must match the packing of the native struct.
            /// </summary>
            public ushort I2CSlaveAddress;
            public uint I2CDeviceId;
            public byte I2CDisableSchmitt, FT1248Cpol, FT1248Lsb, FT1248FlowControl, RS485EchoSuppress,
                PowerSaveEnable, DriverType;
        }
        #endregion

        #region Native Methods
        /// <summary>
        /// The marshaler creates the out SafeFtdiHandle around the native FT_HANDLE; check the
        /// returned FTStatus before using the handle.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_OpenEx(
            uint locationId,
            NativeMethods.FtdiOpenExFlags flags,
            out SafeFtdiHandle handle); // FT_HANDLE is IntPtr

        /// <summary>
        /// CharSet.Ansi passes the serial number as an ANSI char pointer, the form the
        /// FT_OPEN_BY_SERIAL_NUMBER flag expects.
        /// </summary>
        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_OpenEx(
            string serialNumber,
            NativeMethods.FtdiOpenExFlags flags,
            out SafeFtdiHandle handle);

        /// <summary>
        /// Takes the raw IntPtr rather than a SafeFtdiHandle, so no later call may use the value it
        /// closes.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_Close(
            IntPtr ftdiHandle); // FT_HANDLE is IntPtr

        /// <summary>
        /// Returns a Win32 BOOL marshalled to bool rather than an FTStatus.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool FT_W32_CloseHandle(IntPtr ftdiHandle);

        /// <summary>
        /// Builds the driver's device list and reports its size. FT_GetDeviceInfoDetail indexes
        /// that list from 0 to numDevs - 1, so it is called after this.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_CreateDeviceInfoList(
            out uint numDevs);

        /// <summary>
        /// The two StringBuilders are filled in place, so each needs capacity for the text the
        /// driver writes: 16 for the serial number and 64 for the description, as in
        /// FTDeviceListInfoNode.
        /// </summary>
        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_GetDeviceInfoDetail(
            uint index,
            out DeviceInfoFlags flags,
            out FTDeviceType type,
            out uint id,
            out uint locId,
            StringBuilder serialNumber,
            StringBuilder description,
            out IntPtr ftHandle); // FT_HANDLE is IntPtr

        /// <summary>
        /// Reports the COM port number of the open device; the out value is meaningful only when
        /// the status is Ok.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_GetComPortNumber(SafeFtdiHandle ftHandle, out uint comPortNumber);

        /// <summary>
        /// One of the few calls here that needs no open device handle.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_GetLibraryVersion(out uint version);

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_GetDriverVersion(SafeFtdiHandle ftHandle, out uint version);

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_ResetDevice(SafeFtdiHandle ftHandle);

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_ResetPort(SafeFtdiHandle ftHandle);

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_CyclePort(SafeFtdiHandle ftHandle);

        /// <summary>
        /// The rate is passed as a plain number, for example 9600; the enum includes
        /// InvalidBaudRate for a rate the driver rejects.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_SetBaudRate(SafeFtdiHandle ftHandle, uint baudRate);

        /// <summary>
        /// Both timeouts are passed straight to the driver, which reads them as milliseconds.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_SetTimeouts(SafeFtdiHandle ftHandle, uint readTimeout, uint writeTimeout);

        /// <summary>
        /// The three enums marshal as their underlying integers, so their values must equal the
        /// D2XX word-length, stop-bit and parity constants.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_SetDataCharacteristics(SafeFtdiHandle ftHandle, FTWordLength wordLength, FTStopBits stopBits, FTParity parity);

        /// <summary>
        /// xOnChar and xOffChar are single bytes; they matter only when the flow-control mode uses
        /// XON/XOFF.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_SetFlowControl(SafeFtdiHandle ftHandle, FTFlowControl flowControl, byte xOnChar, byte xOffChar);

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_GetLatencyTimer(SafeFtdiHandle ftHandle, out byte latency);

        /// <summary>
        /// The latency timer is one byte for both the get and the set, so its value ranges from 0
        /// to 255.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_SetLatencyTimer(SafeFtdiHandle ftHandle, byte latency);

        /// <summary>
        /// Sizes of the USB IN and OUT transfers requested from the driver.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_SetUSBParameters(SafeFtdiHandle ftHandle, uint inTransferSize, uint outTransferSize);

        /// <summary>
        /// rxBytes is the number of received bytes waiting in the driver's queue, which makes it a
        /// useful bytesToRead for the next FT_Read.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_GetQueueStatusEx(SafeFtdiHandle ftHandle, out uint rxBytes); // DWORD

        /// <summary>
        /// The byte array is pinned for the call, and the driver writes into it directly.
        /// bytesToRead must not exceed buffer.Length, and bytesReturned can be less than asked for
        /// when the read timeout expires.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_Read(SafeFtdiHandle ftHandle, byte[] buffer, uint bytesToRead, out uint bytesReturned);

        /// <summary>
        /// bytesWritten can fall short of bytesToWrite, for example when a write timeout expires,
        /// so callers compare the two.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_Write(SafeFtdiHandle ftHandle, byte[] buffer, uint bytesToWrite, out uint bytesWritten);

        /// <summary>
        /// The driver signals eventHandle when an event in eventMask occurs; as a SafeHandle, the
        /// wait handle is kept alive for the duration of the call.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_SetEventNotification(SafeFtdiHandle ftHandle, FtdiEventStatus eventMask, SafeWaitHandle eventHandle);

        /// <summary>
        /// ref marshals the struct both ways: the header and the NUL-filled buffers go in, and the
        /// filled strings and fields come back into the caller's copy.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_EE_Read(SafeFtdiHandle ftHandle, ref FtdiProgramData programData);

        /// <summary>
        /// Writes the struct's current fields and strings to the EEPROM; the header must still hold
        /// the signature and version values noted on its fields.
        /// </summary>
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_EE_Program(SafeFtdiHandle ftHandle, ref FtdiProgramData programData);

        /// <summary>
        /// There is one overload per FT_EEPROM_* struct. eepromDataSize is the marshalled size of
        /// the struct passed, and the four StringBuilders receive the manufacturer, manufacturer
        /// id, description and serial number.
        /// </summary>
        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_EEPROM_Read(SafeFtdiHandle ftHandle, ref FtdiEeprom232B eepromData, uint eepromDataSize,
            StringBuilder manufacturer, StringBuilder manufacturerId, StringBuilder description, StringBuilder serialNumber);

        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_EEPROM_Read(SafeFtdiHandle ftHandle, ref FtdiEeprom2232 eepromData, uint eepromDataSize,
            StringBuilder manufacturer, StringBuilder manufacturerId, StringBuilder description, StringBuilder serialNumber);

        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_EEPROM_Read(SafeFtdiHandle ftHandle, ref FtdiEeprom232R eepromData, uint eepromDataSize,
            StringBuilder manufacturer, StringBuilder manufacturerId, StringBuilder description, StringBuilder serialNumber);

        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_EEPROM_Read(SafeFtdiHandle ftHandle, ref FtdiEeprom2232H eepromData, uint eepromDataSize,
            StringBuilder manufacturer, StringBuilder manufacturerId, StringBuilder description, StringBuilder serialNumber);

        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_EEPROM_Read(SafeFtdiHandle ftHandle, ref FtdiEeprom4232H eepromData, uint eepromDataSize,
            StringBuilder manufacturer, StringBuilder manufacturerId, StringBuilder description, StringBuilder serialNumber);

        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_EEPROM_Read(SafeFtdiHandle ftHandle, ref FtdiEeprom232H eepromData, uint eepromDataSize,
            StringBuilder manufacturer, StringBuilder manufacturerId, StringBuilder description, StringBuilder serialNumber);

        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_EEPROM_Read(SafeFtdiHandle ftHandle, ref FtdiEepromXSeries eepromData, uint eepromDataSize,
            StringBuilder manufacturer, StringBuilder manufacturerId, StringBuilder description, StringBuilder serialNumber);

        /// <summary>
        /// The only program overload here, for FT232R data; the four strings go in as ANSI text and
        /// nothing is written back into them.
        /// </summary>
        [DllImport(Ftd2xxDll, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_EEPROM_Program(SafeFtdiHandle ftHandle, ref FtdiEeprom232R eepromData, uint eepromDataSize,
            string manufacturer, string manufacturerId, string description, string serialNumber);
        #endregion
    };
}
