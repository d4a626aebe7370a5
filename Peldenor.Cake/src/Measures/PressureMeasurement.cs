/*
 * Represents a pressure reading whose unit abbreviation carries its pressure reference type, and
 * keeps that reference type through every conversion. Conversions either apply a given
 * UnitConversion or look one up in UnitConversionGraph.Default. The reference type's text comes
 * from the enum field's LocalizedAbbreviationNameAttribute when one is present.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Text;

namespace Peldenor.Cake.Measures
{
    public class PressureMeasurement : Measurement
    {
        private readonly PressureReferenceType pressureReferenceType;

        public PressureMeasurement(double value, EngineeringUnit unitOfMeasure, DateTime timeTaken, PressureReferenceType pressureReferenceType)
            : base(value, unitOfMeasure, timeTaken)
        {
            this.pressureReferenceType = pressureReferenceType;
        }

        /// <summary>
        /// Stamps the reading with DateTime.Now, which is local time.
        /// </summary>
        public PressureMeasurement(double value, EngineeringUnit unitOfMeasure, PressureReferenceType pressureReferenceType) : this(value, unitOfMeasure, DateTime.Now, pressureReferenceType) { }

        public PressureReferenceType PressureReferenceType { get { return pressureReferenceType; } }
        /// <summary>
        /// Appends a space and GetAbbreviation's text for the reference type to the base unit
        /// abbreviation.
        /// </summary>
        public override string UnitAbbreviation { get { return base.UnitAbbreviation + " " + GetAbbreviation(PressureReferenceType); } }

        /// <summary>
        /// Overrides the base conversion so the result stays a PressureMeasurement with the same
        /// reference type.
        /// </summary>
        public override Measurement Convert(UnitConversion conversion)
        {
            return ConvertPressure(conversion);
        }

        public virtual PressureMeasurement ConvertPressure(UnitConversion conversion)
        {
            // The caller must pass a conversion that starts at UnitOfMeasure, since its start unit
            // is not checked; the result takes conversion.GoalUnit along with the original time
            // and reference type.
            return new PressureMeasurement(conversion.Convert(Value), conversion.GoalUnit, TimeTaken, PressureReferenceType);
        }

        /// <summary>
        /// Returns false with a null result when UnitConversionGraph.Default has no conversion from
        /// UnitOfMeasure to goalUnit.
        /// </summary>
        public bool TryConvert(EngineeringUnit goalUnit, out PressureMeasurement convertedMeasurement)
        {
            bool convertedSuccessfully = false;
            convertedMeasurement = null;
            UnitConversion conversion = null;
            
            if (UnitConversionGraph.Default.TryFindConversion(UnitOfMeasure, goalUnit, out conversion))
            {
                convertedMeasurement = ConvertPressure(conversion);
                convertedSuccessfully = true;
            }

            return convertedSuccessfully;
        }

        /// <summary>
        /// Falls back to the enum name. A value that is not a named member, such as a cast number,
        /// has no field, so fi is null; a member without the attribute also keeps its name.
        /// </summary>
        public static string GetAbbreviation(PressureReferenceType referenceType)
        {
            string abbreviation = referenceType.ToString();

            FieldInfo fi = typeof(PressureReferenceType).GetField(referenceType.ToString());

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
