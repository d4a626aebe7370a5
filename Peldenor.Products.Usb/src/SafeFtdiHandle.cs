/*
 * Wraps an FTDI device handle so that FT_Close releases it on dispose or finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace Peldenor.Products.Usb
{
  internal class SafeFtdiHandle : SafeHandle
  {
    public SafeFtdiHandle()
      : base(IntPtr.Zero, true)
    {
    }

    public override bool IsInvalid
    {
      // Zero and -1 both count as invalid, so SafeHandle never passes either to ReleaseHandle.
      get { return this.handle == IntPtr.Zero || this.handle.ToInt64() == -1; }
    }

    protected override bool ReleaseHandle()
    {
      return NativeMethods.FT_Close(this.handle) == FTStatus.Ok;
    }
  }
}
