/*
 * Names a firmware image by name and version, with value equality over both strings so that
 * configurations holding one can compare it.
 */
using System;

namespace Peldenor.UsbhInlineCalibrationWizard
{
    public class FirmwareDescription : IEquatable<FirmwareDescription>
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public bool Equals(FirmwareDescription other)
        {
            return other != null &&
                Equals(Name, other.Name) &&
                Equals(Version, other.Version);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FirmwareDescription);
        }

        public override int GetHashCode()
        {
            var hash = 37;
            // Same hash = hash*14 + part scheme as the sensor info; with both parts null the
            // result is 7252.
            hash += (hash * 13) + ((Name == null) ? 0 : Name.GetHashCode());
            hash += (hash * 13) + ((Version == null) ? 0 : Version.GetHashCode());
            return hash;
        }
    }
}
