/*
 * Names how a pressure reading is referenced, with localized abbreviation keys on the gauge,
 * absolute, differential and vacuum members.
 */
namespace Peldenor.Cake.Measures
{
    public enum PressureReferenceType
    {
        Unknown = 0,
        [LocalizedAbbreviationName("PressureReferenceTypeAbbreviation_Gauge")]
        Gauge = 1,
        [LocalizedAbbreviationName("PressureReferenceTypeAbbreviation_Absolute")]
        Absolute = 2,
        [LocalizedAbbreviationName("PressureReferenceTypeAbbreviation_Differential")]
        Differential = 3,
        [LocalizedAbbreviationName("PressureReferenceTypeAbbreviation_Vacuum")]
        Vacuum = 4,
        /// <summary>
        /// Like Unknown, carries no abbreviation attribute.
        /// </summary>
        SealedGauge = 5
    }
}
