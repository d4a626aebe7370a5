using System;

namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// The flow control to be used with a serial port.
    /// </summary>
    /// <remarks>
    /// This enumeration is a one-to-one mapping to the FLOW CONTROL enumeration
    /// defined in the FTDI D2XX documentation.
    /// </remarks>
    [Flags]
    public enum FTFlowControl : short
    {
        /// <summary>
        /// No flow control.
        /// </summary>
        None = 0x0000,

        /// <summary>
        /// Use RTS/CTS flow control.
        /// </summary>
        RtsCts = 0x0100,

        /// <summary>
        /// Use DTR/DSR flow control.
        /// </summary>        
        DtrDsr = 0x0200,

        /// <summary>
        /// Use XON/XOFF flow control.
        /// </summary>
        XonXoff = 0x0400,
    }
}
