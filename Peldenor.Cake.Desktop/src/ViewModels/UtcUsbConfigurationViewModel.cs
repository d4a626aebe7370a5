/*
 * Lets a dialog edit a UTC USB sensor's moving-average filter, IIR filter and thermocouple type,
 * then write them back to the device. The constructor reads the sensor into a baseline and binds
 * an editable copy as Configuration. Reload restores that copy, and Apply pushes only the changed
 * fields once the user confirms. Applying pauses the channel fed by this sensor and any running
 * chart, writes, re-reads the sensor as the new baseline and resumes what it paused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;
using Peldenor.Cake.Sensors.Usb;

namespace Peldenor.Cake.Desktop.ViewModels
{
    /// <summary>
    /// Backing viewmodel for the UtcUsbSensorD2xx sensor configuration dialog
    /// </summary>
    public class UtcUsbConfigurationViewModel : ViewModelBase
    {
        private UtcUsbSensorD2xx sensor;
        /// <summary>
        /// Last state read from the device; it is used to enable Apply and to choose which fields
        /// to write.
        /// </summary>
        private UtcSensorConfiguration originalConfiguration;
        /// <summary>
        /// Editable copy bound to the dialog, separate from the baseline so that changes can be
        /// detected.
        /// </summary>
        private UtcSensorConfiguration configuration;

        public UtcUsbConfigurationViewModel(UtcUsbSensorD2xx sensor)
        {
            this.sensor = sensor;
            originalConfiguration = UtcSensorConfiguration.ReadFromSensor(sensor);
            // A copy, so editing does not alter the baseline; sharing one instance would make
            // Equals always true.
            Configuration = originalConfiguration.Copy();
            ReloadSensorSettingsCommand = new RelayCommand(ReloadFromSensor_Executed);
            ApplySensorSettingsCommand = new RelayCommand(ApplySensorSettings_Executed, ApplySensorSettings_CanExecute);
        }

        public UtcSensorConfiguration Configuration
        {
            get { return configuration; }
            // Swapping the object raises PropertyChanged; the inner properties do not notify, so
            // this is how bound controls pick up new values.
            private set { Set(() => Configuration, ref configuration, value); }
        }

        public ICommand ReloadSensorSettingsCommand { get; private set; }

        public ICommand ApplySensorSettingsCommand { get; private set; }

        private void ReloadFromSensor_Executed()
        {
            // Discards edits by copying the last-read baseline; the sensor is not queried.
            Configuration = originalConfiguration.Copy();
        }

        private void ApplySensorSettings_Executed()
        {
            // Repeats the CanExecute check, so an unchanged configuration neither prompts nor
            // stops streaming.
            if (!originalConfiguration.Equals(Configuration))
            {
                var dialogResult = MessageBox.Show("This will temporarally interrupt any monitoring, logging, or charting that is using this sensor.\r\n\r\nDo you wish to continue?",
                                                   "Interupt Sensor Streaming",
                                                   MessageBoxButton.YesNo,
                                                   MessageBoxImage.Exclamation);
                if (dialogResult == MessageBoxResult.Yes)
                {
                    var manager = ServiceLocator.Current.GetInstance<ChannelManager>();
                    var viewmodel = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();
                    var wasCharting = false;
                    // Only the first channel whose sensor is this one gets paused; with none, the
                    // settings are written without stopping listening or charting.
                    var channel = manager.Channels.FirstOrDefault(c => c.Sensor == sensor);
                    if (channel != null)
                    {
                        channel.StopListening();

                        if (viewmodel.IsCharting)
                        {
                            if (viewmodel.StopChartingCommand.CanExecute(null))
                            {
                                viewmodel.StopChartingCommand.Execute(null);
                                // Set only when charting is actually stopped here, so charting
                                // that was off stays off.
                                wasCharting = true;
                            }
                        }
                    }

                    // Sends only the differing fields; for example, changing just the thermocouple
                    // type writes TCType and leaves both filters untouched.
                    Configuration.ApplyChangesToSensor(originalConfiguration, sensor);
                    // Re-reading makes the baseline reflect what the device reports after the
                    // write, which also disables Apply again.
                    originalConfiguration = UtcSensorConfiguration.ReadFromSensor(sensor);
                    Configuration = originalConfiguration.Copy();

                    if (channel != null)
                    {
                        channel.StartListening();

                        if (viewmodel != null)
                        {
                            if (wasCharting)
                            {
                                viewmodel.StartChartingCommand.Execute(null);
                            }
                        }
                    }
                }
            }
        }

        private bool ApplySensorSettings_CanExecute()
        {
            // Apply is enabled only while the edited values differ from the baseline.
            return (!originalConfiguration.Equals(Configuration));
        }

        public class UtcSensorConfiguration
        {
            private static readonly List<KeyValuePair<string, int>> validIirFilterValues;
            private static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues;

            public IEnumerable<KeyValuePair<string, int>> ValidIirFilterValues { get { return validIirFilterValues; } }

            public IEnumerable<KeyValuePair<string, int>> ValidMovingAverageFilterValues { get { return validMovingAverageFilterValues; } }

            /// <summary>
            /// Passes through the sensor class's list of accepted thermocouple type strings.
            /// </summary>
            public IEnumerable<string> ValidTCTypes { get { return UtcUsbSensorD2xx.ValidTCTypes; } }

            public int MovingAverageFilter { get; set; }

            public int IirFilter { get; set; }

            public string TCType { get; set; }

            public static UtcSensorConfiguration ReadFromSensor(UtcUsbSensorD2xx sensor)
            {
                var result = new UtcSensorConfiguration
                {
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue,
                    TCType = sensor.TCType,
                };

                // The filter lists hold 0 (OFF) and then 2 upward with no 1, so a device value of
                // 1 is shown as OFF.
                if (result.MovingAverageFilter == 1) { result.MovingAverageFilter = 0; }
                if (result.IirFilter == 1) { result.IirFilter = 0; }

                return result;
            }

            /// <summary>
            /// Each field is assigned only when it differs from original; TCType is compared with
            /// string equality.
            /// </summary>
            public void ApplyChangesToSensor(UtcSensorConfiguration original, UtcUsbSensorD2xx sensor)
            {
                if (!MovingAverageFilter.Equals(original.MovingAverageFilter))
                {
                    sensor.MovingAverageFilterValue = MovingAverageFilter;
                }
                if (!IirFilter.Equals(original.IirFilter))
                {
                    sensor.IirFilterValue = IirFilter;
                }
                if (!TCType.Equals(original.TCType))
                {
                    sensor.TCType = TCType; 
                }
            }

            public UtcSensorConfiguration Copy()
            {
                // Shallow MemberwiseClone suffices because the fields are ints and a string, and a
                // string cannot be modified in place.
                return (MemberwiseClone() as UtcSensorConfiguration);
            }

            /// <summary>
            /// True only when both filter values and TCType match; null gives false.
            /// </summary>
            public bool Equals(UtcSensorConfiguration other)
            {
                if (other != null)
                {
                    if (MovingAverageFilter.Equals(other.MovingAverageFilter))
                    {
                        if (IirFilter.Equals(other.IirFilter))
                        {
                            if (TCType.Equals(other.TCType))
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            public override bool Equals(object obj)
            {
                var other = (obj as UtcSensorConfiguration);
                if (other != null) return Equals(other);
                // Other types fall back to reference equality, which gives false for them and for
                // null.
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                var hash = 37;
                // Worked example: with both filters at 0, hash goes 37, then 518, then 7252,
                // before the TCType hash is added.
                hash += hash * 13 + MovingAverageFilter.GetHashCode();
                hash += hash * 13 + IirFilter.GetHashCode();
                hash += hash * 13 + TCType.GetHashCode();
                return hash;
            }

            static UtcSensorConfiguration()
            {
                // OFF followed by 2 through 255 from Range(2, 254), 255 entries in all.
                validIirFilterValues = (new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 254).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList());

                // OFF followed by 2 through 63, matching the ranges used by the TJ and IR lists.
                validMovingAverageFilterValues = (new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 62).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList());
            }
        }
    }
}
