/*
 * Lets the user edit the moving-average and IIR filter settings of one PX409 USB sensor and write
 * them back to it. The view model keeps two snapshots: originalConfiguration holds what was last
 * read from the sensor, and Configuration is a separate copy that the UI edits. Reload throws
 * edits away by copying the snapshot again. Apply asks for confirmation, then pauses the sensor's
 * channel and any charting, writes only the changed fields, and rereads the sensor so that both
 * snapshots match what it now reports. The nested PX409SensorConfiguration class reads, writes,
 * copies and compares these values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peldenor.Cake.Sensors.Usb;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;

namespace Peldenor.Cake.Desktop.ViewModels
{
    public class PX409UsbConfigurationViewModel : ViewModelBase
    {
        private PX409UsbSensorD2xx sensor;
        /// <summary>
        /// Last values read from the sensor; Apply uses them to detect changes and Reload uses them
        /// to restore the editor.
        /// </summary>
        private PX409SensorConfiguration originalConfiguration;
        /// <summary>
        /// Working copy bound to the editor; it is never the same object as originalConfiguration,
        /// so edits leave the baseline untouched.
        /// </summary>
        private PX409SensorConfiguration configuration;

        public PX409UsbConfigurationViewModel(PX409UsbSensorD2xx sensor)
        {
            this.sensor = sensor;
            // The sensor is queried here, when the view model is constructed.
            this.originalConfiguration = PX409SensorConfiguration.ReadFromSensor(sensor);
            this.Configuration = originalConfiguration.Copy();

            this.ReloadSensorSettingsCommand = new RelayCommand(ReloadFromSensor_Executed);
            this.ApplySensorSettingsCommand = new RelayCommand(ApplySensorSettings_Executed, ApplySensorSettings_CanExecute);
        }

        public PX409SensorConfiguration Configuration
        {
            get
            {
                return this.configuration;
            }
            private set
            {
                // Set compares old and new with the default equality comparer, which reaches the
                // value-based Equals override, so assigning a copy with equal filter values raises
                // no PropertyChanged.
                Set(() => Configuration, ref this.configuration, value);
            }
        }

        public System.Windows.Input.ICommand ReloadSensorSettingsCommand { get; private set; }
        public System.Windows.Input.ICommand ApplySensorSettingsCommand { get; private set; }

        private void ReloadFromSensor_Executed()
        {
            Configuration = originalConfiguration.Copy();
        }

        private void ApplySensorSettings_Executed()
        {
            // Compares values, not references: when the edits leave both filters as they were, no
            // prompt appears and nothing is written.
            if (!originalConfiguration.Equals(Configuration))
            {
                MessageBoxResult result = MessageBox.Show("This will temporarally interrupt any monitoring, logging, or charting that is using this sensor.\r\n\r\nDo you wish to continue?", "Interupt Sensor Streaming", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                if (result == MessageBoxResult.Yes)
                {
                    ChannelManager channels = ServiceLocator.Current.GetInstance<ChannelManager>();
                    ChannelChartViewModel chartVM = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();
                    bool wasCharting = false;

                    // Matches by reference on the sensor; when no channel uses it, the result is
                    // null and the settings are written without pausing anything.
                    var sensorChannel = channels.Channels.FirstOrDefault((c) => c.Sensor == this.sensor);

                    if (sensorChannel != null)
                    {
                        sensorChannel.StopListening();

                        // Stop charting while the sensor is not streaming
                        if (chartVM.IsCharting &&
                            chartVM.StopChartingCommand.CanExecute(null))
                        {
                            chartVM.StopChartingCommand.Execute(null);
                            // Remembered so that charting restarts only if this method stopped it.
                            wasCharting = true;
                        }
                    }

                    // Only fields that differ from the baseline are sent to the sensor.
                    Configuration.ApplyChangesToSensor(originalConfiguration, sensor);
                    // Rereading, instead of keeping the edited values, makes the baseline hold
                    // what the sensor reports, including the mapping of 1 to 0.
                    originalConfiguration = PX409SensorConfiguration.ReadFromSensor(sensor);
                    Configuration = originalConfiguration.Copy();

                    if (sensorChannel != null)
                    {
                        sensorChannel.StartListening();

                        // Resume charting if it was stopped above
                        if (chartVM != null)
                        {
                            if (wasCharting)
                                chartVM.StartChartingCommand.Execute(null);
                        }
                    }
                } 
            }
        }

        private bool ApplySensorSettings_CanExecute()
        {
            // The Apply button is enabled only while the edited values differ from the baseline.
            return !originalConfiguration.Equals(Configuration);
        }

        #region Configuration classes, made in inner classes to try and keep this class file small

        /// <summary>
        /// Value holder for the two filter settings, in which 0 stands for a filter that is off.
        /// </summary>
        public class PX409SensorConfiguration
        {
            public int MovingAverageFilter { get; set; }
            public int IirFilter { get; set; }

            /// <summary>
            /// IIR choices: 0 labelled OFF, then 2 through 255, since Range(2, 254) yields 254
            /// values starting at 2; 1 never appears because ReadFromSensor turns it into 0.
            /// </summary>
            private static readonly List<KeyValuePair<string, int>> validIirFilterValues = new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 254).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList();
            /// <summary>
            /// Moving-average choices: 0 labelled OFF, then 2 through 63.
            /// </summary>
            private static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues = new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 62).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList();
            public IEnumerable<KeyValuePair<string, int>> ValidIirFilterValues { get { return validIirFilterValues; } }
            public IEnumerable<KeyValuePair<string, int>> ValidMovingAverageFilterValues { get { return validMovingAverageFilterValues; } }

            public static PX409SensorConfiguration ReadFromSensor(PX409UsbSensorD2xx sensor)
            {
                PX409SensorConfiguration configuration = new PX409SensorConfiguration
                {
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue
                };

                // When the value is 1, the filter is off, so the value is shown as 0 ("OFF") in the GUI.
                if (configuration.MovingAverageFilter == 1)
                    configuration.MovingAverageFilter = 0;

                if (configuration.IirFilter == 1)
                    configuration.IirFilter = 0;

                return configuration;
            }

            /// <summary>
            /// Writes each filter only when it differs from original; identical configurations
            /// cause no writes.
            /// </summary>
            public void ApplyChangesToSensor(PX409SensorConfiguration original, PX409UsbSensorD2xx sensor)
            {
                if (!MovingAverageFilter.Equals(original.MovingAverageFilter))
                    sensor.MovingAverageFilterValue = MovingAverageFilter;

                if (!IirFilter.Equals(original.IirFilter))
                    sensor.IirFilterValue = IirFilter;
            }

            public PX409SensorConfiguration Copy()
            {
                // A memberwise copy is enough because both properties are ints, so the copy shares
                // no mutable state with its source.
                return this.MemberwiseClone() as PX409SensorConfiguration;
            }

            /// <summary>
            /// Equal when both filter values match; a null argument gives false.
            /// </summary>
            public bool Equals(PX409SensorConfiguration other)
            {
                if (other != null)
                    return MovingAverageFilter.Equals(other.MovingAverageFilter) &&
                           IirFilter.Equals(other.IirFilter);

                return false;
            }

            public override bool Equals(object obj)
            {
                PX409SensorConfiguration other = obj as PX409SensorConfiguration;

                if (other != null)
                    return this.Equals(other);

                // Objects of any other type fall back to reference equality.
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                // Combines both values, so configurations that are equal under Equals get the same
                // hash; for example, 0 and 0 give 37 + 481 = 518, then 518 + 6734 = 7252.
                int hash = 37;

                hash += hash * 13 + MovingAverageFilter.GetHashCode();
                hash += hash * 13 + IirFilter.GetHashCode();

                return hash;
            }
        }

        #endregion
    }
}
