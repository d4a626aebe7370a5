using System.Linq;

namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// The types of options supported by the CBus lines of an X-Series device.
    /// </summary>
    /// <remarks>
    /// This enumeration is a one-to-one mapping to the CD2XX OPTIONS enumeration
    /// defined in the FTDI D2XX documentation.
    /// </remarks>
    public enum FTXSeriesCBusOption : byte
    {
        /// <summary>
        /// Set the CBus lines to tristate mode.
        /// </summary>
        Tristate = 0x00,
        
        /// <summary>
        /// Set the CBus lines to control the receive LED.
        /// </summary>
        RxLed = 0x01,
        
        /// <summary>
        /// Set the CBus lines to control the transmit LED.
        /// </summary>
        TxLed = 0x02,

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
        /// Set the CBus lines to drive a 24MHz clock output.
        /// </summary>
        Clock24MHz = 0x0A,

        /// <summary>
        /// Set the CBus lines to drive a 12MHz clock output.
        /// </summary>
        Clock12MHz = 0x0B,

        /// <summary>
        /// Set the CBus lines to drive a 6MHz clock output.
        /// </summary>
        Clock6MHz = 0x0C,

        /// <summary>
        /// Set the CBus lines to control the battery charger detect.
        /// </summary>
        BatteryChargerDetected = 0x0D,

        /// <summary>
        /// Set the CBus lines to control the inverted battery charger detect.
        /// </summary>
        BatteryChargerDetectedInverted = 0x0E,

        /// <summary>
        /// Set the CBus lines to provide an I2C transmit empty indicator.
        /// </summary>
        I2CTxEmpty = 0x0F,

        /// <summary>
        /// Set the CBus lines to provide an I2C transmit full indicator.
        /// </summary>
        I2CTxFull = 0x10,

        /// <summary>
        /// Set the CBus lines to monitor the VBUS signal from the USB bus.
        /// </summary>
        VBusSense = 0x11,

        /// <summary>
        /// Set the CBus lines to bit-bang mode write strobe.
        /// </summary>
        BitBangWriteStrobe = 0x12,

        /// <summary>
        /// Set the CBus lines to bit-bang mode read strobe.
        /// </summary>
        BitBangReadStrobe = 0x13,

        /// <summary>
        /// Set the CBus lines to provide the millisecond timer tick.
        /// </summary>
        Timestamp = 0x14,

        /// <summary>
        /// Reserved.
        /// </summary>
        KeepAwake = 0x15
    }
}
