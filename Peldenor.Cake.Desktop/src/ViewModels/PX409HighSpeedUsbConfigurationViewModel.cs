/*
 * Lets the user edit the filter, sample-rate and latency settings of one high-speed PX409 USB
 * sensor and write them back. The view model holds two snapshots: originalConfiguration, as last
 * read from the sensor, and Configuration, an editable copy bound to the UI. Applying is possible
 * only while the two differ. It pauses the sensor's channel and any running chart, writes only the
 * changed settings, re-reads the sensor to refresh both snapshots, and then resumes what it
 * paused. The nested configuration class supplies the choice lists, and the value equality this
 * comparison depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Properties;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;

namespace Peldenor.Cake.Desktop.ViewModels
{
    public class PX409HighSpeedUsbConfigurationViewModel : ViewModelBase
    {
        PX409HighSpeedUsbSensorD2xx sensor;

        /// <summary>
        /// Baseline for change detection, and the "before" values that ApplyChangesToSensor
        /// compares against.
        /// </summary>
        PX409SensorConfiguration originalConfiguration;
        /// <summary>
        /// Working copy the UI edits; it is never the same instance as originalConfiguration.
        /// </summary>
        PX409SensorConfiguration configuration;

        public PX409HighSpeedUsbConfigurationViewModel(PX409HighSpeedUsbSensorD2xx sensor)
        {
            this.sensor = sensor;
            originalConfiguration = PX409SensorConfiguration.ReadFromSensor(sensor);
            // Copying keeps edits out of the baseline; binding to the same instance would make
            // Equals always true and keep Apply disabled.
            Configuration = originalConfiguration.Copy();

            ReloadSensorSettingsCommand = new RelayCommand(ReloadFromSensor_Executed);
            ApplySensorSettingsCommand = new RelayCommand(ApplySensorSettings_Executed, ApplySensorSettings_CanExecute);
        }

        public PX409SensorConfiguration Configuration
        {
            get { return configuration; }
            // Set raises PropertyChanged, so bindings re-attach whenever a new copy object
            // replaces the old one.
            private set { base.Set(()=>Configuration, ref configuration, value); }
        }

        public System.Windows.Input.ICommand ReloadSensorSettingsCommand { get; private set; }
        public System.Windows.Input.ICommand ApplySensorSettingsCommand { get; private set; }

        void ReloadFromSensor_Executed()
        {
            // Discards edits by copying the cached baseline again. It does not query the sensor.
            Configuration = originalConfiguration.Copy();
        }

        void ApplySensorSettings_Executed()
        {
            // The same test as ApplySensorSettings_CanExecute, repeated so a direct Execute call
            // with no changes does nothing.
            if (!originalConfiguration.Equals(Configuration))
            {
                var result = MessageBox.Show("This will temporarally interrupt any monitoring, logging, or charting that is using this sensor.\r\n\r\nDo you wish to continue?",
                    "Interupt Sensor Streaming", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    var channelManager = ServiceLocator.Current.GetInstance<ChannelManager>();
                    var channelChart = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();

                    bool restartCharting = false;

                    // The channel is found by reference to this sensor. With no channel, nothing
                    // is paused and the settings are written straight away.
                    SensorChannel channel = channelManager.Channels.FirstOrDefault(c => c.Sensor == sensor);
                    if (channel != null)
                    {
                        channel.StopListening();

                        // Charting is stopped only when a channel exists. restartCharting records
                        // whether it was running, so only a chart that this method stopped gets
                        // restarted.
                        if (channelChart.IsCharting && channelChart.StopChartingCommand.CanExecute(null))
                        {
                            channelChart.StopChartingCommand.Execute(null);
                            restartCharting = true;
                        }
                    }

                    // Each setting is written only where it differs from the baseline. The sensor
                    // is then re-read, so the new baseline reflects what the sensor actually
                    // holds, not what was requested.
                    Configuration.ApplyChangesToSensor(originalConfiguration, sensor);
                    originalConfiguration = PX409SensorConfiguration.ReadFromSensor(sensor);
                    Configuration = originalConfiguration.Copy();

                    if (channel != null)
                    {
                        channel.StartListening();

                        if (channelChart != null)
                        {
                            if (restartCharting)
                            {
                                channelChart.StartChartingCommand.Execute(null);
                            }
                        }
                    }
                }
            }
        }

        bool ApplySensorSettings_CanExecute()
        {
            // True only while some edited value differs from the last snapshot read from the
            // sensor.
            return !originalConfiguration.Equals(Configuration);
        }

        /// <summary>
        /// Value object holding five sensor settings. Two instances are equal when all five values
        /// match.
        /// </summary>
        public class PX409SensorConfiguration
        {
            /// <summary>
            /// The cut off valuse for the IIR low-pass digital filter
            /// </summary>
            /// <see cref="PX409HighSpeedUsbSensorD2xx.IirFilterValue"/>
            static readonly List<KeyValuePair<string, int>> validIirFilterValues = 
                new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("OFF", 0) }
                    .Concat(from i in Enumerable.Range(2, 254)
                            select new KeyValuePair<string, int>(i.ToString(), i)).ToList();

            /// <summary>
            /// The number of values in the moving average
            /// </summary>
            /// <see cref="PX409HighSpeedUsbSensorD2xx.MovingAverageFilterValue"/>
            static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues =
                new List<KeyValuePair<string, int>> { new KeyValuePair<string, int> ( "OFF", 0 ) }
                    .Concat(from i in Enumerable.Range(2, 62)
                            select new KeyValuePair<string, int>(i.ToString(), i)).ToList();

            /// <summary>
            /// The number of samples to average into a single sample
            /// </summary>
            /// <see cref="PX409HighSpeedUsbSensorD2xx.BoxcarFilterValue"/>
            static readonly List<KeyValuePair<string, int>> validBoxcarFilterValues =
                new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("OFF", 0) }
                    .Concat(from i in new int[] { 2, 4, 8, 16 }
                            select new KeyValuePair<string, int>(i.ToString(), i)).ToList();

            /// <summary>
            /// The sample rate enumerations
            /// </summary>
            /// <see cref="PX409HighSpeedUsbSensorD2xx.AutoRate"/>
            /// <see cref="PX409HighSpeedUsbSensorD2xx.ManualRate"/>
            static readonly List<KeyValuePair<string, PX409HighSpeedSampleRate>> validSampleRateValues =
                (from fi in typeof(PX409HighSpeedSampleRate).GetFields(BindingFlags.Public | BindingFlags.Static)
                 select new KeyValuePair<string, PX409HighSpeedSampleRate>(Peldenor.Cake.Properties.Resources.ResourceManager.GetString("SampleRate_" + fi.Name), (PX409HighSpeedSampleRate)fi.GetValue(null))).ToList();

            /// <summary>
            /// The shunt resistor values
            /// </summary>
            /// <see cref="PX409HighSpeedUsbSensorD2xx.ShuntValidationValue"/>
            static readonly List<KeyValuePair<string, ShuntType>> validShuntTypeValues =
                (from fi in typeof(ShuntType).GetFields(BindingFlags.Public | BindingFlags.Static)
                 select new KeyValuePair<string, ShuntType>(fi.Name, (ShuntType)fi.GetValue(null))).ToList();

            /// <summary>
            /// The list of valid latency timeout valeus
            /// </summary>
            /// <see cref="UsbSensorBaseD2xx.LatencyTimeout"/>
            static readonly List<byte> validLatencyTimeoutValues =
                (from r in Enumerable.Range(1, 32)
                 select (byte)r).ToList();

            /// <summary>
            /// Instance wrappers so bindings can reach static lists shared by every instance. IIR
            /// offers OFF (0) plus 2–255, because Range(2, 254) ends at 255. Moving average offers
            /// OFF plus 2–63. Boxcar offers OFF, 2, 4, 8 and 16. Latency offers 1–32. The
            /// sample-rate list takes each public static enum field, with display text from the
            /// resource key "SampleRate_" plus the field name. The shunt list uses raw field names.
            /// </summary>
            public List<KeyValuePair<string, int>> ValidIirFilterValues { get { return validIirFilterValues; } }
            public List<KeyValuePair<string, int>> ValidMovingAverageFilterValues { get { return validMovingAverageFilterValues; } }
            public List<KeyValuePair<string, int>> ValidBoxcarFilterValues { get { return validBoxcarFilterValues; } }
            public List<KeyValuePair<string, PX409HighSpeedSampleRate>> ValidSampleRateValues { get { return validSampleRateValues; } }
            public List<KeyValuePair<string, ShuntType>> ValidShuntTypeValues { get { return validShuntTypeValues; } }
            public List<byte> ValidLatencyTimeoutValues { get { return validLatencyTimeoutValues; } }
            
            /// <summary>
            /// Plain auto-properties with no change notification. The view sees new values only
            /// when the whole Configuration object is replaced.
            /// </summary>
            public int MovingAverageFilter { get; set; }
            public int IirFilter { get; set; }
            public int BoxcarFilter { get; set; }
            public PX409HighSpeedSampleRate SampleRate { get; set; }
            public byte LatencyTimeout { get; set; }

            public static PX409SensorConfiguration ReadFromSensor(PX409HighSpeedUsbSensorD2xx sensor)
            {
                // Each property read goes to the sensor itself.
                var configuration = new PX409SensorConfiguration
                {
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue,
                    BoxcarFilter = sensor.BoxcarFilterValue,
                    SampleRate = sensor.SampleRate,
                    LatencyTimeout = sensor.LatencyTimeout,
                };
                
                // Move oddball 1 values to 0
                if (configuration.MovingAverageFilter == 1)
                    configuration.MovingAverageFilter = 0;

                // The choice lists contain no 1, so a reading of 1 is mapped to 0 to show as OFF.
                // For example, an IIR value of 1 becomes 0. Because the baseline then holds 0,
                // leaving it at OFF writes nothing back.
                if (configuration.IirFilter == 1)
                    configuration.IirFilter = 0;

                if (configuration.BoxcarFilter == 1)
                    configuration.BoxcarFilter = 0;

                return configuration;
            }

            /// <summary>
            /// Updates the corresponding properties that do not equal the
            /// properties of the original 
            /// </summary>
            /// <param name="original"></param>
            public void ApplyChangesToSensor(PX409SensorConfiguration original, PX409HighSpeedUsbSensorD2xx sensor)
            {
                // Compares against the passed baseline, not the sensor, so settings the user left
                // unchanged are never written.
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

            public PX409SensorConfiguration Copy()
            {
                // A shallow copy is enough here, because all five settings are value types; the
                // copy shares nothing mutable with the source.
                return this.MemberwiseClone() as PX409SensorConfiguration;
            }

            public bool Equals(PX409SensorConfiguration other)
            {
                if (other != null)
                {
                    // Compares exactly the five settings that GetHashCode mixes, which keeps the
                    // two consistent.
                    return (MovingAverageFilter.Equals(other.MovingAverageFilter) &&
                    IirFilter.Equals(other.IirFilter) &&
                    BoxcarFilter.Equals(other.BoxcarFilter) &&
                    SampleRate.Equals(other.SampleRate) &&
                    LatencyTimeout.Equals(other.LatencyTimeout));
                }

                return false;
            }

            public override bool Equals(object obj)
            {
                if (obj is PX409SensorConfiguration)
                    return Equals(obj as PX409SensorConfiguration);

                // Any other type falls back to object equality, which is false for a non-null
                // object of another type.
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                // Each step computes hash*14 + field. If every field hashes to 0, the result is
                // 37·14^5 = 19,899,488.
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
