/*
 * Describes a linear unit conversion y = x * Factor + Offset from a start unit to a goal unit.
 * Convert and Revert apply it in each direction, Reverse builds the inverse conversion, and Chain
 * composes two conversions that share a unit.
 */
using System;

namespace Peldenor.Cake.Measures
{
    public class UnitConversion
    {
        private readonly EngineeringUnit startUnit;
        private readonly EngineeringUnit goalUnit;
        private readonly double factor;
        private readonly double offset;

        public UnitConversion(EngineeringUnit startUnit, EngineeringUnit goalUnit, double factor, double offset)
        {
            this.startUnit = startUnit;
            this.goalUnit = goalUnit;
            this.factor = factor;
            this.offset = offset;
        }

        public UnitConversion(EngineeringUnit baseUnit) : this(baseUnit, baseUnit, 1, 0) { }

        public UnitConversion(EngineeringUnit startUnit, EngineeringUnit goalUnit, double factor) : this(startUnit, goalUnit, factor, 0) { }

        public EngineeringUnit StartUnit { get { return startUnit; } }
        public EngineeringUnit GoalUnit { get { return goalUnit; } }
        public double Factor { get { return factor; } }
        public double Offset { get { return offset; } }

        public double Convert(double value)
        {
            return (value * Factor) + Offset;
        }

        /// <summary>
        /// Inverse of Convert; with a Factor of 0 the double division gives infinity or NaN rather
        /// than throwing.
        /// </summary>
        public double Revert(double value)
        {
            return (value - Offset) / Factor;
        }

        /// <summary>
        /// Inverts x * f + o into x / f - o / f; factor 2, offset 5 reverses to factor 0.5, offset
        /// -2.5, turning 25 back into 10.
        /// </summary>
        public UnitConversion Reverse()
        {
            return new UnitConversion(goalUnit, startUnit, 1 / factor, -offset/factor);
        }

        public UnitConversion Chain(UnitConversion other)
        {
            double newFactor;
            double newOffset;
            EngineeringUnit newStart;
            EngineeringUnit newGoal;

            // Applies this conversion and then other: factor 2, offset 5 followed by factor 3,
            // offset 1 gives 6x + 16. This test comes first, so it wins when all units match.
            if (GoalUnit == other.startUnit)
            {
                newFactor = factor * other.factor;
                newOffset = offset * other.factor + other.offset;
                newStart = StartUnit;
                newGoal = other.GoalUnit;
            }
            else if (GoalUnit == other.GoalUnit)
            {

                // Shared goal unit: applies this conversion and then undoes other, giving (x * f1
                // + o1 - o2) / f2 and a result that ends at other's start unit.
                newFactor = factor / other.factor;
                newOffset = (offset - other.offset) / other.factor;
                newStart = StartUnit;
                newGoal = other.StartUnit;
            }
            else if (StartUnit == other.StartUnit)
            {
                // Shared start unit: the reversed conversion ends where other starts, so the
                // recursive call takes the first branch and yields a conversion from this GoalUnit
                // to other's GoalUnit.
                return Reverse().Chain(other);
            }
            else
            {
                // Thrown when none of the three unit pairings match.
                throw new System.ArgumentException("other must share units with the current conversion", "other");
            }

            return new UnitConversion(newStart, newGoal, newFactor, newOffset);
        }
    }
}
