/*
 * Declares the user32 entry points the desktop app calls directly: SetForegroundWindow, IsIconic
 * and ShowWindowAsync to raise a window, and GetSystemMenu with EnableMenuItem to grey or
 * re-enable the Close item of a window's system menu.
 */
using System;
using System.Runtime.InteropServices;

namespace Peldenor.Cake.Desktop
{
    /// <summary>
    /// user32 calls: bringing the running copy forward (App) and greying the system-menu Close
    /// item (WindowTitleBar).
    /// </summary>
    static class NativeMethods
    {
        private const string USER32DLL = "user32.dll";

        internal const uint MF_GRAYED = 0x00000001;

        internal const uint MF_ENABLED = 0x00000000;

        /// <summary>
        /// Command id of the Close item. Neither MF_ flag sets MF_BYPOSITION, so EnableMenuItem
        /// reads this as a command id, not a position.
        /// </summary>
        internal const uint SC_CLOSE = 0xF060;

        [DllImport(USER32DLL)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport(USER32DLL)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsIconic(IntPtr hWnd);

        [DllImport(USER32DLL)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// With bRevert false this returns the window's own copy of the system menu, which is the
        /// menu EnableMenuItem then changes.
        /// </summary>
        [DllImport(USER32DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "GetSystemMenu")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, Boolean bRevert);

        [DllImport(USER32DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "EnableMenuItem")]
        internal static extern Boolean EnableMenuItem(IntPtr hMenu, UInt32 uIDEnableItem, UInt32 uEnable);
    }
}
