/*
 * Adds to a calibrated range the pressure reference its values are measured against.
 */
using Peldenor.Cake.Measures;

namespace Peldenor.Cake.Sensors
{
    public interface ICalibratedPressureRange : ICalibratedRange
    {
        PressureReferenceType PressureReference { get; }
    }
}
