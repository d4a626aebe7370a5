/*
 * Lists the units of measure a reading can carry, covering humidity, temperature, pressure, mass,
 * force and torque. Each unit except Unknown has a LocalizedAbbreviationName attribute whose
 * string argument is a key for its abbreviation. Callers read those keys by reflection over the
 * enum members rather than from the numeric values.
 */
namespace Peldenor.Cake.Measures
{
    /// <summary>
    /// Every member has an explicit value, so reordering or inserting members leaves the existing
    /// numbers unchanged.
    /// </summary>
    public enum EngineeringUnit
    {
        /// <summary>
        /// Zero is the default of any enum, so an unassigned EngineeringUnit field or property
        /// reads as Unknown; it has no abbreviation key.
        /// </summary>
        Unknown = 0,
        [LocalizedAbbreviationName("UomAbbreviation_RelativeHumidity")]
        RelativeHumidity = 1,
        [LocalizedAbbreviationName("UomAbbreviation_Kelvin")]
        Kelvin = 2,
        [LocalizedAbbreviationName("UomAbbreviation_DegreeCelsius")]
        DegreeCelsius = 3,
        [LocalizedAbbreviationName("UomAbbreviation_DegreeFahrenheit")]
        DegreeFahrenheit = 4,
        [LocalizedAbbreviationName("UomAbbreviation_Pascal")]
        Pascal = 5,
        [LocalizedAbbreviationName("UomAbbreviation_Hectopascal")]
        Hectopascal = 6,
        [LocalizedAbbreviationName("UomAbbreviation_Kilopascal")]
        Kilopascal = 7,
        [LocalizedAbbreviationName("UomAbbreviation_Millibar")]
        Millibar = 8,
        [LocalizedAbbreviationName("UomAbbreviation_Bar")]
        Bar = 9,
        [LocalizedAbbreviationName("UomAbbreviation_Psi")]
        Psi = 10,
        [LocalizedAbbreviationName("UomAbbreviation_InchesOfWaterAt4C")]
        InchesOfWaterAt4C = 11,
        [LocalizedAbbreviationName("UomAbbreviation_FeetOfWaterAt4C")]
        FeetOfWaterAt4C = 12,
        [LocalizedAbbreviationName("UomAbbreviation_InchesOfMercury")]
        InchesOfMercury = 13,
        /// <summary>
        /// The attribute key spells Millimeters with a double l while the member name does not, so
        /// a search by member name will not find this key.
        /// </summary>
        [LocalizedAbbreviationName("UomAbbreviation_MillimetersOfMercury")]
        MilimetersOfMercury = 14,
        [LocalizedAbbreviationName("UomAbbreviation_Torr")]
        Torr = 15,
        [LocalizedAbbreviationName("UomAbbreviation_Pound")]
        Pound = 16,
        [LocalizedAbbreviationName("UomAbbreviation_Ounce")]
        Ounce = 17,
        [LocalizedAbbreviationName("UomAbbreviation_Newton")]
        Newton = 18,
        [LocalizedAbbreviationName("UomAbbreviation_Kilonewton")]
        Kilonewton = 19,
        [LocalizedAbbreviationName("UomAbbreviation_Gram")]
        Gram = 20,
        [LocalizedAbbreviationName("UomAbbreviation_Kilogram")]
        Kilogram = 21,
        [LocalizedAbbreviationName("UomAbbreviation_MetricTonne")]
        MetricTonne = 22,
        [LocalizedAbbreviationName("UomAbbreviation_PoundInch")]
        PoundInch = 23,
        [LocalizedAbbreviationName("UomAbbreviation_OunceInch")]
        OunceInch = 24,
        [LocalizedAbbreviationName("UomAbbreviation_NewtonMeter")]
        NewtonMeter = 25
    }
}
