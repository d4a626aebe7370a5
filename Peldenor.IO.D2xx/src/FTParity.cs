namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// The parity check method to be used with a serial port.
    /// </summary>
    /// <remarks>
    /// This enumeration is a one-to-one mapping to the PARITY enumeration
    /// defined in the FTDI D2XX documentation.
    /// </remarks>
    public enum FTParity : byte
    {
        /// <summary>
        /// No parity checking.
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Check if the number of 1 bits in the data and parity bits sum to an odd number.
        /// </summary>
        Odd = 0x01,

        /// <summary>
        /// Check if the number of 1 bits in the data and parity bits sum to an even number.
        /// </summary>
        Even = 0x02,

        /// <summary>
        /// Set the parity bit to 1.
        /// </summary>
        Mark = 0x03,

        /// <summary>
        /// Set the parity bit to 0.
        /// </summary>
        Space = 0x04
    }
}
