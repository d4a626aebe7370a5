/*
 * Status codes returned by the native D2XX calls in NativeMethods. Members take implicit values
 * from zero upward, so reordering them would change which native result each name matches.
 */
namespace Peldenor.Products.Usb
{
    internal enum FTStatus
    {
        Ok,
        InvalidHandle,
        DeviceNotFound,
        DeviceNotOpened,
        IoError,
        InsufficientResources,
        InvalidParameter,
        InvalidBaudRate,
        DeviceNotOpenedForErase,
        DeviceNotOpenedForWrite,
        FailedToWriteDevice,
        EepromReadFailed,
        EepromWriteFailed,
        EepromEraseFailed,
        EepromNotPresent,
        EepromNotProgrammed,
        InvalidArguments,
        NotSupported,
        OtherError,
        DeviceListNotReady
    };
}
