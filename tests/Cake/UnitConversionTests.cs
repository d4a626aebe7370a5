/*
 * Checks UnitConversionGraph.Default, Measurement conversion and unit abbreviations. A conversion
 * found between two units of the same quantity must convert and revert. Units of different
 * quantities find none, either as false or as an ArgumentException. Converted measurements keep
 * their time, and pressure readings keep their reference type. Abbreviations come from the units
 * resource or, without one, from the member name.
 */
using System;
using Peldenor.Cake.Measures;
using Xunit;

namespace Peldenor.Tests.Cake
{
    public class UnitConversionTests
    {
        [Theory]
        [InlineData(EngineeringUnit.Bar, 1, EngineeringUnit.Psi, 14.503773773)]     // to a unit that is itself a start
        [InlineData(EngineeringUnit.Bar, 1, EngineeringUnit.Pascal, 100000)]        // direct entry
        [InlineData(EngineeringUnit.Pascal, 100000, EngineeringUnit.Bar, 1)]        // from a base unit
        [InlineData(EngineeringUnit.DegreeCelsius, 100, EngineeringUnit.DegreeFahrenheit, 212)]
        [InlineData(EngineeringUnit.DegreeFahrenheit, 32, EngineeringUnit.DegreeCelsius, 0)]
        [InlineData(EngineeringUnit.Kelvin, 0, EngineeringUnit.DegreeCelsius, -273.15)]
        [InlineData(EngineeringUnit.Newton, 1000, EngineeringUnit.Kilonewton, 1)]
        [InlineData(EngineeringUnit.PoundInch, 1, EngineeringUnit.OunceInch, 16)]
        public void FindConversionConvertsThroughTheSharedBaseUnit(EngineeringUnit start, double value, EngineeringUnit goal, double expected)
        {
            // FindConversion gives one conversion object for the pair, with Convert going start to
            // goal and Revert going back.
            UnitConversion conversion = UnitConversionGraph.Default.FindConversion(start, goal);

            Assert.Equal(start, conversion.StartUnit);
            Assert.Equal(goal, conversion.GoalUnit);
            // For example, 100 °C converts to 212 °F, checked to 4 decimal places.
            Assert.Equal(expected, conversion.Convert(value), 4);
            // Revert must undo Convert, here to 6 decimal places.
            Assert.Equal(value, conversion.Revert(conversion.Convert(value)), 6);
        }

        [Fact]
        public void UnitsOfDifferentQuantitiesHaveNoConversion()
        {
            UnitConversion conversion;
            Assert.False(UnitConversionGraph.Default.TryFindConversion(EngineeringUnit.Psi, EngineeringUnit.Kelvin, out conversion));
            // For the same impossible pair, FindConversion throws where TryFindConversion returns
            // false.
            Assert.Throws<ArgumentException>(() => UnitConversionGraph.Default.FindConversion(EngineeringUnit.Psi, EngineeringUnit.Kelvin));

            Measurement converted;
            Assert.False(new Measurement(1, EngineeringUnit.Pound).TryConvert(EngineeringUnit.NewtonMeter, out converted));
            // On failure the out measurement is null.
            Assert.Null(converted);
        }

        [Fact]
        public void MeasurementTryConvertKeepsItsTimeAndTakesTheGoalUnit()
        {
            var taken = new DateTime(2024, 5, 6, 14, 30, 0);
            Measurement converted;

            Assert.True(new Measurement(25, EngineeringUnit.DegreeCelsius, taken).TryConvert(EngineeringUnit.Kelvin, out converted));

            // 25 + 273.15 = 298.15.
            Assert.Equal(298.15, converted.Value, 9);
            Assert.Equal(EngineeringUnit.Kelvin, converted.UnitOfMeasure);
            Assert.Equal(taken, converted.TimeTaken);
            // ToString writes the value, a space, then the unit abbreviation.
            Assert.Equal("298.15 K", converted.ToString());
        }

        [Fact]
        public void PressureMeasurementKeepsItsReferenceTypeThroughEveryConversion()
        {
            Measurement gauge = new PressureMeasurement(2, EngineeringUnit.Bar, PressureReferenceType.Gauge);
            Measurement converted;

            // Through the base type's TryConvert, as channels convert their readings.
            Assert.True(gauge.TryConvert(EngineeringUnit.Kilopascal, out converted));
            // Even through the base Measurement variable, the result is still a
            // PressureMeasurement.
            var pressure = Assert.IsType<PressureMeasurement>(converted);
            // 2 bar is 200 kPa.
            Assert.Equal(200, pressure.Value, 9);
            Assert.Equal(PressureReferenceType.Gauge, pressure.PressureReferenceType);
            // The reference type's letter follows the unit abbreviation after a space.
            Assert.Equal("kPa G", pressure.UnitAbbreviation);

            PressureMeasurement absolute;
            // The out variable here is a PressureMeasurement, and 1 bar gives 1000 mbar.
            Assert.True(new PressureMeasurement(1, EngineeringUnit.Bar, PressureReferenceType.Absolute).TryConvert(EngineeringUnit.Millibar, out absolute));
            Assert.Equal(1000, absolute.Value, 9);
            Assert.Equal("mbar A", absolute.UnitAbbreviation);
        }

        [Theory]
        [InlineData(EngineeringUnit.Psi, "psi")]
        [InlineData(EngineeringUnit.DegreeCelsius, "°C")]
        [InlineData(EngineeringUnit.RelativeHumidity, "%RH")]
        [InlineData(EngineeringUnit.InchesOfWaterAt4C, "inH₂0@4°C")]
        [InlineData(EngineeringUnit.MilimetersOfMercury, "mmHg")]   // member spelled unlike its resource key
        [InlineData(EngineeringUnit.NewtonMeter, "Nm")]
        [InlineData(EngineeringUnit.Unknown, "Unknown")]            // no attribute: the member name
        public void GetAbbreviationReadsTheUnitsResource(EngineeringUnit unit, string expected)
        {
            // GetAbbreviation is static and needs only the enum member.
            Assert.Equal(expected, Measurement.GetAbbreviation(unit));
        }

        [Theory]
        [InlineData(PressureReferenceType.Vacuum, "psi V")]
        [InlineData(PressureReferenceType.Differential, "psi D")]
        [InlineData(PressureReferenceType.SealedGauge, "psi SealedGauge")]   // no attribute: the member name
        public void PressureAbbreviationAppendsTheReferenceType(PressureReferenceType reference, string expected)
        {
            // The reference type's abbreviation is appended to the unit's, so SealedGauge shows
            // its full member name.
            Assert.Equal(expected, new PressureMeasurement(1, EngineeringUnit.Psi, reference).UnitAbbreviation);
        }
    }
}
