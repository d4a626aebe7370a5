namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// The types of options supported by the CBus lines of an FT232R device.
    /// </summary>
    /// <remarks>
    /// This enumeration is a one-to-one mapping to the CD2XX OPTIONS enumeration
    /// defined in the FTDI D2XX documentation.
    /// </remarks>
    public enum FT232RCBusOption : byte
    {
        /// <summary>
        /// Set the CBus lines to control the transmit data enable.
        /// </summary>
        TxDataEnable = 0x00,
        
        /// <summary>
        /// Set the CBus lines to control the power output.
        /// </summary>
        PowerOn = 0x01,

        /// <summary>
        /// Set the CBus lines to control the receive LED.
        /// </summary>
        RxLed = 0x02,

        /// <summary>
        /// Set the CBus lines to control the transmit LED.
        /// </summary>
        TxLed = 0x03,

        /// <summary>
        /// Set the CBus lines to control the transmit/receive LED.
        /// </summary>
        TxRxLed = 0x04,

        /// <summary>
        /// Set the CBus lines to control the driver sleep output.
        /// </summary>
        Sleep = 0x05,

        /// <summary>
        /// Set the CBus lines to drive a 48MHz clock output.
        /// </summary>
        Clock48MHz = 0x06,

        /// <summary>
        /// Set the CBus lines to drive a 24MHz clock output.
        /// </summary>
        Clock24MHz = 0x07,

        /// <summary>
        /// Set the CBus lines to drive a 12MHz clock output.
        /// </summary>
        Clock12MHz = 0x08,

        /// <summary>
        /// Set the CBus lines to drive a 6MHz clock output.
        /// </summary>
        Clock6MHz = 0x09,

        /// <summary>
        /// Set the CBus lines to serial asynchronous IO mode.
        /// </summary>
        IoMode = 0x0A,

        /// <summary>
        /// Set the CBus lines to bit-bang mode write strobe.
        /// </summary>
        BitBangWriteStrobe = 0x0B,

        /// <summary>
        /// Set the CBus lines to bit-bang mode read strobe.
        /// </summary>
        BitBangReadStrobe = 0x0C
    }
}
