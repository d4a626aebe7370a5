namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// The types of options supported by the CBus lines of an FT232H device.
    /// </summary>
    /// <remarks>
    /// This enumeration is a one-to-one mapping to the CD2XX OPTIONS enumeration
    /// defined in the FTDI D2XX documentation.
    /// </remarks>
    public enum FT232HCBusOption : byte
    {
        /// <summary>
        /// Tristate the CBus lines.
        /// </summary>
        Tristate = 0x00,

        /// <summary>
        /// Set the CBus lines to control the transmit LED.
        /// </summary>
        TxLed = 0x01,
        
        /// <summary>
        /// Set the CBus lines to control the receive LED.
        /// </summary>
        RxLed = 0x02,

        /// <summary>
        /// Set the CBus lines to control the transmit/receive LED.
        /// </summary>
        TxRxLed = 0x03,

        /// <summary>
        /// Set the CBus lines to control the power enable.
        /// </summary>
        PowerEnable = 0x04,

        /// <summary>
        /// Set the CBus lines to control the driver sleep output.
        /// </summary>
        Sleep = 0x05,

        /// <summary>
        /// Set the CBus lines to drive low.
        /// </summary>
        DrivePinLogic0 = 0x06,

        /// <summary>
        /// Set the CBus lines to drive high.
        /// </summary>
        DrivePinLogic1 = 0x07,

        /// <summary>
        /// Set the CBus lines to MPSSE IO mode.
        /// </summary>
        IoMode = 0x08,

        /// <summary>
        /// Set the CBus lines to control the transmit data enable.
        /// </summary>
        TxDataEnable = 0x09,

        /// <summary>
        /// Set the CBus lines to drive a 30MHz clock output.
        /// </summary>
        Clock30MHz = 0x0A,

        /// <summary>
        /// Set the CBus lines to drive a 15MHz clock output.
        /// </summary>
        Clock15MHz = 0x0B,

        /// <summary>
        /// Set the CBus lines to drive a 7.5MHz clock output.
        /// </summary>
        Clock75MHz = 0x0C
    }
}
