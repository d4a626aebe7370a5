namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// The FTDI driver to use with the devices.
    /// </summary>
    public enum FtdiDriverType : byte
    {
        /// <summary>
        /// The D2XX direct driver.
        /// </summary>
        D2XX = 0x00,
        
        /// <summary>
        /// Virtual COM port.
        /// </summary>
        Vcp = 0x01
    }
}
