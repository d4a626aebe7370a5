/*
 * Describes a calibrated span: its unit, low and high limits, and calibrated decimal places.
 */
using Peldenor.Cake.Measures;

namespace Peldenor.Cake.Sensors
{
    public interface ICalibratedRange
    {
        EngineeringUnit UnitOfMeasure { get; }
        double LowRange { get; }
        double HighRange { get; }
        int CalibratedDecimalPlaces { get; }
    }
}
