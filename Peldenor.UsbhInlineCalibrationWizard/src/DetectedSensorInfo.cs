/*
 * Holds the description, serial number and port name of one detected sensor, with value equality
 * over all three strings so that equal instances match in collections.
 */
using System;

namespace Peldenor.UsbhInlineCalibrationWizard
{
    public class DetectedSensorInfo : IEquatable<DetectedSensorInfo>
    {
        public string Description { get; set; }

        public string SerialNumber { get; set; }

        public string PortName { get; set; }

        public override string ToString()
        {
            // Formats as "description - serial @ port"; a null part appears as empty text.
            return string.Format("{0} - {1} @ {2}", Description, SerialNumber, PortName);
        }

        public bool Equals(DetectedSensorInfo other)
        {
            // Strings compare through the static object.Equals, so two nulls match and comparison
            // is ordinal and case-sensitive.
            return other != null &&
                   Equals(Description, other.Description) &&
                    Equals(SerialNumber, other.SerialNumber) &&
                   Equals(PortName, other.PortName);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DetectedSensorInfo);
        }

        public override int GetHashCode()
        {
            var hash = 37;
            // Each step works out to hash = hash*14 + part; with all three parts null this gives
            // 518, then 7252, then 101528.
            hash += (hash * 13) + ((Description == null) ? 0 : Description.GetHashCode());
            hash += (hash * 13) + ((SerialNumber == null) ? 0 : SerialNumber.GetHashCode());
            hash += (hash * 13) + ((PortName == null) ? 0 : PortName.GetHashCode());
            return hash;
        }
    }
}
