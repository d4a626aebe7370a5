/*
 * Defines the fixed set of units that a sensor can be set to, each pairing the numeric code sent
 * to the sensor with the name used to look it up. Instances are created only in the static lists
 * below, grouped as pressure, load and torque. SupportedUnits joins the three groups in that
 * order, and UsbhInlineService builds its name-to-code table from it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Peldenor.UsbhInlineCalibrationWizard.Services
{
    public class UsbhUnit
    {
        private readonly int code;
        private readonly string name;

        /// <summary>
        /// Private, so no units exist beyond those declared in this class.
        /// </summary>
        private UsbhUnit(int code, string name)
        {
            this.code = code;
            this.name = name;
        }

        /// <summary>
        /// This is the number that UsbhInlineService sends in the UUNITS command.
        /// </summary>
        public int Code
        {
            get { return code; }
        }

        /// <summary>
        /// This is the dictionary key in UsbhInlineService, matched ignoring case.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        #region Pressure Units Declarations
        /// <summary>
        /// Pressure codes run from 7 to 46 without gaps, 40 units in all; the trailing comments
        /// give each code in hex.
        /// </summary>
        private static List<UsbhUnit> pressureUnits = new List<UsbhUnit>()
        {
            new UsbhUnit(7, "PSI G"),       // 0x07
            new UsbhUnit(8, "PSI A"),       // 0x08
            new UsbhUnit(9, "PSI D"),       // 0x09
            new UsbhUnit(10, "PSI V"),      // 0x0A
            new UsbhUnit(11, "in-H2O"),     // 0x0B
            new UsbhUnit(12, "in-Hg A"),    // 0x0C
            new UsbhUnit(13, "hPa A"),      // 0x0D
            new UsbhUnit(14, "in-H2O D"),   // 0x0E
            new UsbhUnit(15, "bar G"),      // 0x0F
            new UsbhUnit(16, "bar A"),      // 0x10
            new UsbhUnit(17, "bar D"),      // 0x11
            new UsbhUnit(18, "bar V"),      // 0x12
            new UsbhUnit(19, "mb G"),       // 0x13
            new UsbhUnit(20, "mb A"),       // 0x14
            new UsbhUnit(21, "mb D"),       // 0x15
            new UsbhUnit(22, "mb V"),       // 0x16
            new UsbhUnit(23, "in-H2O A"),   // 0x17
            new UsbhUnit(24, "in-H2O V"),   // 0x18
            new UsbhUnit(25, "torr G"),     // 0x19
            new UsbhUnit(26, "torr A"),     // 0x1A
            new UsbhUnit(27, "torr D"),     // 0x1B
            new UsbhUnit(28, "torr V"),     // 0x1C
            new UsbhUnit(29, "ft-H2O G"),   // 0x1D
            new UsbhUnit(30, "ft-H2O A"),   // 0x1E
            new UsbhUnit(31, "ft-H2O D"),   // 0x1F
            new UsbhUnit(32, "ft-H2O V"),   // 0x20
            new UsbhUnit(33, "kPa G"),    // 0x21
            new UsbhUnit(34, "kPa A"),   // 0x22
            new UsbhUnit(35, "kPa D"),       // 0x23
            new UsbhUnit(36, "kPa V"),       // 0x24
            new UsbhUnit(37, "hPa G"),       // 0x25
            new UsbhUnit(38, "hPa D"),       // 0x26
            new UsbhUnit(39, "hPa V"),       // 0x27
            new UsbhUnit(40, "in-Hg G"),       // 0x28
            new UsbhUnit(41, "in-Hg D"),       // 0x29
            new UsbhUnit(42, "in-Hg V"),       // 0x2A
            new UsbhUnit(43, "mmHg G"),       // 0x2B
            new UsbhUnit(44, "mmHg A"),       // 0x2C
            new UsbhUnit(45, "mmHg D"),       // 0x2D
            new UsbhUnit(46, "mmHg V"),       // 0x2E
        };

        public static IEnumerable<UsbhUnit> PressureUnits
        {
            get { return pressureUnits; }
        }
        #endregion

        #region Load Unit Declarations

        /// <summary>
        /// Load codes run from 63 to 69, 7 units.
        /// </summary>
        private static List<UsbhUnit> loadUnits = new List<UsbhUnit>()
        {
            new UsbhUnit(63, "lb"),     // 0x3F
            new UsbhUnit(64, "oz"),     // 0x40
            new UsbhUnit(65, "N"),      // 0x41
            new UsbhUnit(66, "kN"),     // 0x42
            new UsbhUnit(67, "g"),      // 0x43
            new UsbhUnit(68, "kg"),     // 0x44
            new UsbhUnit(69, "MT"),     // 0x45
        };

        public static IEnumerable<UsbhUnit> LoadUnits
        {
            get { return loadUnits; }
        }
        #endregion

        #region Torque Unit Declarations

        /// <summary>
        /// Torque codes run from 82 to 84, 3 units.
        /// </summary>
        private static List<UsbhUnit> torqueUnits = new List<UsbhUnit>()
        {
            new UsbhUnit(82, "in-lb"),  // 0x52
            new UsbhUnit(83, "in-oz"),  // 0x53
            new UsbhUnit(84, "N-m"),    // 0x54
        };

        public static IEnumerable<UsbhUnit>TorqueUnits
        {
            get { return torqueUnits; }
        }

        #endregion



        /// <summary>
        /// Static field initializers run in textual order, so this line must stay below the three
        /// lists. Placed above them, it would concatenate null lists and throw when the type is
        /// first used. The result holds 50 units with distinct names.
        /// </summary>
        private static List<UsbhUnit> supportedUnits = new List<UsbhUnit>(pressureUnits.Concat(loadUnits).Concat(torqueUnits));

        /// <summary>
        /// Exposes the combined list itself, in pressure, load, torque order.
        /// </summary>
        public static IEnumerable<UsbhUnit> SupportedUnits
        {
            get { return supportedUnits; }
        }

    }
}
