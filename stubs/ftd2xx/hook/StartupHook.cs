// Part of the stand-in for FTDI's D2XX driver (stubs/ftd2xx): FT_SetEventNotification is handed a
// .NET wait handle, which no native code can set on Linux. This startup hook registers a managed
// callback with the stand-in, which calls it with the raw handle whenever bytes reach a device's
// receive queue.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

internal class StartupHook
{
    [DllImport("ftd2xx.dll")]
    private static extern unsafe void FT_StubSetNotify(delegate* unmanaged<IntPtr, void> notify);

    public static unsafe void Initialize()
    {
        try
        {
            FT_StubSetNotify(&Notify);
        }
        catch (DllNotFoundException)
        {
        }
    }

    [UnmanagedCallersOnly]
    private static void Notify(IntPtr raw)
    {
        try
        {
            using (var spare = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                SafeWaitHandle own = spare.SafeWaitHandle;
                spare.SafeWaitHandle = new SafeWaitHandle(raw, false);
                spare.Set();
                own.Dispose();
            }
        }
        catch (Exception)
        {
            // The handle was disposed meanwhile.
        }
    }
}
