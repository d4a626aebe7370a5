/*
 * This view model lets a user edit a high-speed USB sensor's filter, sample-rate and latency
 * settings and write them back to the sensor. It keeps two snapshots: originalConfiguration, read
 * from the sensor, and an editable copy exposed as Configuration. The commands compare the two to
 * decide whether Apply is enabled, throw away edits, or write only the fields that differ.
 * Applying pauses any channel and chart using the sensor, writes the changes, rereads the sensor
 * to refresh both snapshots, and then resumes. The nested configuration class supplies the option
 * lists for pickers, maps a filter value of 1 to 0 on read, and defines value equality over the
 * five settings.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;
using Peldenor.Cake.Properties;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Peldenor.Cake.Desktop.ViewModels
{
    public class PX51HighSpeedUsbConfigurationViewModel : ViewModelBase
    {
        private Peldenor.Cake.Sensors.Usb.PX51HighSpeedUsbSensorD2xx sensor;
        /// <summary>
        /// The settings last read from the sensor. It is the baseline for the Apply check and for
        /// deciding which fields to write, and it is replaced only by a fresh read after applying.
        /// </summary>
        private PX51HighSpeedUsbConfigurationViewModel.PX51SensorConfiguration originalConfiguration;

        private PX51HighSpeedUsbConfigurationViewModel.PX51SensorConfiguration configuration;

        public PX51HighSpeedUsbConfigurationViewModel.PX51SensorConfiguration Configuration
        {
            get
            {
                return this.configuration;
            }
            private set
            {
                // Change notification is raised only when the whole object is replaced, as reload
                // and apply do. Edits to the fields inside the object do not go through this
                // setter.
                base.Set<PX51HighSpeedUsbConfigurationViewModel.PX51SensorConfiguration>(() => this.Configuration, ref this.configuration, value);
            }
        }

        public ICommand ReloadSensorSettingsCommand { get; private set; }

        public ICommand ApplySensorSettingsCommand { get; private set; }

        public PX51HighSpeedUsbConfigurationViewModel(Peldenor.Cake.Sensors.Usb.PX51HighSpeedUsbSensorD2xx sensor)
        {
            this.sensor = sensor;
            originalConfiguration = PX51SensorConfiguration.ReadFromSensor(sensor);
            // The edits go to a separate copy. If both fields referred to one object, Equals would
            // always be true and Apply could never be enabled.
            Configuration = originalConfiguration.Copy();

            ReloadSensorSettingsCommand = new RelayCommand(ReloadFromSensor_Executed);
            ApplySensorSettingsCommand = new RelayCommand(ApplySensorSettings_Executed, ApplySensorSettings_CanExecute);
        }

        private void ReloadFromSensor_Executed()
        {
            // Nothing is read from the sensor here. The copy of the last-read snapshot is
            // restored, which discards the user's edits.
            Configuration = originalConfiguration.Copy();
        }

        private void ApplySensorSettings_Executed()
        {
            // When nothing has changed, the method does nothing and shows no prompt.
            if (!(originalConfiguration.Equals(Configuration)))
            {
                MessageBoxResult result = MessageBox.Show("This will temporarally interrupt any monitoring, logging, or charting that is using this sensor.\r\n\r\nDo you wish to continue?", "Interupt Sensor Streaming", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.Yes)
                {
                    var channelManager = ServiceLocator.Current.GetInstance<ChannelManager>();
                    var chartingViewModel = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();

                    bool wasCharting = false;
                    // This is the first channel reading this sensor. When there is none, the
                    // settings are written without pausing listening or charting.
                    var channel = channelManager.Channels.FirstOrDefault(c => c.Sensor == sensor);
                    if (channel != null)
                    {
                        channel.StopListening();    // We need to stop the channel from monitoring the sensor while we're updating it -- otherwise there will be a buffer overrun within the FTDI driver
                        // Charting is stopped only when a channel was found. wasCharting records
                        // that this method stopped it, so only charting paused here is restarted
                        // afterwards.
                        if (chartingViewModel.IsCharting && chartingViewModel.StopChartingCommand.CanExecute(null))
                        {
                            chartingViewModel.StopChartingCommand.Execute(null);
                            wasCharting = true;
                        }
                    }

                    // Only fields that differ from originalConfiguration are written, so it must
                    // still hold the pre-edit snapshot at this point. Reassigning it first would
                    // make every field compare equal and nothing would be written.
                    Configuration.ApplyChangesToSensor(originalConfiguration, sensor);

                    // Rereading makes the view show the values the sensor actually holds, and it
                    // makes both snapshots equal again, which disables Apply.
                    originalConfiguration = PX51SensorConfiguration.ReadFromSensor(sensor);
                    Configuration = originalConfiguration.Copy();

                    if (channel != null)
                    {
                        channel.StartListening();
                        if (chartingViewModel != null)
                        {
                            if (wasCharting)
                            {
                                // Charting is restarted only if this method stopped it, never just
                                // because the chart view model exists.
                                chartingViewModel.StartChartingCommand.Execute(null);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// This is the same comparison that guards Apply, so the command is enabled only while the
        /// edited copy differs from the last read.
        /// </summary>
        private bool ApplySensorSettings_CanExecute()
        {
            return !(originalConfiguration.Equals(Configuration));
        }

        /// <summary>
        /// A plain holder for five sensor settings, with value equality and the shared lists of
        /// values a user may pick.
        /// </summary>
        public class PX51SensorConfiguration
        {
            static readonly List<KeyValuePair<string, int>> validIirFilterValues;
            static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues;
            static readonly List<KeyValuePair<string, int>> validBoxcarFilterValues;
            static readonly List<KeyValuePair<string, PX409HighSpeedSampleRate>> validSampleRateValues;
            static readonly List<KeyValuePair<string, ShuntType>> validShuntTypeValues;
            static readonly List<byte> validLatencyTimeoutValues;

            static PX51SensorConfiguration()
            {
                // The list is "OFF" mapped to 0, then 2 through 255, because Range(2, 254) ends at
                // 255. The value 1 has no entry, which matches ReadFromSensor reporting 1 as 0.
                validIirFilterValues =
                    new[] { new KeyValuePair<string, int>("OFF", 0) }
                    .Concat(Enumerable.Range(2, 254).Select(i => new KeyValuePair<string, int>(i.ToString(), i)))
                    .ToList();

                // The list is "OFF" mapped to 0, then 2 through 63.
                validMovingAverageFilterValues =
                    new[] { new KeyValuePair<string, int>("OFF", 0) }
                    .Concat(Enumerable.Range(2, 62).Select(i => new KeyValuePair<string, int>(i.ToString(), i)))
                    .ToList();

                // Only powers of two are offered: "OFF" mapped to 0, then 2, 4, 8 and 16.
                validBoxcarFilterValues =
                    new[] { new KeyValuePair<string, int>("OFF", 0) }
                    .Concat(new[] { 2, 4, 8, 16 }.Select(i => new KeyValuePair<string, int>(i.ToString(), i)))
                    .ToList();

                // There is one entry per public static field of the enum, meaning each named
                // member. The label is looked up under "SampleRate_" plus the member name, and a
                // missing resource gives a null label.
                validSampleRateValues =
                    typeof(PX409HighSpeedSampleRate)
                    .GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Select((fi) => new KeyValuePair<string, PX409HighSpeedSampleRate>(Resources.ResourceManager.GetString("SampleRate_" + fi.Name), (PX409HighSpeedSampleRate)fi.GetValue(null)))
                    .ToList();

                // The labels are the enum member names exactly as declared.
                validShuntTypeValues =
                    typeof(ShuntType)
                    .GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Select((fi) => new KeyValuePair<string, ShuntType>(fi.Name, (ShuntType)fi.GetValue(null)))
                    .ToList();

                // The latency choices are the bytes 1 through 32.
                validLatencyTimeoutValues =
                    Enumerable.Range(1, 32)
                    .Select(r => (byte)r)
                    .ToList();
            }

            /// <summary>
            /// These instance properties hand out the static lists so that bindings on an instance
            /// can reach them. Every instance shares the same list objects.
            /// </summary>
            public List<KeyValuePair<string, int>> ValidIirFilterValues
            {
                get { return validIirFilterValues; }
            }

            public List<KeyValuePair<string, int>> ValidMovingAverageFilterValues
            {
                get { return validMovingAverageFilterValues; }
            }

            public List<KeyValuePair<string, int>> ValidBoxcarFilterValues
            {
                get { return validBoxcarFilterValues; }
            }

            public List<KeyValuePair<string, PX409HighSpeedSampleRate>> ValidSampleRateValues
            {
                get { return validSampleRateValues; }
            }

            public List<KeyValuePair<string, ShuntType>> ValidShuntTypeValues
            {
                get { return validShuntTypeValues; }
            }

            public List<byte> ValidLatencyTimeoutValues
            {
                get { return validLatencyTimeoutValues; }
            }

            public int MovingAverageFilter { get; set; }
            public int IirFilter { get; set; }
            public int BoxcarFilter { get; set; }
            public PX409HighSpeedSampleRate SampleRate { get; set; }
            public byte LatencyTimeout { get; set; }

            public static PX51HighSpeedUsbConfigurationViewModel.PX51SensorConfiguration ReadFromSensor(PX51HighSpeedUsbSensorD2xx sensor)
            {
                var configuration = new PX51HighSpeedUsbConfigurationViewModel.PX51SensorConfiguration()
                {
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue,
                    BoxcarFilter = sensor.BoxcarFilterValue,
                    SampleRate = sensor.SampleRate,
                    LatencyTimeout = sensor.LatencyTimeout,
                };

                // 1 is rewritten to 0 because the option lists have no 1, and 0 is their "OFF"
                // entry. For example, a sensor reporting IirFilter 1 shows as OFF, and if the user
                // leaves it, ApplyChangesToSensor writes nothing for that field.
                if (configuration.MovingAverageFilter == 1)
                {
                    configuration.MovingAverageFilter = 0;
                }
                if (configuration.IirFilter == 1)
                {
                    configuration.IirFilter = 0;
                }
                if (configuration.BoxcarFilter == 1)
                {
                    configuration.BoxcarFilter = 0;
                }

                return (configuration);
            }

            /// <summary>
            /// Each setting is assigned to the sensor only when it differs from the baseline passed
            /// in. Unchanged settings are not written at all.
            /// </summary>
            public void ApplyChangesToSensor(PX51SensorConfiguration original, PX51HighSpeedUsbSensorD2xx sensor)
            {
                if (!(MovingAverageFilter.Equals(original.MovingAverageFilter)))
                {
                    sensor.MovingAverageFilterValue = MovingAverageFilter;
                }

                if (!(IirFilter.Equals(original.IirFilter)))
                {
                    sensor.IirFilterValue = IirFilter;
                }

                if (!(BoxcarFilter.Equals(original.BoxcarFilter)))
                {
                    sensor.BoxcarFilterValue = BoxcarFilter;
                }

                if (!(SampleRate.Equals(original.SampleRate)))
                {
                    sensor.SampleRate = SampleRate;
                }

                if (!(LatencyTimeout.Equals(original.LatencyTimeout)))
                {
                    sensor.LatencyTimeout = LatencyTimeout;
                }
            }

            public PX51SensorConfiguration Copy()
            {
                // A shallow clone is enough because all five settings are value types, so edits to
                // the copy never reach the original. The static option lists are shared anyway.
                return this.MemberwiseClone() as PX51SensorConfiguration;
            }

            /// <summary>
            /// The result is true only when other is non-null and all five settings match. The
            /// option lists take no part in the comparison.
            /// </summary>
            public bool Equals(PX51SensorConfiguration other)
            {
                if (other != null)
                {
                    if (MovingAverageFilter.Equals(other.MovingAverageFilter))
                    {
                        if (IirFilter.Equals(other.IirFilter))
                        {
                            if (BoxcarFilter.Equals(other.BoxcarFilter))
                            {
                                if (SampleRate.Equals(other.SampleRate))
                                {
                                    if (LatencyTimeout.Equals(other.LatencyTimeout))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Any other object, including null, falls back to object.Equals, which compares
            /// references and so gives false for an object of another type.
            /// </summary>
            public override bool Equals(object obj)
            {
                var config = obj as PX51SensorConfiguration;
                if (config != null)
                {
                    return Equals(config);
                }

                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                // Each step computes hash * 14 + value, so the hash uses the same five fields as
                // Equals, and equal configurations get equal hashes. For example, with
                // MovingAverageFilter 0 the first step gives 37 * 14 + 0 = 518. Larger results
                // wrap around in unchecked int arithmetic.
                int hash = 37;
                hash += hash * 13 + MovingAverageFilter.GetHashCode();
                hash += hash * 13 + IirFilter.GetHashCode();
                hash += hash * 13 + BoxcarFilter.GetHashCode();
                hash += hash * 13 + SampleRate.GetHashCode();
                hash += hash * 13 + LatencyTimeout.GetHashCode();

                return hash;
            }
        }
    }
}
