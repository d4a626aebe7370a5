/*
 * Shunt state as a two-value switch; Off is zero, so an unset value reads as Off.
 */
namespace Peldenor.Cake.Sensors
{
    public enum ShuntType
    {
        Off = 0,
        On = 1
    }
}
