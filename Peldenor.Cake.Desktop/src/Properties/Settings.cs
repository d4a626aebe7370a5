using System.Configuration;

namespace Peldenor.Cake.Desktop.Properties
{
    /// <summary>
    /// User settings kept between runs: the sensor count of the last run, the grid's user-set
    /// column count (0 when never set) and the custom colours of the chart and alarm colour
    /// dialogs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int LastRunSensorCount
        {
            get { return (int)this["LastRunSensorCount"]; }
            set { this["LastRunSensorCount"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ChannelGridUserSetColumns
        {
            get { return (int)this["ChannelGridUserSetColumns"]; }
            set { this["ChannelGridUserSetColumns"] = value; }
        }

        [UserScopedSetting]
        public int[] ChartingCustomColors
        {
            get { return (int[])this["ChartingCustomColors"]; }
            set { this["ChartingCustomColors"] = value; }
        }

        [UserScopedSetting]
        public int[] AlarmCustomColors
        {
            get { return (int[])this["AlarmCustomColors"]; }
            set { this["AlarmCustomColors"] = value; }
        }
    }
}
