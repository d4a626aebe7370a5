using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldenor.Products.Usb
{
    /// <summary>
    /// Holds all of the native methods we p-invoke into the FTDI D2XX
    /// library, and any other marshalled to/from unmanaged types.
    /// </summary>
    static class NativeMethods
    {
        #region Private Constants

        /// <summary>
        /// Resolved through the normal DLL search path when one of these methods is first called.
        /// </summary>
        private const string Ftd2xxDll = "ftd2xx.dll";
        #endregion

        #region Auxiliary Types

        /// <summary>
        /// The values are D2XX open-by flags. FT_OpenEx below passes a location id, so callers
        /// should use FT_OPEN_BY_LOCATION.
        /// </summary>
        internal enum FtdiOpenExFlags
        {
            FT_OPEN_BY_SERIAL_NUMBER = 0x01,
            FT_OPEN_BY_DESCRIPTION = 0x02,
            FT_OPEN_BY_LOCATION = 0x04
        }

        /// <summary>
        /// Bit flags, so a device can report both opened and high-speed.
        /// </summary>
        [Flags]
        internal enum DeviceInfoFlags : uint
        {
            FT_FLAGS_OPENED = 0x00000001,
            FT_FLAGS_HISPEED = 0x00000002
        };

        /// <summary>
        /// The numeric values must match the D2XX device type codes, because they are marshalled
        /// directly.
        /// </summary>
        internal enum FTDeviceType : int
        {
            /// <summary>type BM device </summary>
            Bm = 0,

            /// <summary>type AM device </summary>
            Am = 1,

            /// <summary>type 100AX device </summary>
            Device100AX = 2,

            /// <summary>Unknown </summary>
            Unknown = 3,

            /// <summary>type FT2232C device</summary>
            Device2232C = 4,

            /// <summary>type FT232R device</summary>
            Device232R = 5,

            /// <summary>type FT2232H device</summary>
            Device2232H = 6,

            /// <summary>type FT4232H device</summary>
            Device4232H = 7,

            /// <summary>type FT232H device</summary>
            Device232H = 8,

            /// <summary>type FT X Series device</summary>
            XSeries = 9
        }

        /// <summary>
        /// Field order and the fixed string sizes (16 and 64 chars) must match the native node
        /// layout.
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
        #endregion

        #region Native Methods
        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_OpenEx(
            uint locationId,
            NativeMethods.FtdiOpenExFlags flags,
            out SafeFtdiHandle handle); // FT_HANDLE is IntPtr

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_Close(
            IntPtr ftdiHandle); // FT_HANDLE is IntPtr

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_CreateDeviceInfoList(
            out uint numDevs);

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_GetDeviceInfoDetail(
            uint index,
            out DeviceInfoFlags flags,
            out FTDeviceType type,
            out uint id,
            out uint locId,
            StringBuilder serialNumber,
            StringBuilder description,
            out IntPtr ftHandle); // FT_HANDLE is IntPtr

        [DllImport(Ftd2xxDll)]
        internal static extern FTStatus FT_GetComPortNumber(SafeFtdiHandle ftHandle, out uint comPortNumber);
        #endregion
    };
}
