namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// Specifies the word length to be used with a serial port.
    /// </summary>
    /// <remarks>
    /// This enumeration is a one-to-one mapping to the BITS PER WORD enumeration
    /// defined in the FTDI D2XX documentation.
    /// </remarks>
    public enum FTWordLength : byte
    {
        /// <summary>
        /// Use a 7-bit word size.
        /// </summary>
        SevenBits = 0x07,

        /// <summary>
        /// Use an 8-bit word size.
        /// </summary>
        EightBits = 0x08
    }
}
