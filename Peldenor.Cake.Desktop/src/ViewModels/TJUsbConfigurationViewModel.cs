/*
 * Lets a dialog edit a TJ USB sensor's moving-average and IIR filter settings, then write them
 * back to the device. The constructor reads the sensor into a baseline and binds an editable copy
 * as Configuration. Reload restores that copy, and Apply pushes only the changed fields after user
 * confirmation. Applying first pauses the channel fed by this sensor and any running chart, and it
 * resumes both after re-reading the sensor as the new baseline.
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
    /// Backing viewmodel for the TJUsbSensorD2xx sensor configuration dialog
    /// </summary>
    public class TJUsbConfigurationViewModel : ViewModelBase
    {
        private TJUsbSensorD2xx sensor;
        /// <summary>
        /// Last state read from the device; it is the reference for enabling Apply and for choosing
        /// which fields to write.
        /// </summary>
        private TJSensorConfiguration originalConfiguration;
        /// <summary>
        /// Editable copy bound to the dialog, kept distinct from the baseline so that edits are
        /// detectable.
        /// </summary>
        private TJSensorConfiguration configuration;

        public TJUsbConfigurationViewModel(TJUsbSensorD2xx sensor)
        {
            this.sensor = sensor;
            originalConfiguration = TJSensorConfiguration.ReadFromSensor(sensor);
            // Copying keeps edits from mutating the baseline, which would make Apply permanently
            // disabled.
            Configuration = originalConfiguration.Copy();
            ReloadSensorSettingsCommand = new RelayCommand(ReloadFromSensor_Executed);
            ApplySensorSettingsCommand = new RelayCommand(ApplySensorSettings_Executed, ApplySensorSettings_CanExecute);
        }

        public TJSensorConfiguration Configuration
        {
            get { return configuration; }
            // Replacing the object raises PropertyChanged; the inner properties do not notify, so
            // this swap is what refreshes the dialog.
            private set { Set(() => Configuration, ref configuration, value); }
        }

        public ICommand ReloadSensorSettingsCommand { get; private set; }

        public ICommand ApplySensorSettingsCommand { get; private set; }

        private void ReloadFromSensor_Executed()
        {
            // Restores the last-read values without querying the sensor again.
            Configuration = originalConfiguration.Copy();
        }

        private void ApplySensorSettings_Executed()
        {
            // Repeats the CanExecute check, so an unchanged configuration causes no prompt and no
            // interruption.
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
                    // Only the first matching channel is paused; when none matches, the write
                    // happens without stopping listening or charting.
                    var channel = manager.Channels.FirstOrDefault(c => c.Sensor == sensor);
                    if (channel != null)
                    {
                        channel.StopListening();

                        if (viewmodel.IsCharting)
                        {
                            if (viewmodel.StopChartingCommand.CanExecute(null))
                            {
                                viewmodel.StopChartingCommand.Execute(null);
                                // Remembers that charting was stopped here, so only charting this
                                // method halted is restarted.
                                wasCharting = true;
                            }
                        }
                    }

                    // Sends only the fields that differ from the baseline; for example, a moving
                    // average changed from 0 to 16 writes 16 and leaves the IIR filter untouched.
                    Configuration.ApplyChangesToSensor(originalConfiguration, sensor);
                    // The sensor is re-read so that the baseline reflects what the device reports
                    // after the write, which also disables Apply again.
                    originalConfiguration = TJSensorConfiguration.ReadFromSensor(sensor);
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

        public class TJSensorConfiguration
        {
            private static readonly List<KeyValuePair<string, int>> validIirFilterValues;
            private static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues;

            public IEnumerable<KeyValuePair<string, int>> ValidIirFilterValues { get { return validIirFilterValues; } }

            public IEnumerable<KeyValuePair<string, int>> ValidMovingAverageFilterValues { get { return validMovingAverageFilterValues; } }

            public int MovingAverageFilter { get; set; }

            public int IirFilter { get; set; }

            public static TJSensorConfiguration ReadFromSensor(TJUsbSensorD2xx sensor)
            {
                var result = new TJSensorConfiguration
                {
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue,
                };

                // The selectable lists contain 0 (OFF) and then 2 upward but no 1, so a device
                // value of 1 is mapped to 0 and shown as OFF.
                if (result.MovingAverageFilter == 1) { result.MovingAverageFilter = 0; }
                if (result.IirFilter == 1) { result.IirFilter = 0; }

                return result;
            }

            /// <summary>
            /// Writes each field only when it differs from original, so unchanged settings are not
            /// re-sent.
            /// </summary>
            public void ApplyChangesToSensor(TJSensorConfiguration original, TJUsbSensorD2xx sensor)
            {
                if (!MovingAverageFilter.Equals(original.MovingAverageFilter))
                {
                    sensor.MovingAverageFilterValue = MovingAverageFilter;
                }
                if (!IirFilter.Equals(original.IirFilter))
                {
                    sensor.IirFilterValue = IirFilter;
                }
            }

            public TJSensorConfiguration Copy()
            {
                // Both properties are ints, so a shallow MemberwiseClone gives an independent
                // copy.
                return (MemberwiseClone() as TJSensorConfiguration);
            }

            /// <summary>
            /// Equal only when both filter values match; null gives false.
            /// </summary>
            public bool Equals(TJSensorConfiguration other)
            {
                if (other != null)
                {
                    if (MovingAverageFilter.Equals(other.MovingAverageFilter))
                    {
                        if (IirFilter.Equals(other.IirFilter))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            public override bool Equals(object obj)
            {
                var other = (obj as TJSensorConfiguration);
                if (other != null) return Equals(other);
                // Other types fall back to reference equality, which gives false for them and for
                // null.
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                var hash = 37;
                // Worked example: with both filters at 0, hash goes 37, then 37 + 481 = 518, then
                // 518 + 6734 = 7252.
                hash += hash * 13 + MovingAverageFilter.GetHashCode();
                hash += hash * 13 + IirFilter.GetHashCode();
                return hash;
            }

            static TJSensorConfiguration()
            {
                // OFF (0) followed by 2 through 255 from Range(2, 254), 255 entries in all.
                validIirFilterValues = (new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 254).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList());

                // OFF followed by 2 through 63, 63 entries in all.
                validMovingAverageFilterValues = (new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 62).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList());
            }
        }
    }
}
