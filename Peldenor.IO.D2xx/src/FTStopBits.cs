namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// Specifies the number of stop bits to be used with a serial port.
    /// </summary>
    /// <remarks>
    /// This enumeration is a one-to-one mapping to the STOP BITS enumeration
    /// defined in the FTDI D2XX documentation.
    /// </remarks>
    public enum FTStopBits : byte
    {
        /// <summary>
        /// One stop bit.
        /// </summary>
        OneBit = 0x00,

        /// <summary>
        /// Two stop bits.
        /// </summary>
        TwoBits = 0x02
    }
}
