/*
 * Wraps an FTDI device handle so that the runtime closes it with FT_Close; both zero and -1 count
 * as no handle, and release succeeds only when FT_Close reports Ok.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;

namespace Peldenor.UsbhInlineCalibrationWizard
{
    internal class SafeFtdiHandle : SafeHandle
    {
        public SafeFtdiHandle()
            : base(IntPtr.Zero, true)
        {
        }

        public override bool IsInvalid
        {
            get { return (handle == IntPtr.Zero || (long)handle == -1L); }
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.FT_Close(handle) == FTStatus.Ok;
        }
    }
}
