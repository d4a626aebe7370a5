/*
 * Lets the user view and edit a USB inline load sensor's filter, sample-rate and latency settings,
 * then write back only the settings that changed. The constructor reads the sensor into an
 * original snapshot and exposes a copy of it as the editable Configuration. Reload throws away
 * edits by copying the snapshot again, and Apply is enabled only while the edited copy differs
 * from the snapshot. Applying asks for confirmation and stops the first channel using this sensor,
 * and charting if it is running. It then pushes the differences, re-reads the sensor as the new
 * snapshot, and restarts listening and charting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.Cake.Sensors;
using System.Windows;
using Peldenor.Cake.Sensors.Usb;
using System.Windows.Input;
using CommonServiceLocator;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Properties;

namespace Peldenor.Cake.Desktop.ViewModels
{
    public class UsbInlineLoadConfigurationViewModel : ViewModelBase
    {
        #region UsbInlineLoadConfiguration

        /// <summary>
        /// Holds one set of editable sensor settings, plus static option lists for the view's
        /// pickers.
        /// </summary>
        public class UsbInlineLoadSensorConfiguration
        {
            #region Static Properties

            /// <summary>
            /// "OFF" maps to 0, followed by 2 through 255, since Range(2, 254) yields 254 values
            /// ending at 255. There is no entry for 1, which is why ReadFromSensor turns a sensor
            /// value of 1 into 0.
            /// </summary>
            private static readonly List<KeyValuePair<string, int>> validIirFilterValues =
                new KeyValuePair<string, int>[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(
                Enumerable.Range(2, 254).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList();

            public List<KeyValuePair<string, int>> ValidIirFilterValues 
            {
                get { return validIirFilterValues; }
            }

            /// <summary>
            /// "OFF" (0), then 2 through 63; as with the IIR list, 1 is left out.
            /// </summary>
            private static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues =
                new KeyValuePair<string, int>[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(
                Enumerable.Range(2, 62).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList();

            public List<KeyValuePair<string, int>> ValidMovingAverageFilterValues 
            { 
                get { return validMovingAverageFilterValues; }
            }

            /// <summary>
            /// Only "OFF" (0) and the values 2, 4, 8 and 16 are offered.
            /// </summary>
            private static readonly List<KeyValuePair<string, int>> validBoxcarFilterValues =
                new KeyValuePair<string, int>[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(
                new[] { 2, 4, 8, 16 }.Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList();

            public List<KeyValuePair<string, int>> ValidBoxcarFilterValues
            {
                get { return validBoxcarFilterValues; }
            }

            /// <summary>
            /// Builds one entry per public static field of the enum, which is one per member, and
            /// labels it with the resource string "SampleRate_" plus the member name.
            /// ResourceManager.GetString returns null when that key is absent, leaving the label
            /// empty.
            /// </summary>
            private static readonly List<KeyValuePair<string, PX409HighSpeedSampleRate>> validSampleRateValues =
                typeof(PX409HighSpeedSampleRate).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(fi =>
                    new KeyValuePair<string, PX409HighSpeedSampleRate>(Resources.ResourceManager.GetString("SampleRate_" + fi.Name),
                        (PX409HighSpeedSampleRate)fi.GetValue(null))).ToList();

            public List<KeyValuePair<string, PX409HighSpeedSampleRate>> ValidSampleRateValues
            {
                get { return validSampleRateValues; }
            }

            /// <summary>
            /// These labels are the raw enum member names; no resource lookup is done here.
            /// </summary>
            private static readonly List<KeyValuePair<string, ShuntType>> validShuntTypeValues =
                typeof(ShuntType).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(fi =>
                    new KeyValuePair<string, ShuntType>(fi.Name, (ShuntType)fi.GetValue(null))).ToList();
            public List<KeyValuePair<string, ShuntType>> ValidShuntTypeValues
            {
                get { return validShuntTypeValues; }
            }

            /// <summary>
            /// The values 1 through 32 as bytes; all of them fit, so the unchecked cast never
            /// wraps.
            /// </summary>
            private static readonly List<byte> validLatencyTimeoutValues =
                Enumerable.Range(1, 32).Select(r => unchecked((byte)r)).ToList();

            public List<byte> ValidLatencyTimeoutValues
            {
                get { return validLatencyTimeoutValues; }
            }

            #endregion

            #region Instance Properties

            public int MovingAverageFilter { get; set; }
            public int IirFilter { get; set; }
            public int BoxcarFilter { get; set; }
            public PX409HighSpeedSampleRate SampleRate { get; set; }
            public byte LatencyTimeout { get; set; }

            #endregion

            /// <summary>
            /// Takes a snapshot of the sensor's current settings. A filter value of 1 is stored as
            /// 0 because the option lists have no 1 entry; for example, an IirFilterValue of 1
            /// reads back as IirFilter 0 and selects "OFF".
            /// </summary>
            public static UsbInlineLoadSensorConfiguration ReadFromSensor(UsbInlineLoadSensorD2xx sensor)
            {
                var result = new UsbInlineLoadSensorConfiguration()
                {
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue,
                    BoxcarFilter = sensor.BoxcarFilterValue,
                    SampleRate = sensor.SampleRate,
                    LatencyTimeout = sensor.LatencyTimeout
                };

                if (result.MovingAverageFilter == 1)
                    result.MovingAverageFilter = 0;
                if (result.IirFilter == 1)
                    result.IirFilter = 0;
                if (result.BoxcarFilter == 1)
                    result.BoxcarFilter = 0;

                return result;
            }

            /// <summary>
            /// Writes only the properties that differ from original, so untouched settings are
            /// never sent to the device. For example, if only SampleRate was edited, only
            /// sensor.SampleRate is assigned.
            /// </summary>
            public void ApplyChangesToSensor(UsbInlineLoadSensorConfiguration original, UsbInlineLoadSensorD2xx sensor)
            {
                if (!MovingAverageFilter.Equals(original.MovingAverageFilter))
                    sensor.MovingAverageFilterValue = MovingAverageFilter;

                if (!IirFilter.Equals(original.IirFilter))
                    sensor.IirFilterValue = IirFilter;

                if (!BoxcarFilter.Equals(original.BoxcarFilter))
                    sensor.BoxcarFilterValue = BoxcarFilter;

                if (!SampleRate.Equals(original.SampleRate))
                    sensor.SampleRate = SampleRate;

                if (!LatencyTimeout.Equals(original.LatencyTimeout))
                    sensor.LatencyTimeout = LatencyTimeout;
            }

            /// <summary>
            /// A shallow copy is enough because every property is a value type, so the copy and the
            /// source never share state.
            /// </summary>
            public UsbInlineLoadSensorConfiguration Copy()
            {
                return MemberwiseClone() as UsbInlineLoadSensorConfiguration;
            }

            /// <summary>
            /// Value equality over all five settings; a null argument gives false.
            /// </summary>
            public bool Equals(UsbInlineLoadSensorConfiguration other)
            {
                if (other != null)
                {
                    if (MovingAverageFilter.Equals(other.MovingAverageFilter) &&
                        IirFilter.Equals(other.IirFilter) &&
                        BoxcarFilter.Equals(other.BoxcarFilter) &&
                        SampleRate.Equals(other.SampleRate) &&
                        LatencyTimeout.Equals(other.LatencyTimeout))
                    {
                        return true;
                    }
                }

                return false;
            }

            public override bool Equals(object obj)
            {
                var other = obj as UsbInlineLoadSensorConfiguration;
                if (other != null)
                {
                    return Equals(other);
                }

                // Anything that is not a configuration falls back to object reference equality.
                return base.Equals(obj);
            }

            /// <summary>
            /// Each step computes result*14 + hash, combining the same five fields that Equals
            /// compares. For example, starting from 37 with MovingAverageFilter 0, the first step
            /// gives 37*14 + 0 = 518.
            /// </summary>
            public override int GetHashCode()
            {
                int result = 37;
                result += result * 13 + MovingAverageFilter.GetHashCode();
                result += result * 13 + IirFilter.GetHashCode();
                result += result * 13 + BoxcarFilter.GetHashCode();
                result += result * 13 + SampleRate.GetHashCode();
                result += result * 13 + LatencyTimeout.GetHashCode();
                return result;
            }
        }

        #endregion

        #region Fields and Constructor

        UsbInlineLoadSensorD2xx sensor;
        /// <summary>
        /// The last values read from the sensor. Comparing it with Configuration decides whether
        /// Apply is enabled and which settings get written.
        /// </summary>
        UsbInlineLoadSensorConfiguration originalConfiguration;

        public UsbInlineLoadConfigurationViewModel(UsbInlineLoadSensorD2xx sensor)
        {
            this.sensor = sensor;
            originalConfiguration = UsbInlineLoadSensorConfiguration.ReadFromSensor(sensor);
            // Edits go to a separate copy so the snapshot stays intact for comparison and for
            // Reload.
            Configuration = originalConfiguration.Copy();
            ReloadSensorSettingsCommand =
                new RelayCommand(ReloadFromSensor_Executed);
            ApplySensorSettingsCommand =
                new RelayCommand(ApplySensorSettings_Executed, ApplySensorSettings_CanExecute);
        }

        #endregion

        #region Instance Properties

        UsbInlineLoadSensorConfiguration configuration;
        public UsbInlineLoadSensorConfiguration Configuration
        {
            get { return configuration; }
            // Set raises PropertyChanged, so the view rebinds whenever the whole configuration
            // object is replaced.
            private set
            {
                Set(() => Configuration, ref configuration, value);
            }
        }

        #endregion

        #region Commands / Methods

        public ICommand ReloadSensorSettingsCommand { get; private set; }
        void ReloadFromSensor_Executed()
        {
            // Discards edits by copying the stored snapshot; the sensor itself is not queried
            // again.
            Configuration = originalConfiguration.Copy();
        }

        public ICommand ApplySensorSettingsCommand { get; private set; }
        void ApplySensorSettings_Executed()
        {
            // Does nothing when no setting has changed.
            if (!originalConfiguration.Equals(Configuration))
            {
                var result = MessageBox.Show("This will temporarally interrupt any monitoring, logging, or charting that is using this sensor.\r\n\r\nDo you wish to continue?",
                    "Interupt Sensor Streaming", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    var manager = ServiceLocator.Current.GetInstance<ChannelManager>();
                    var chart = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();
                    bool resumeChart = false;

                    // Matches the exact sensor instance. If no channel uses it, the settings are
                    // written without stopping listening or charting.
                    var channel = manager.Channels.FirstOrDefault(c => c.Sensor == sensor);
                    if (channel != null)
                    {
                        channel.StopListening();

                        // resumeChart is set only when charting was actually stopped here, so
                        // charting is restarted afterwards only in that case.
                        if (chart.IsCharting && chart.StopChartingCommand.CanExecute(null))
                        {
                            chart.StopChartingCommand.Execute(null);
                            resumeChart = true;
                        }
                    }

                    // Must use the old snapshot as the baseline so that only the user's edits are
                    // written.
                    Configuration.ApplyChangesToSensor(originalConfiguration, sensor);
                    // Re-reading stores what the sensor now reports, with the 1-to-0 mapping
                    // applied, rather than what was requested. Configuration becomes a copy of
                    // this snapshot, so Apply turns disabled again.
                    originalConfiguration = UsbInlineLoadSensorConfiguration.ReadFromSensor(sensor);
                    Configuration = originalConfiguration.Copy();

                    if (channel != null)
                    {
                        // Listening resumes only after the new settings are in place, and always
                        // when a channel was found, even if charting was not stopped.
                        channel.StartListening();

                        if (chart != null)
                        {
                            if (resumeChart)
                                chart.StartChartingCommand.Execute(null);
                        }
                    }
                }
            }
        }
        bool ApplySensorSettings_CanExecute()
        {
            // Apply stays enabled exactly while the edited settings differ from the snapshot.
            return !originalConfiguration.Equals(Configuration);
        }

        #endregion
    }
}
