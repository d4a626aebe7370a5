/*
 * Names input pin configurations with explicit codes; Unknown is zero, so an unset value reads as
 * Unknown.
 */
namespace Peldenor.Cake.Sensors
{
    public enum InputPinSetup
    {
        Unknown                = 0x00,
        PX409UsbHighSpeed      = 0x01,
        InternalReference      = 0x02,
        ExcitationReference    = 0x03
    }
}
