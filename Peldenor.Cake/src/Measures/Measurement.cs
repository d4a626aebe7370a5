/*
 * Holds a single reading of a value, its unit and its timestamp, and turns it into another unit
 * either through a given UnitConversion or through a route looked up in
 * UnitConversionGraph.Default. Static lists group the units into temperature, pressure, load and
 * torque families, and each family has a default chosen from whether the current region is metric.
 * GetAbbreviation reads the enum's abbreviation attribute through reflection, and UnitAbbreviation
 * and ToString build their display text from it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Peldenor.Cake.Measures
{
    /// <summary>
    /// An immutable value with its unit and the time it was taken.
    /// </summary>
    public class Measurement
    {
        /// <summary>
        /// The three fields are readonly and are set only by the constructor, so an instance never
        /// changes after it is built.
        /// </summary>
        private readonly double value;
        private readonly EngineeringUnit unitOfMeasure;
        private readonly DateTime timeTaken;

        /// <summary>
        /// No check is made on the arguments, so NaN, infinities or any enum value are stored
        /// exactly as given.
        /// </summary>
        public Measurement(double value, EngineeringUnit unitOfMeasure, DateTime timeTaken)
        {
            this.value = value;
            this.unitOfMeasure = unitOfMeasure;
            this.timeTaken = timeTaken;
        }

        /// <summary>
        /// Stamps the reading with local time, not UTC.
        /// </summary>
        public Measurement(double value, EngineeringUnit unitOfMeasure) : this(value, unitOfMeasure, DateTime.Now) { }

        public double Value { get { return value; } }
        public EngineeringUnit UnitOfMeasure { get { return unitOfMeasure; } }
        /// <summary>
        /// ToString reads this property, so a derived class that overrides it also changes the
        /// printed text.
        /// </summary>
        public virtual string UnitAbbreviation { get { return GetAbbreviation(UnitOfMeasure); } }
        public DateTime TimeTaken { get { return timeTaken; } }

        public override string ToString()
        {
            // The number is formatted with the current culture, so 1.5 bar prints as "1,5 bar"
            // where the decimal separator is a comma.
            return string.Format("{0} {1}", Value, UnitAbbreviation);
        }

        /// <summary>
        /// The result keeps the original timestamp and takes the conversion's goal unit.
        /// </summary>
        public virtual Measurement Convert(UnitConversion conversion)
        {
            // A new object is returned and this one is left as it was. A null conversion throws
            // NullReferenceException here.
            return new Measurement(conversion.Convert(value), conversion.GoalUnit, timeTaken);
        }

        /// <summary>
        /// Returns false with a null result when the default graph has no route between the units.
        /// </summary>
        public bool TryConvert(EngineeringUnit goalUnit, out Measurement convertedMeasurement)
        {
            bool convertedSuccessfully = false;
            convertedMeasurement = null;
            UnitConversion conversion = null;

            if (UnitConversionGraph.Default.TryFindConversion(UnitOfMeasure, goalUnit, out conversion))
            {
                // The call goes through the virtual Convert, so an override in a derived class
                // also applies to conversions found in the graph.
                convertedMeasurement = Convert(conversion);
                convertedSuccessfully = true;
            }

            return convertedSuccessfully;
        }

        /// <summary>
        /// Each public view returns this same list object on every call, and callers see the units
        /// in the order listed here.
        /// </summary>
        private static List<EngineeringUnit> temperatureUnits = new List<EngineeringUnit>()
        {
            EngineeringUnit.DegreeCelsius,
            EngineeringUnit.DegreeFahrenheit,
            EngineeringUnit.Kelvin,
        };

        public static IEnumerable<EngineeringUnit> TemperatureUnits => temperatureUnits;

        /// <summary>
        /// Regional defaults read RegionInfo.CurrentRegion on every call, so a change of region
        /// settings changes the result.
        /// </summary>
        public static EngineeringUnit DefaultTemperatureUnit
        {
            get
            {
                EngineeringUnit unit = EngineeringUnit.DegreeFahrenheit;

                // The region is checked on each read, so a US region gives Fahrenheit and a metric
                // region such as Germany gives Celsius.
                if (RegionInfo.CurrentRegion.IsMetric)
                {
                    unit = EngineeringUnit.DegreeCelsius;
                }

                return unit;
            }
        }

        private static List<EngineeringUnit> pressureUnits = new List<EngineeringUnit>()
        {
            EngineeringUnit.Psi,
            EngineeringUnit.Bar,
            EngineeringUnit.Pascal,
            EngineeringUnit.Hectopascal,
            EngineeringUnit.Kilopascal,
            EngineeringUnit.Millibar,
            EngineeringUnit.InchesOfMercury,
            EngineeringUnit.MilimetersOfMercury,
            EngineeringUnit.Torr,
            EngineeringUnit.InchesOfWaterAt4C,
            EngineeringUnit.FeetOfWaterAt4C,
        };

        public static IEnumerable<EngineeringUnit> PressureUnits => pressureUnits;

        /// <summary>
        /// Follows the same pattern as the temperature default: Psi for non-metric regions and Bar
        /// for metric ones.
        /// </summary>
        public static EngineeringUnit DefaultPressureUnit
        {
            get
            {
                EngineeringUnit unit = EngineeringUnit.Psi;

                if (RegionInfo.CurrentRegion.IsMetric)
                {
                    unit = EngineeringUnit.Bar;
                }

                return unit;
            }
        }

        private static List<EngineeringUnit> loadUnits = new List<EngineeringUnit>()
        {
            EngineeringUnit.Pound,
            EngineeringUnit.Kilogram,
            EngineeringUnit.Gram,
            EngineeringUnit.Newton,
            EngineeringUnit.Kilonewton,
            EngineeringUnit.Ounce,
            EngineeringUnit.MetricTonne,
        };

        public static IEnumerable<EngineeringUnit> LoadUnits => loadUnits;

        public static EngineeringUnit DefaultLoadUnit
        {
            get
            {
                EngineeringUnit unit = EngineeringUnit.Pound;

                if (RegionInfo.CurrentRegion.IsMetric)
                {
                    // For load, the metric default is Newton, not Kilogram, even though both are
                    // in the load list.
                    unit = EngineeringUnit.Newton;
                }

                return unit;
            }
        }

        private static List<EngineeringUnit> torqueUnits = new List<EngineeringUnit>()
        {
            EngineeringUnit.PoundInch,
            EngineeringUnit.NewtonMeter,
            EngineeringUnit.OunceInch,
        };

        public static IEnumerable<EngineeringUnit> TorqueUnits => torqueUnits;

        public static EngineeringUnit DefaultTorqueUnit
        {
            get
            {
                // PoundInch is the non-metric default and NewtonMeter is used when the region is
                // metric.
                EngineeringUnit unit = EngineeringUnit.PoundInch;

                if (RegionInfo.CurrentRegion.IsMetric)
                {
                    unit = EngineeringUnit.NewtonMeter;
                }

                return unit;
            }
        }

        /// <summary>
        /// Falls back to the enum member name when the field carries no abbreviation attribute.
        /// </summary>
        public static string GetAbbreviation(EngineeringUnit unit)
        {
            // This is the fallback text. For a value with no named member, for example a cast from
            // 999 when 999 is not defined, it is the digits "999".
            string abbreviation = unit.ToString();

            // GetField needs the member name, so a value with no named enum member gives a null
            // field here, and no attribute: the name is kept.
            FieldInfo fi = typeof(EngineeringUnit).GetField(unit.ToString());

            // Only the first abbreviation attribute is used. The chain gives null when the field
            // is null or has no such attribute.
            LocalizedAbbreviationNameAttribute attr = fi?.GetCustomAttributes(typeof(LocalizedAbbreviationNameAttribute), true)
                                                            .Cast<LocalizedAbbreviationNameAttribute>()
                                                            .FirstOrDefault();

            if (attr != null)
            {
                abbreviation = attr.GetLocalizedAbbreviation;
            }

            return abbreviation;
        }
    }
}
