namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// The type of FT device used by an FTDI driver.
    /// </summary>
    /// <remarks>
    /// This enumeration is a one-to-one mapping to the FT_DEVICES enumeration
    /// defined in the FTDI D2XX documentation.
    /// </remarks>
    public enum FTDeviceType
    {
        /// <summary>
        /// A BM series device.
        /// </summary>
        Bm,
        
        /// <summary>
        /// An AM series device.
        /// </summary>
        Am,

        /// <summary>
        /// An FT8U100AX device.
        /// </summary>
        Device100AX,

        /// <summary>
        /// An unknown device type.
        /// </summary>
        Unknown,

        /// <summary>
        /// An FT2232C device.
        /// </summary>
        Device2232C,

        /// <summary>
        /// An FT232R device.
        /// </summary>
        Device232R,

        /// <summary>
        /// An FT2232H device.
        /// </summary>
        Device2232H,

        /// <summary>
        /// An FT4232H device.
        /// </summary>
        Device4232H,

        /// <summary>
        /// An FT232H device.
        /// </summary>
        Device232H,

        /// <summary>
        /// An X-Series device.
        /// </summary>
        XSeries
    }
}
