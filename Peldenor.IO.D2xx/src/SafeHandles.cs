using System;
using System.Runtime.InteropServices;

namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// Safe handle wrapper to aid in correct exception handling and to prevent resource leaks.
    /// </summary>
    internal class SafeFtdiHandle : SafeHandle
    {
        /// <summary>
        /// Starts as IntPtr.Zero, so IsInvalid holds until the native open fills the handle.
        /// </summary>
        public SafeFtdiHandle() : base(IntPtr.Zero, true)
        {
        }

        public override bool IsInvalid
        {
            get
            {
                //  The handle is invalid when it is NULL or -1
                return (handle == IntPtr.Zero || handle.ToInt64() == -1);
            }
        }

        protected override bool ReleaseHandle()
        {
            // Returning false when FT_Close fails tells the runtime the release failed; the handle
            // is still treated as released and is never closed twice.
            return (NativeMethods.FT_Close(handle) == FTStatus.Ok);
        }
    }

    /// <summary>
    /// Safe handle wrapper to aid in correct exception handling and to prevent resource leaks.
    /// </summary>
    internal class SafeWin32FtdiHandle : SafeHandle
    {
        public SafeWin32FtdiHandle() : base(IntPtr.Zero, true)
        {
        }

        public override bool IsInvalid
        {
            get
            {
                //  The handle is invalid when it is NULL or -1
                return (handle == IntPtr.Zero || handle.ToInt64() == -1);
            }
        }

        protected override bool ReleaseHandle()
        {
            // Handles from the Win32-style open must be closed with FT_W32_CloseHandle, not
            // FT_Close.
            return NativeMethods.FT_W32_CloseHandle(handle);
        }
    }
}
