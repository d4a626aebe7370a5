namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// Status codes returned by the D2XX driver.
    /// </summary>
    /// <remarks>
    /// Values follow the D2XX FT_STATUS codes in order, so they cast straight from the native
    /// return value.
    /// </remarks>
    public enum FTStatus
    {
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
}
