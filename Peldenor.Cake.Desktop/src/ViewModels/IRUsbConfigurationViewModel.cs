/*
 * Lets a dialog edit an IR USB sensor's moving-average filter, IIR filter and emissivity, then
 * write the edits back to the device. The constructor reads the sensor once into a baseline and
 * exposes an editable copy as Configuration. The two commands either restore that copy or push the
 * differences to the sensor. Applying asks the user first, pauses the sensor's channel and any
 * charting found through the service locator, writes only the changed values, re-reads the sensor
 * as the new baseline and then resumes what it paused.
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
    /// Backing viewmodel for the IRUsbSensorD2xx sensor configuration dialog
    /// </summary>
    public class IRUsbConfigurationViewModel : ViewModelBase
    {
        private IRUsbSensorD2xx sensor;
        /// <summary>
        /// Baseline as last read from the device; it decides whether Apply is enabled and which
        /// fields ApplyChangesToSensor writes.
        /// </summary>
        private IRSensorConfiguration originalConfiguration;
        /// <summary>
        /// Editable copy bound to the dialog, kept as a separate instance from the baseline so that
        /// edits can be compared against it.
        /// </summary>
        private IRSensorConfiguration configuration;

        public IRUsbConfigurationViewModel(IRUsbSensorD2xx sensor)
        {
            this.sensor = sensor;
            originalConfiguration = IRSensorConfiguration.ReadFromSensor(sensor);
            // A copy rather than the same object, otherwise every edit would also change the
            // baseline and Equals would always report no change.
            Configuration = originalConfiguration.Copy();
            ReloadSensorSettingsCommand = new RelayCommand(ReloadFromSensor_Executed);
            ApplySensorSettingsCommand = new RelayCommand(ApplySensorSettings_Executed, ApplySensorSettings_CanExecute);
        }

        public IRSensorConfiguration Configuration
        {
            get { return configuration; }
            // Set raises PropertyChanged when the reference changes; the inner properties raise no
            // notifications, so replacing the whole object is what refreshes bound controls.
            private set { Set(() => Configuration, ref configuration, value); }
        }

        public ICommand ReloadSensorSettingsCommand { get; private set; }

        public ICommand ApplySensorSettingsCommand { get; private set; }

        private void ReloadFromSensor_Executed()
        {
            // Discards edits by restoring the last-read baseline; it does not query the sensor
            // again.
            Configuration = originalConfiguration.Copy();
        }

        private void ApplySensorSettings_Executed()
        {
            // Repeats the CanExecute check, so an unchanged configuration neither prompts nor
            // interrupts streaming.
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
                    // Only the first channel fed by this sensor is paused; with no such channel
                    // the settings are written without stopping anything or touching charting.
                    var channel = manager.Channels.FirstOrDefault(c => c.Sensor == sensor);
                    if (channel != null)
                    {
                        channel.StopListening();

                        // wasCharting is set only when charting is stopped here, so charting that
                        // was already off is not started afterwards.
                        if (viewmodel.IsCharting)
                        {
                            if (viewmodel.StopChartingCommand.CanExecute(null))
                            {
                                viewmodel.StopChartingCommand.Execute(null);
                                wasCharting = true;
                            }
                        }
                    }

                    // Writes only the fields that differ from the baseline; for example, baseline
                    // IIR 0 and edited IIR 8 sends 8 and leaves the other settings alone.
                    Configuration.ApplyChangesToSensor(originalConfiguration, sensor);
                    // Re-reading, rather than keeping the edited values, makes the baseline match
                    // what the sensor reports after the write, which also disables Apply again.
                    originalConfiguration = IRSensorConfiguration.ReadFromSensor(sensor);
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
            // Apply stays enabled only while the edit differs from the baseline.
            return (!originalConfiguration.Equals(Configuration));
        }

        public class IRSensorConfiguration
        {
            /// <summary>
            /// Shared lists built once in the static constructor; each entry pairs the display text
            /// with the value written to the sensor.
            /// </summary>
            private static readonly List<KeyValuePair<string, int>> validIirFilterValues;
            private static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues;
            private static readonly List<KeyValuePair<string, double>> validEmissivityValues;

            public IEnumerable<KeyValuePair<string, int>> ValidIirFilterValues { get { return validIirFilterValues; } }

            public IEnumerable<KeyValuePair<string, int>> ValidMovingAverageFilterValues { get { return validMovingAverageFilterValues; } }

            public IEnumerable<KeyValuePair<string, double>> ValidEmissivityValues { get { return validEmissivityValues; } }

            public int MovingAverageFilter { get; set; }

            public int IirFilter { get; set; }

            public double Emissivity { get; set; }

            public static IRSensorConfiguration ReadFromSensor(IRUsbSensorD2xx sensor)
            {
                var result = new IRSensorConfiguration
                {
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue,
                    Emissivity = sensor.Emissivity,
                };

                // The lists offer 0 as OFF and start their numeric entries at 2, so a device value
                // of 1 is shown as OFF; if it is left as OFF, it equals the baseline and nothing
                // is written back.
                if (result.MovingAverageFilter == 1) { result.MovingAverageFilter = 0; }
                if (result.IirFilter == 1) { result.IirFilter = 0; }

                return result;
            }

            /// <summary>
            /// Compares each field with original and assigns only those that changed; emissivity
            /// uses exact double equality.
            /// </summary>
            public void ApplyChangesToSensor(IRSensorConfiguration original, IRUsbSensorD2xx sensor)
            {
                if (!MovingAverageFilter.Equals(original.MovingAverageFilter))
                {
                    sensor.MovingAverageFilterValue = MovingAverageFilter;
                }
                if (!IirFilter.Equals(original.IirFilter))
                {
                    sensor.IirFilterValue = IirFilter;
                }
                if (!Emissivity.Equals(original.Emissivity))
                {
                    sensor.Emissivity = Emissivity;
                }
            }

            public IRSensorConfiguration Copy()
            {
                // MemberwiseClone is enough here because every property is an int or a double, so
                // the copy shares no mutable state with its source.
                return (MemberwiseClone() as IRSensorConfiguration);
            }

            public bool Equals(IRSensorConfiguration other)
            {
                if (other != null)
                {
                    if (MovingAverageFilter.Equals(other.MovingAverageFilter))
                    {
                        if (IirFilter.Equals(other.IirFilter))
                        {
                            if (Emissivity.Equals(other.Emissivity))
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
                var other = (obj as IRSensorConfiguration);
                if (other != null) return Equals(other);
                // Objects of other types fall back to reference equality, which gives false for
                // them and for null.
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                var hash = 37;
                // Worked example: with both filters at 0, hash goes 37, then 37 + 481 + 0 = 518,
                // then 518 + 6734 + 0 = 7252, before the emissivity term is added.
                hash += hash * 13 + MovingAverageFilter.GetHashCode();
                hash += hash * 13 + IirFilter.GetHashCode();
                hash += hash * 13 + Emissivity.GetHashCode();
                return hash;
            }

            static IRSensorConfiguration()
            {
                // Yields OFF (0) followed by 2 through 255, 255 entries in all.
                validIirFilterValues = (new [] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 254).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList());

                // Range(2, 62) yields 2 to 63, as the UTC and TJ moving-average lists do.
                validMovingAverageFilterValues = (new [] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 62).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList());

                // Range(10, 91) yields 10 to 100, giving 0.10 to 1.00 in steps of 0.01 with
                // two-decimal labels.
                validEmissivityValues = Enumerable.Range(10, 91).Select(i => new KeyValuePair<string, double>((i / 100.0).ToString("0.00"), (i / 100.0))).ToList();
            }
        }
    }
}
