/*
 * Declares the Win32 user32 calls and the FTDI D2XX (ftd2xx.dll) calls that the wizard reaches
 * through P/Invoke, along with the constants and marshalled types they need. The window constants
 * serve WindowTitleBar, which grays the system-menu close item and toggles the title-bar help
 * button through the extended style. The D2XX calls return FTStatus codes; the device list is
 * built by FT_CreateDeviceInfoList and then read with FT_GetDeviceInfoList or
 * FT_GetDeviceInfoDetail.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Peldenor.UsbhInlineCalibrationWizard
{
	#region Enumerations
	/// <summary>
	/// Status codes returned by the D2XX driver.
	/// </summary>
    enum FTStatus : int
    {
        /// <summary>
        /// The numeric values follow the D2XX FT_STATUS codes because the enum is marshalled as an
        /// int, so reordering members would misread results; only Ok (0) means success.
        /// </summary>
        Ok = 0,
        InvalidHandle = 1,
        DeviceNotFound = 2,
        DeviceNotOpened = 3,
        IoError = 4,
        InsufficientResources = 5,
        InvalidParameter = 6,
        InvalidBaudRate = 7,
        DeviceNotOpenedForErase = 8,
        DeviceNotOpenedForWrite = 9,
        FailedToWriteDevice = 10,
        EepromReadFailed = 11,
        EepromWriteFailed = 12,
        EepromEraseFailed = 13,
        EepromNotPresent = 14,
        EepromNotProgrammed = 15,
        InvalidArguments = 16,
        NotSupported = 17,
        OtherError = 18,
        DeviceListNotReady = 19
    }

	#endregion

	#region Native Stuff
    static class NativeMethods
    {
        /// <summary>
        /// These names are resolved by the Windows DLL search at the first call, not at startup, so
        /// a missing ftd2xx.dll only fails when an FT_ method is first used.
        /// </summary>
        private const string FTD2XXDLL = "ftd2xx.dll";
        private const string USER32DLL = "user32.dll";
        /// <summary>
        /// MF_BYCOMMAND and MF_ENABLED are both zero, so OR-ing them changes nothing; an item is
        /// enabled simply by leaving out MF_GRAYED.
        /// </summary>
        internal const uint MF_BYCOMMAND = 0x00000000;

        internal const uint MF_GRAYED = 0x00000001;

        internal const uint MF_ENABLED = 0x00000000;

        /// <summary>
        /// WM_SYSCOMMAND keeps its low four wparam bits for system use, so WindowTitleBar masks
        /// wparam with 0xFFF0 before comparing it with SC_CLOSE or SC_CONTEXTHELP.
        /// </summary>
        internal const uint SC_CLOSE = 0xF060;

        internal const Int32 WM_SHOWWINDOW = 0x00000018;

        internal const Int32 WM_CLOSE = 0x10;

        /// <summary>
        /// This is an extended style, so it is read and written through GWL_EXSTYLE (-20), not
        /// GWL_STYLE.
        /// </summary>
        internal const uint WS_EX_CONTEXTHELP = 0x00000400;

        internal const uint WS_MINIMIZEBOX = 0x00020000;

        internal const uint WS_MAXIMIZEBOX = 0x00010000;

        internal const Int32 GWL_STYLE = -16;

        internal const Int32 GWL_EXSTYLE = -20;

        /// <summary>
        /// SWP_NOSIZE, SWP_NOMOVE and SWP_NOZORDER combine with SWP_FRAMECHANGED into 0x0027, which
        /// redraws the frame after a style change without moving, sizing or reordering the window.
        /// </summary>
        internal const Int32 SWP_NOSIZE = 0x0001;

        internal const Int32 SWP_NOMOVE = 0x0002;

        internal const Int32 SWP_NOZORDER = 0x0004;

        internal const Int32 SWP_FRAMECHANGED = 0x0020;

        internal const Int32 WM_SYSCOMMAND = 0x0112;

        internal const Int32 SC_CONTEXTHELP = 0xF180;

        /// <summary>
        /// With bRevert false this returns the handle of the window's own copy of the system menu,
        /// which can then be modified.
        /// </summary>
        [DllImport(USER32DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "GetSystemMenu")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, Boolean bRevert);

        [DllImport(USER32DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "EnableMenuItem")]
        internal static extern Boolean EnableMenuItem(IntPtr hMenu, UInt32 uIDEnableItem, UInt32 uEnable);

        /// <summary>
        /// The return is declared as uint so that the style constants can be combined with ~, &amp;
        /// and | without casts.
        /// </summary>
        [DllImport(USER32DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "GetWindowLong")]
        internal static extern uint GetWindowLong(IntPtr hwnd, Int32 index);

        [DllImport(USER32DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "SetWindowLong")]
        internal static extern Int32 SetWindowLong(IntPtr hwnd, Int32 index, uint newStyle);

        [DllImport(USER32DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "SetWindowPos")]
        internal static extern Boolean SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, Int32 x, Int32 y, Int32 width, Int32 height, uint flags);

        /// <summary>
        /// The first argument is read according to the flags; as a uint it fits
        /// FT_OPEN_BY_LOCATION. The opened handle comes back wrapped in SafeFtdiHandle.
        /// </summary>
        [DllImport (FTD2XXDLL, CharSet = CharSet.Ansi)]
        internal static extern FTStatus FT_OpenEx(uint locationId, FtdiOpenExFlags flags, out SafeFtdiHandle handle);

        [DllImport (FTD2XXDLL)]
        internal static extern FTStatus FT_Close(IntPtr ftdiHandle);

        /// <summary>
        /// Builds the driver's device list and reports how many entries it has; the node array
        /// passed to FT_GetDeviceInfoList must hold at least that many.
        /// </summary>
        [DllImport (FTD2XXDLL)]
        internal static extern FTStatus FT_CreateDeviceInfoList(out uint numDevs);

        [DllImport (FTD2XXDLL, CharSet = CharSet.Ansi)]
        [SuppressMessage(
            "Microsoft.Interoperability",
            "CA1415:DeclarePInvokesCorrectly",
            Justification = "Need this to compile with Microsoft's Static Analysis Tool")]
        internal static extern FTStatus FT_GetDeviceInfoList(FTDeviceListInfoNode[] nodes, out uint numDevs);

        /// <summary>
        /// The serialNumber and description builders need the capacity of the driver's fixed
        /// buffers, 16 and 64 characters, the sizes also used in FTDeviceListInfoNode.
        /// </summary>
        [DllImport (FTD2XXDLL, CharSet = CharSet.Ansi)]
        [SuppressMessage(
            "Microsoft.Interoperability",
            "CA1415:DeclarePInvokesCorrectly",
            Justification = "Need this to compile with Microsoft's Static Analysis Tool")]
        internal static extern FTStatus FT_GetDeviceInfoDetail(
            uint index, out DeviceInfoFlags flags,
            out FTDeviceType type, out uint id, out uint locId,
            StringBuilder serialNumber, StringBuilder description,
            out SafeFtdiHandle ftHandle);

        /// <summary>
        /// Needs a handle from FT_OpenEx and returns the virtual COM port number bound to that
        /// device.
        /// </summary>
        [DllImport (FTD2XXDLL, CharSet = CharSet.Ansi)]
        [SuppressMessage(
            "Microsoft.Interoperability",
            "CA1415:DeclarePInvokesCorrectly",
            Justification = "Need this to compile with Microsoft's Static Analysis Tool")]
        internal static extern FTStatus FT_GetComPortNumber (
            SafeFtdiHandle ftHandle, out uint comPortNumber);

        [Flags]
        internal enum DeviceInfoFlags : uint
        {
            /// <summary>
            /// Bits can combine, for example 0x3 means the device is both already opened and
            /// high-speed.
            /// </summary>
            FT_FLAGS_OPENED = 0x00000001,
            FT_FLAGS_HISPEED = 0x00000002
        }

        /// <summary>
        /// The field order and sizes must match the native list node, because the array is
        /// marshalled by value; ByValTStr with the Ansi charset gives fixed inline buffers, and
        /// ftHandle is pointer-sized.
        /// </summary>
        internal struct FTDeviceListInfoNode
        {
            // ReSharper disable once NotAccessedField.Local 
            // used by FT_GetDeviceInfoList()
            internal DeviceInfoFlags flags;
            internal FTDeviceType type;
            internal uint id;
            internal uint locId;
            [MarshalAs (UnmanagedType.ByValTStr, SizeConst = 16)]
            internal string serialNumber;
            [MarshalAs (UnmanagedType.ByValTStr, SizeConst = 64)]
            internal string description;
            internal IntPtr ftHandle;
        }

        internal enum FTDeviceType
        {
            /// <summary>
            /// The ordinals matter because the driver reports the type as a number: Bm is 0 and
            /// XSeries is 9.
            /// </summary>
            Bm,
            Am,
            Device100AX,
            Unknown,
            Device2232C,
            Device232R,
            Device2232H,
            Device4232H,
            Device232H,
            XSeries
        }

        internal enum FtdiOpenExFlags
        {
            FT_OPEN_BY_SERIAL_NUMBER = 0x00000001,
            FT_OPEN_BY_DESCRIPTION   = 0x00000002,
            FT_OPEN_BY_LOCATION      = 0x00000004
        }
    }
	#endregion
}
