/*
 * Backs a settings dialog for one USB inline sensor. It reads the device's settings into a
 * baseline plus an editable copy, writes changed filter, sample-rate and latency values back on
 * Apply, and launches an external calibration wizard. Apply and Calibrate both stop listening on
 * the sensor's channel, and stop the chart when it includes that channel, before touching the
 * device; they restart both afterwards. Calibration closes the sensor and runs the wizard on a
 * background task. Back on the UI thread it reopens the sensor, rereads its settings, resets the
 * channel's unit and saturation alarms, and clears grid statistics when anything changed. The
 * nested configuration class supplies the option lists, device read and write, copying and the
 * value equality that decides whether Apply is enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Properties;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;

namespace Peldenor.Cake.Desktop.ViewModels
{
    public class UsbInlineConfigurationViewModel : ViewModelBase
    {
        /// <summary>
        /// Fixed excitation that the constructor multiplies the sensor's ratiometric outputs by; it
        /// is a constant and is not read from the device.
        /// </summary>
        private const double temporaryInlineProvidedExcitation = 4.096;
        /// <summary>
        /// Signalled only after the wizard process has really started, or failed to start. The
        /// continuation polls it with WaitOne(0), which consumes the signal, so the sensor is
        /// reloaded only when a wizard ran or was tried. It is Reset again in the finally block so
        /// a later run starts unsignalled.
        /// </summary>
        private readonly AutoResetEvent shouldReloadAfterWizard = new AutoResetEvent(false);
        /// <summary>
        /// The device this dialog edits; the wizard path closes it and reopens it with Initialize.
        /// </summary>
        private UsbInlineSensorD2xx sensor;
        /// <summary>
        /// Baseline as last read from the device. Equality against it enables Apply,
        /// ApplyChangesToSensor diffs against it, and it is replaced after every Apply and every
        /// wizard reload.
        /// </summary>
        private UsbInlineSensorConfiguration originalConfiguration;
        /// <summary>
        /// Editable copy exposed through Configuration; bindings change its properties in place, so
        /// it drifts from the baseline until Apply or Reload.
        /// </summary>
        private UsbInlineSensorConfiguration configuration;
        /// <summary>
        /// Ratiometric outputs are captured once from the sensor in the constructor and are not
        /// refreshed after calibration.
        /// </summary>
        private double userSensorZeroScaleRatiometricOutput;
        private double userSensorFullScaleRatiometricOutput;
        /// <summary>
        /// Each absolute output equals ratiometric output times excitation; for example 0.1 × 4.096
        /// gives 0.4096.
        /// </summary>
        private double? userSensorZeroScaleOutput;
        private double? userSensorFullScaleOutput;
        private double? userSensorExcitation;
        /// <summary>
        /// Static, so while any instance's wizard is running, Calibrate is disabled in every
        /// instance of this view model.
        /// </summary>
        private static bool isRunningUsbhWizard;

        public UsbInlineConfigurationViewModel(UsbInlineSensorD2xx sensor)
        {
            this.sensor = sensor;
            // The baseline is read before the copy is made, so the dialog opens with no pending
            // changes and Apply disabled.
            originalConfiguration = UsbInlineSensorConfiguration.ReadFromSensor(sensor);
            Configuration = originalConfiguration.Copy();
            this.userSensorExcitation = UsbInlineConfigurationViewModel.temporaryInlineProvidedExcitation;
            this.userSensorZeroScaleRatiometricOutput = this.sensor.UserSensorZeroScaleRatiometricOutput;
            this.userSensorFullScaleRatiometricOutput = this.sensor.UserSensorFullScaleRatiometricOutput;
            this.userSensorZeroScaleOutput = userSensorZeroScaleRatiometricOutput * userSensorExcitation;
            this.userSensorFullScaleOutput = userSensorFullScaleRatiometricOutput * userSensorExcitation;
            this.ReloadSensorSettingsCommand = new RelayCommand(ReloadFromSensor_Executed);
            // The can-execute delegates are evaluated when WPF requeries commands, which the
            // wizard continuation forces with InvalidateRequerySuggested.
            this.ApplySensorSettingsCommand = new RelayCommand(ApplySensorSettings_Executed, ApplySensorSettings_CanExecute);
            this.CalibrateInlineCommand = new RelayCommand(CalibrateInlineCommand_Executed, CalibrateInlineCommand_CanExecute);
        }

        public UsbInlineSensorConfiguration Configuration
        {
            get { return configuration; }
            // MvvmLight's Set compares through the overridden value Equals; a copy equal to the
            // current value is not stored and raises no change notification.
            private set { Set(() => Configuration, ref configuration, value); }
        }

        public ICommand ReloadSensorSettingsCommand { get; private set; }

        public ICommand ApplySensorSettingsCommand { get; private set; }

        public ICommand CalibrateInlineCommand { get; private set; }

        private void ReloadFromSensor_Executed()
        {
            // Discards edits by replacing the copy with a fresh clone of the baseline; when
            // nothing was edited, Set sees equal values and leaves the field as it is.
            Configuration = originalConfiguration.Copy();
        }

        private void ApplySensorSettings_Executed()
        {
            // Nothing happens unless at least one setting differs from the baseline, which matches
            // the can-execute rule.
            if (!originalConfiguration.Equals(Configuration))
            {
                MessageBoxResult streamingResult = MessageBox.Show("This will temporarally interrupt any monitoring, logging, or charting that is using " +
                    "this sensor.\r\n\r\nDo you wish to continue?", "Interupt Sensor Streaming", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (streamingResult == MessageBoxResult.Yes)
                {
                    ChannelManager channelManager = ServiceLocator.Current.GetInstance<ChannelManager>();
                    ChannelChartViewModel chart = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();

                    //get the channel for this sensor
                    bool shouldResumeCharting = false;
                    // The channel is found by its Sensor property; when no channel uses this
                    // sensor, the settings are still written but there is nothing to pause or
                    // resume.
                    SensorChannel channel = channelManager.Channels.FirstOrDefault(c => c.Sensor == this.sensor);
                    if (channel != null)
                    {
                        // Listening stops before the writes so the channel does not read from the
                        // device while it is being reconfigured.
                        channel.StopListening();
                        // Charting is stopped only if this channel is one of the chart's channels;
                        // shouldResumeCharting records that, so only a chart stopped here is
                        // restarted below.
                        if (chart.IsCharting && chart.StopChartingCommand.CanExecute(null) && chart.Channels.Any(c => c.Channel == channel))
                        {
                            chart.StopChartingCommand.Execute(null);
                            shouldResumeCharting = true;
                        }
                    }

                    // Only fields that differ from the baseline are written to the device.
                    Configuration.ApplyChangesToSensor(originalConfiguration, sensor);
                    // Rereads rather than trusting the edited values, so the new baseline is what
                    // the device actually holds; a filter switched off may read back as 1, which
                    // ReadFromSensor maps to 0 so it still matches the edit.
                    originalConfiguration = UsbInlineSensorConfiguration.ReadFromSensor(sensor);
                    // The new copy equals the new baseline, which disables Apply again.
                    Configuration = originalConfiguration.Copy();

                    if (channel != null)
                    {
                        channel.StartListening();
                        if (chart != null)
                        {
                            if (shouldResumeCharting)
                            {
                                chart.StartChartingCommand.Execute(null);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Apply is enabled exactly when the edited copy differs from the baseline in any of the
        /// thirteen compared settings.
        /// </summary>
        private bool ApplySensorSettings_CanExecute()
        {
            return !originalConfiguration.Equals(Configuration);
        }

        private void CalibrateInlineCommand_Executed()
        {
            MessageBoxResult streamingResult = MessageBox.Show("This will temporarally interrupt any monitoring, logging, or charting that is using " +
                "this sensor.\r\n\r\nDo you wish to continue?", "Interupt Sensor Streaming", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            if (streamingResult == MessageBoxResult.Yes)
            {
                ChannelManager channelManager = ServiceLocator.Current.GetInstance<ChannelManager>();
                ChannelChartViewModel chart = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();
                // The grid is resolved here so the continuation can clear this channel's
                // statistics if calibration changes the configuration.
                ChannelGridViewModel grid = ServiceLocator.Current.GetInstance<ChannelGridViewModel>();
                bool shouldResumeCharting = false;

                //get the channel for this sensor
                SensorChannel channel = channelManager.Channels.FirstOrDefault(c => c.Sensor == this.sensor);
                if (channel != null)
                {
                    channel.StopListening();
                    // Unlike Apply, this also requires the chart row to be included in the chart;
                    // that flag is tested again after reload when units change.
                    if (chart.IsCharting && chart.StopChartingCommand.CanExecute(null) && chart.Channels.Any(c => c.Channel == channel && c.IncludeInChart))
                    {
                        chart.StopChartingCommand.Execute(null);
                        shouldResumeCharting = true;
                    }
                    // The sensor is closed only when a channel was found, and the reload below
                    // runs only in that case.
                    sensor.Close();
                }

                // Runs on a task so that WaitForExit does not block the UI thread; the
                // continuation is scheduled back onto the captured UI context.
                Task.Factory.StartNew(() =>
                {
                    // The wizard executable is looked up in the same folder as the running
                    // assembly and receives the sensor's USB serial number as its only argument.
                    var wizardProcessInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "USBH_Wizard.exe"),
                        Arguments = sensor.UsbSerialNumber
                    };
                    using (var wizardProcess = new Process { EnableRaisingEvents = true, StartInfo = wizardProcessInfo })
                    {
                        // Start returning false means no new process was started; the event is
                        // then not set, so no reload happens. An exception from Start faults the
                        // task and is handled in the continuation.
                        if (wizardProcess.Start())
                        {
                            // Set only after a successful start; the continuation clears it on
                            // every outcome, including a fault.
                            isRunningUsbhWizard = true;
                            shouldReloadAfterWizard.Set();
                            // Blocks this background task until the wizard exits, so the
                            // continuation runs only after the wizard has released the device.
                            wizardProcess.WaitForExit();
                        }
                    }
                }).ContinueWith(tt =>
                {
                    // A wizard that could not be started is reported, and the sensor is reopened
                    // below as after a run that changed nothing.
                    if (tt.IsFaulted)
                    {
                        // Task exceptions arrive wrapped in an AggregateException, so the message
                        // is taken from InnerException, the exception thrown by Start.
                        MessageBox.Show("The calibration wizard could not be started: " + tt.Exception.InnerException.Message,
                            "Calibration Wizard", MessageBoxButton.OK, MessageBoxImage.Hand);
                        shouldReloadAfterWizard.Set();
                    }

                    // Clears the shared flag before requerying, so the Calibrate buttons of every
                    // instance are enabled again.
                    isRunningUsbhWizard = false;
                    // Forces WPF to re-evaluate CanExecute now, because clearing a static field
                    // raises no notification by itself.
                    CommandManager.InvalidateRequerySuggested();

                    //reconnect and reload the configuration
                    if (channel != null && shouldReloadAfterWizard.WaitOne(0))
                    {
                        try
                        {
                            // Reopens the device closed before the wizard; a SensorException from
                            // here or from later reads goes to the catch block.
                            sensor.Initialize();

                            //update the operating configuration as the channels scaling needs to be updated
                            // and alarms changed for the new measurements
                            var result = UsbInlineSensorConfiguration.ReadFromSensor(sensor);
                            // Compared against the baseline taken before the wizard, so a unit
                            // change made by the wizard is detected here.
                            var unitsChanged = !(originalConfiguration.UserSensorUnits == result.UserSensorUnits);
                            if (unitsChanged)
                            {
                                channel.Configuration.ChannelUnit = result.UserSensorUnits;
                            }

                            // Linear scaling from counts to user units: slope = (high − low) /
                            // (full counts − zero counts). For example, with low 0, high 100, zero
                            // 1000 counts and full 11000 counts, the slope is 0.01 unit per count.
                            double slope = (sensor.UserSensorHighOutputScaleValue - sensor.UserSensorLowOutputScaleValue)
                                / (sensor.UserFullScaleOutputCounts - sensor.UserZeroScaleOutputCounts);
                            // The offset makes zero-scale counts map to the low value; with the
                            // numbers above, 0 − 0.01 × 1000 gives −10.
                            double offset = sensor.UserSensorLowOutputScaleValue - (slope * sensor.UserZeroScaleOutputCounts);
                            // Saturation thresholds are ±SaturationAlarmCounts passed through the
                            // same line; for C counts with the example scaling, upper is 0.01·C −
                            // 10 and lower is −0.01·C − 10.
                            var saturationUpper = ((UsbInlineSensorD2xx.SaturationAlarmCounts * slope) + offset);
                            var saturationLower = ((-UsbInlineSensorD2xx.SaturationAlarmCounts * slope) + offset);

                            // The high and low overload alarms are replaced on every reload, both
                            // latching and enabled, with thresholds in the sensor's current units.
                            channel.Configuration.SensorOverloadAlarmHigh = new ChannelAlarm
                            {
                                Title = "Saturation Alarm High",
                                IsLowAlarm = false,
                                AlarmUnit = sensor.UserSensorUnits,
                                TriggerValue = saturationUpper,
                                IsLatchingAlarm = true,
                                ColorDescription = "Red",
                                IsEnabled = true,
                            };
                            channel.Configuration.SensorOverloadAlarmLow = new ChannelAlarm
                            {
                                Title = "Saturation Alarm Low",
                                IsLowAlarm = true,
                                AlarmUnit = sensor.UserSensorUnits,
                                TriggerValue = saturationLower,
                                IsLatchingAlarm = true,
                                ColorDescription = "Red",
                                IsEnabled = true,
                            };

                            // Any difference in the thirteen compared settings clears min/max,
                            // tare, alarms and overload alarms for this channel, since values
                            // recorded before calibration no longer use the same scaling.
                            if (!originalConfiguration.Equals(result) && grid != null)
                            {
                                var gridChannel = grid.Channels.FirstOrDefault(c => c.Channel == channel);
                                if (gridChannel != null)
                                {
                                    gridChannel.ClearHighLowCommand.Execute(null);
                                    gridChannel.ClearTareCommand.Execute(null);
                                    gridChannel.ClearAlarmsCommand.Execute(null);
                                    gridChannel.ClearOverloadAlarmsCommand.Execute(null);
                                }
                            }

                            // Becomes the new baseline; any unapplied edits in the dialog are
                            // discarded.
                            this.originalConfiguration = result;
                            Configuration = originalConfiguration.Copy();

                            channel.StartListening();
                            if (chart != null)
                            {
                                if (shouldResumeCharting)
                                {
                                    if (unitsChanged)
                                    {
                                        //it wont include the channel if the units changed
                                        var newChartChannel = chart.Channels.FirstOrDefault(c => c.Channel == channel && c.IncludeInChart);
                                        // When the units changed, the channel is taken out of the
                                        // chart before it restarts, so the chart resumes with the
                                        // remaining channels only.
                                        if (newChartChannel != null)
                                        {
                                            newChartChannel.IncludeInChart = false;
                                        }
                                    }
                                    chart.StartChartingCommand.Execute(null);
                                }
                            }
                        }
                        catch (SensorException)
                        {
                            // On a connection failure the channel is not restarted, charting is
                            // not resumed, and the channel is removed from the manager.
                            MessageBox.Show("Error connecting to configured sensor. " +
                                "Please close any other applications that might be " +
                                "communicating with this device and run the Detect " +
                                "Sensors tool.", "Communication Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                            //remove channel from channel manager...
                            channelManager.Channels.Remove(channel);
                        }
                        finally
                        {
                            shouldReloadAfterWizard.Reset();
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Disabled while any wizard launched from any instance is running.
        /// </summary>
        private bool CalibrateInlineCommand_CanExecute()
        {
            return !UsbInlineConfigurationViewModel.isRunningUsbhWizard;
        }

        /// <summary>
        /// Snapshot of a sensor's settings with value equality. The view model keeps two of these,
        /// a device baseline and an editable copy, and compares them to decide what Apply writes
        /// and whether it is enabled.
        /// </summary>
        public class UsbInlineSensorConfiguration : INotifyPropertyChanged
        {
            /// <summary>
            /// Option lists are static and built once, so every instance exposes the same list
            /// objects.
            /// </summary>
            private static readonly List<KeyValuePair<string, int>> validIirFilterValues;
            private static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues;
            private static readonly List<KeyValuePair<string, int>> validBoxcarFilterValues;
            private static readonly List<KeyValuePair<string, PX409HighSpeedSampleRate>> validSampleRateValues;
            private static readonly List<KeyValuePair<string, ShuntType>> validShuntTypeValues;
            private static readonly List<byte> validLatencyTimeoutValues;

            static UsbInlineSensorConfiguration()
            {
                // OFF (0) followed by 2 to 255, since Range(2, 254) yields 254 values ending at
                // 255; 256 entries in all. 1 is left out because ReadFromSensor reports a stored 1
                // as 0.
                validIirFilterValues = new[] { new KeyValuePair<string, int>("OFF", 0) }
                    .Concat(Enumerable.Range(2, 254).Select(i => new KeyValuePair<string, int>(i.ToString(), i)))
                    .ToList();
                // OFF (0) followed by 2 to 63, 63 entries; 1 is left out for the same reason as
                // the IIR list.
                validMovingAverageFilterValues = new[] { new KeyValuePair<string, int>("OFF", 0) }
                    .Concat(Enumerable.Range(2, 62).Select(i => new KeyValuePair<string, int>(i.ToString(), i)))
                    .ToList();
                // OFF (0) plus the four powers of two from 2 to 16.
                validBoxcarFilterValues = new[] { new KeyValuePair<string, int>("OFF", 0) }
                    .Concat(new[] { 2, 4, 8, 16 }.Select(i => new KeyValuePair<string, int>(i.ToString(), i)))
                    .ToList();
                // One entry per public static field of the sample-rate type, in declaration order;
                // each label comes from the resource named SampleRate_ plus the field name, and
                // ResourceManager returns null when no such resource exists.
                validSampleRateValues = typeof(PX409HighSpeedSampleRate)
                    .GetFields(BindingFlags.Static | BindingFlags.Public)
                    .Select(fi => new KeyValuePair<string, PX409HighSpeedSampleRate>(
                        Resources.ResourceManager.GetString("SampleRate_" + fi.Name),
                        (PX409HighSpeedSampleRate)fi.GetValue(null)))
                    .ToList();
                // Shunt-type entries use the raw field name as their label, with no resource
                // lookup.
                validShuntTypeValues = typeof(ShuntType)
                    .GetFields(BindingFlags.Static | BindingFlags.Public)
                    .Select(fi => new KeyValuePair<string, ShuntType>(fi.Name, (ShuntType)fi.GetValue(null)))
                    .ToList();
                // Latency timeouts 1 to 32 as bytes; 0 is not offered.
                validLatencyTimeoutValues = Enumerable.Range(1, 32).Select(r => (byte)r).ToList();
            }

            public event PropertyChangedEventHandler PropertyChanged;

            [SuppressMessage("Microsoft.Usage", "CA1819:PropertiesShouldNotReturnArrays", MessageId = "Peldenor.Cake.Desktop.ViewModels.UsbInlineConfigurationViewModel.UsbInlineSensorConfiguration.ValidIirFilterValues")]
            public List<KeyValuePair<string, int>> ValidIirFilterValues
            {
                get { return validIirFilterValues; }
            }

            [SuppressMessage("Microsoft.Usage", "CA1819:PropertiesShouldNotReturnArrays", MessageId = "Peldenor.Cake.Desktop.ViewModels.UsbInlineConfigurationViewModel.UsbInlineSensorConfiguration.ValidMovingAverageFilterValues")]
            public List<KeyValuePair<string, int>> ValidMovingAverageFilterValues
            {
                get { return validMovingAverageFilterValues; }
            }

            [SuppressMessage("Microsoft.Usage", "CA1819:PropertiesShouldNotReturnArrays", MessageId = "Peldenor.Cake.Desktop.ViewModels.UsbInlineConfigurationViewModel.UsbInlineSensorConfiguration.ValidBoxcarFilterValues")]
            public List<KeyValuePair<string, int>> ValidBoxcarFilterValues
            {
                get { return validBoxcarFilterValues; }
            }

            [SuppressMessage("Microsoft.Usage", "CA1819:PropertiesShouldNotReturnArrays", MessageId = "Peldenor.Cake.Desktop.ViewModels.UsbInlineConfigurationViewModel.UsbInlineSensorConfiguration.ValidSampleRateValues")]
            public List<KeyValuePair<string, PX409HighSpeedSampleRate>> ValidSampleRateValues
            {
                get { return validSampleRateValues; }
            }

            [SuppressMessage("Microsoft.Usage", "CA1819:PropertiesShouldNotReturnArrays", MessageId = "Peldenor.Cake.Desktop.ViewModels.UsbInlineConfigurationViewModel.UsbInlineSensorConfiguration.ValidShuntTypeValues")]
            public List<KeyValuePair<string, ShuntType>> ValidShuntTypeValues
            {
                get { return validShuntTypeValues; }
            }

            [SuppressMessage("Microsoft.Usage", "CA1819:PropertiesShouldNotReturnArrays", MessageId = "Peldenor.Cake.Desktop.ViewModels.UsbInlineConfigurationViewModel.UsbInlineSensorConfiguration.ValidLatencyTimeoutValues")]
            public List<byte> ValidLatencyTimeoutValues
            {
                get { return validLatencyTimeoutValues; }
            }

            /// <summary>
            /// The settings below are plain auto-properties and raise no PropertyChanged when set.
            /// </summary>
            public EngineeringUnit UserSensorUnits { get; set; }

            public PressureReferenceType UserSensorPressureReference { get; set; }

            public int MovingAverageFilter { get; set; }

            public int IirFilter { get; set; }

            public int BoxcarFilter { get; set; }

            public PX409HighSpeedSampleRate SampleRate { get; set; }

            public byte LatencyTimeout { get; set; }

            public double UserSensorLowScale { get; set; }

            public double UserSensorHighScale { get; set; }

            public double UserSensorLowCounts { get; set; }

            public double UserSensorHighCounts { get; set; }

            public double UserSensorLowOutputScaleValue { get; set; }

            public double UserSensorHighOutputScaleValue { get; set; }

            /// <summary>
            /// Builds a snapshot by reading every property from the device; the zero/full scale and
            /// counts properties are stored under the Low/High names used here.
            /// </summary>
            public static UsbInlineSensorConfiguration ReadFromSensor(UsbInlineSensorD2xx sensor)
            {
                var result = new UsbInlineSensorConfiguration
                {
                    UserSensorUnits = sensor.UserSensorUnits,
                    UserSensorLowScale = sensor.UserSensorZeroScale,
                    UserSensorHighScale = sensor.UserSensorFullScale,
                    UserSensorLowOutputScaleValue = sensor.UserSensorLowOutputScaleValue,
                    UserSensorHighOutputScaleValue = sensor.UserSensorHighOutputScaleValue,
                    UserSensorLowCounts = sensor.UserZeroScaleOutputCounts,
                    UserSensorHighCounts = sensor.UserFullScaleOutputCounts,
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue,
                    BoxcarFilter = sensor.BoxcarFilterValue,
                    SampleRate = sensor.SampleRate,
                    LatencyTimeout = sensor.LatencyTimeout,
                };
                // The pressure reference is read only for pressure units; otherwise it keeps its
                // default enum value. If the sensor reports a pressure unit with a null reference,
                // Nullable.Value throws InvalidOperationException.
                if (sensor.UserSensorIsPressureUnit)
                {
                    result.UserSensorPressureReference = sensor.PressureReference.Value;
                }

                //filter values can return 1 when off, 1 will also be stored even if set to 0 by user
                if (result.MovingAverageFilter == 1)
                    result.MovingAverageFilter = 0;
                if (result.IirFilter == 1)
                    result.IirFilter = 0;
                if (result.BoxcarFilter == 1)
                    result.BoxcarFilter = 0;

                return result;
            }

            /// <summary>
            /// Writes only the moving-average, IIR and boxcar filters, sample rate and latency
            /// timeout, each only when it differs from the baseline passed in, in that order. Unit,
            /// scale, count and pressure-reference fields are never written here.
            /// </summary>
            public void ApplyChangesToSensor(UsbInlineSensorConfiguration original, UsbInlineSensorD2xx sensor)
            {
                if (!this.MovingAverageFilter.Equals(original.MovingAverageFilter))
                {
                    sensor.MovingAverageFilterValue = this.MovingAverageFilter;
                }
                if (!this.IirFilter.Equals(original.IirFilter))
                {
                    sensor.IirFilterValue = this.IirFilter;
                }
                if (!this.BoxcarFilter.Equals(original.BoxcarFilter))
                {
                    sensor.BoxcarFilterValue = this.BoxcarFilter;
                }
                if (!this.SampleRate.Equals(original.SampleRate))
                {
                    sensor.SampleRate = this.SampleRate;
                }
                if (!this.LatencyTimeout.Equals(original.LatencyTimeout))
                {
                    sensor.LatencyTimeout = this.LatencyTimeout;
                }
            }

            /// <summary>
            /// MemberwiseClone copies every field, including the PropertyChanged delegate, so
            /// handlers attached to the source are also attached to the copy.
            /// </summary>
            public UsbInlineSensorConfiguration Copy()
            {
                return this.MemberwiseClone() as UsbInlineSensorConfiguration;
            }

            /// <summary>
            /// True only when all thirteen settings match; null gives false. Doubles are compared
            /// with exact ==, so values that differ in any bit are unequal.
            /// </summary>
            public bool Equals(UsbInlineSensorConfiguration other)
            {
                if (other != null)
                {
                    if (this.UserSensorUnits == other.UserSensorUnits &&
                        this.UserSensorLowScale == other.UserSensorLowScale &&
                        this.UserSensorHighScale == other.UserSensorHighScale &&
                        this.UserSensorLowCounts == other.UserSensorLowCounts &&
                        this.UserSensorHighCounts == other.UserSensorHighCounts &&
                        this.UserSensorLowOutputScaleValue == other.UserSensorLowOutputScaleValue &&
                        this.UserSensorHighOutputScaleValue == other.UserSensorHighOutputScaleValue &&
                        this.UserSensorPressureReference == other.UserSensorPressureReference)
                    {
                        if (this.MovingAverageFilter.Equals(other.MovingAverageFilter))
                        {
                            if (this.IirFilter.Equals(other.IirFilter))
                            {
                                if (this.BoxcarFilter.Equals(other.BoxcarFilter) &&
                                    this.SampleRate.Equals(other.SampleRate) &&
                                    this.LatencyTimeout.Equals(other.LatencyTimeout))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Another configuration uses the value comparison above; anything else, including
            /// null, falls back to reference equality and so gives false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is UsbInlineSensorConfiguration)
                {
                    return Equals(obj as UsbInlineSensorConfiguration);
                }
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                // Each step computes hash = hash × 14 + field hash; the first step gives 37 × 14 +
                // h = 518 + h. The same thirteen fields as Equals are used, so equal snapshots
                // hash equally, and overflow wraps in the default unchecked context.
                int hash = 37;
                hash += (hash * 13) + UserSensorUnits.GetHashCode();
                hash += (hash * 13) + UserSensorLowScale.GetHashCode();
                hash += (hash * 13) + UserSensorHighScale.GetHashCode();
                hash += (hash * 13) + UserSensorLowCounts.GetHashCode();
                hash += (hash * 13) + UserSensorHighCounts.GetHashCode();
                hash += (hash * 13) + UserSensorLowOutputScaleValue.GetHashCode();
                hash += (hash * 13) + UserSensorHighOutputScaleValue.GetHashCode();
                hash += (hash * 13) + UserSensorPressureReference.GetHashCode();
                hash += (hash * 13) + MovingAverageFilter.GetHashCode();
                hash += (hash * 13) + IirFilter.GetHashCode();
                hash += (hash * 13) + BoxcarFilter.GetHashCode();
                hash += (hash * 13) + SampleRate.GetHashCode();
                hash += (hash * 13) + LatencyTimeout.GetHashCode();
                return hash;
            }

            protected void OnPropertyChanged(PropertyChangedEventArgs args)
            {
                // The handler is copied to a local so that an unsubscribe between the null check
                // and the call cannot leave a null delegate to invoke.
                var handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, args);
                }
            }

            /// <summary>
            /// Convenience wrapper that builds the event args from a property name.
            /// </summary>
            protected void RaisePropertyChanged(string propertyName)
            {
                OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
