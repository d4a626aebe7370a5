/*
 * Lets a user edit the filter, sample-rate and latency settings of a USB inline pressure sensor
 * against a snapshot read from the device. The constructor reads the snapshot and puts a copy in
 * Configuration. Reload swaps in a fresh copy of the snapshot, and Apply is enabled only while the
 * copy differs from it. On confirmation, Apply stops the listening channel and charting, writes
 * only the changed settings, rereads the sensor into a new snapshot and copy, and restarts
 * streaming in a finally block. The nested configuration class builds its picker value lists once,
 * statically, and gives value equality over the five settings.
 */
namespace Peldenor.Cake.Desktop.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Input;
    using GalaSoft.MvvmLight;

    using Peldenor.Cake.Channels;
    using Peldenor.Cake.Sensors;
    using Peldenor.Cake.Sensors.Usb;

    using CommonServiceLocator;
    using GalaSoft.MvvmLight.Command;

    public class UsbInlinePressureConfigurationViewModel : ViewModelBase
    {
        #region Private fields

        private UsbInlinePressureSensorD2xx sensor;
        /// <summary>
        /// Snapshot of the device's values: the baseline that CanExecute compares against and that
        /// ApplyChangesToSensor uses to pick which settings to write.
        /// </summary>
        private UsbInlinePressureSensorConfiguration originalConfiguration;
        /// <summary>
        /// Working copy whose settings may change while the snapshot stays as read.
        /// </summary>
        private UsbInlinePressureSensorConfiguration configuration;

        #endregion Private fields

        #region Constructors

        public UsbInlinePressureConfigurationViewModel(UsbInlinePressureSensorD2xx sensor)
        {
            this.sensor = sensor;

            this.originalConfiguration = UsbInlinePressureSensorConfiguration.ReadFromSensor(sensor);
            // A separate copy is needed: if both fields held one object, Equals would always be
            // true and Apply would never enable.
            this.Configuration = this.originalConfiguration.Copy();

            this.ReloadSensorSettingsCommand = new RelayCommand(this.ReloadFromSensor_Executed);
            this.ApplySensorSettingsCommand = new RelayCommand(this.ApplySensorSettings_Executed, this.ApplySensorSettings_CanExecute);
        }

        #endregion Constructors

        #region Properties

        public UsbInlinePressureSensorConfiguration Configuration
        {
            get
            {
                return this.configuration;
            }

            private set
            {
                // MVVM Light's Set raises PropertyChanged for Configuration when it replaces the
                // field.
                this.Set<UsbInlinePressureSensorConfiguration>(() => this.Configuration, ref this.configuration, value);
            }
        }

        #endregion Properties

        #region Commands

        public ICommand ReloadSensorSettingsCommand { get; private set; }

        public ICommand ApplySensorSettingsCommand { get; private set; }

        #endregion Commands

        #region Command Implementations

        /// <summary>
        /// Does not query the device: it restores the working copy from the stored snapshot,
        /// discarding edits not yet applied.
        /// </summary>
        private void ReloadFromSensor_Executed()
        {
            this.Configuration = this.originalConfiguration.Copy();
        }

        private void ApplySensorSettings_Executed()
        {
            // With nothing to write, returns before prompting.
            if (this.originalConfiguration.Equals(this.Configuration))
            {
                return;
            }

            var result = MessageBox.Show("This will temporarally interrupt any monitoring, logging, or charting that is using this sensor.\r\n\r\n" + "Do you wish to continue?", "Interupt Sensor Streaming", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // On No, nothing is touched and the edits stay pending.
            if (result == MessageBoxResult.Yes)
            {
                var cm = ServiceLocator.Current.GetInstance<ChannelManager>();
                var ccvm = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();

                bool wasCharting = false;

                // Only the first channel whose Sensor matches is paused; if none matches, no
                // streaming is interrupted.
                SensorChannel channel = cm.Channels.FirstOrDefault(c => c.Sensor == this.sensor);

                // Suspend any communication that may be using the port temporarally (if there is a channel using the device)
                if (channel != null)
                {
                    channel.StopListening();

                    // wasCharting becomes true only when this code stopped charting, so the
                    // finally block restarts only charting it stopped itself.
                    if (ccvm.IsCharting && ccvm.StopChartingCommand.CanExecute(null))
                    {
                        ccvm.StopChartingCommand.Execute(null);
                        wasCharting = true;
                    }
                }

                try
                {
                    // Write/Read to/from Sensor
                    this.Configuration.ApplyChangesToSensor(this.originalConfiguration, this.sensor);

                    // NOTE: We assigned something from the sensor to itself, since we know what it was originally set too. However, there is a chance that the value that was truncated invalidates our original configuration.
                    // To remidy this we will read all the values back from the sensor and attempt to reassign them to our configuration.
                    this.originalConfiguration = UsbInlinePressureSensorConfiguration.ReadFromSensor(this.sensor);
                    // The new copy equals the new snapshot, so Apply disables again until the next
                    // edit.
                    this.Configuration = this.originalConfiguration.Copy();
                }
                finally
                {
                    // Streaming resumes only after the read-back, so the read never competes with
                    // channel traffic, and also when the write or read fails.
                    if (channel != null)
                    {
                        // Restart communication
                        channel.StartListening();

                        // Start charting again if we stopped it
                        if (ccvm != null)
                        {
                            if (wasCharting)
                            {
                                ccvm.StartChartingCommand.Execute(null);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polled by the command, so the button's state follows every change to the working copy's
        /// settings.
        /// </summary>
        private bool ApplySensorSettings_CanExecute()
        {
            return !this.originalConfiguration.Equals(this.Configuration);
        }

        #endregion Command Implementations

        /// <summary>
        /// Settings of one sensor plus the value lists a picker can offer for each; ReadFromSensor
        /// creates it, Copy duplicates it.
        /// </summary>
        public class UsbInlinePressureSensorConfiguration
        {
            #region Private static fields

            /// <summary>
            /// Static, so every instance shares the same lists, built once by the static
            /// constructor.
            /// </summary>
            private static readonly List<KeyValuePair<string, int>> validIirFilterValues;
            private static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues;
            private static readonly List<KeyValuePair<string, int>> validBoxcarFilterValues;
            private static readonly List<KeyValuePair<string, PX409HighSpeedSampleRate>> validSampleRateValues;
            private static readonly List<KeyValuePair<string, ShuntType>> validShuntTypeValues;
            private static readonly List<byte> validLatencyTimeoutValues;

            #endregion Private static fields

            #region Static constructor

            static UsbInlinePressureSensorConfiguration()
            {
                // IIR choices are "OFF" (0), then 2 through 255 (Range(2, 254)): 255 entries, with
                // 1 absent because ReadFromSensor reports it as 0.
                validIirFilterValues = new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 254).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList();
                // Moving-average choices are "OFF" plus 2 through 63, 63 entries in all.
                validMovingAverageFilterValues = new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(Enumerable.Range(2, 62).Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList();
                // Boxcar allows only OFF, 2, 4, 8 or 16.
                validBoxcarFilterValues = new[] { new KeyValuePair<string, int>("OFF", 0) }.Concat(new int[] { 2, 4, 8, 16 }.Select(i => new KeyValuePair<string, int>(i.ToString(), i))).ToList();
                // Labels come from resources keyed "SampleRate_" plus each enum member name;
                // ResourceManager.GetString gives null for a missing key, leaving that entry
                // without a label.
                validSampleRateValues = typeof(PX409HighSpeedSampleRate).GetFields(BindingFlags.Static | BindingFlags.Public).Select(fi => new KeyValuePair<string, PX409HighSpeedSampleRate>(Peldenor.Cake.Properties.Resources.ResourceManager.GetString("SampleRate_" + fi.Name), (PX409HighSpeedSampleRate)fi.GetValue(null))).ToList();
                // Shunt types are labelled with their raw enum member names.
                validShuntTypeValues = typeof(ShuntType).GetFields(BindingFlags.Static | BindingFlags.Public).Select(fi => new KeyValuePair<string, ShuntType>(fi.Name, (ShuntType)fi.GetValue(null))).ToList();
                // Latency timeout choices are the bytes 1 through 32.
                validLatencyTimeoutValues = Enumerable.Range(1, 32).Select(r => (byte)r).ToList();
            }

            #endregion Static constructor

            #region Public properties

            public List<KeyValuePair<string, int>> ValidIirFilterValues
            {
                get
                {
                    return validIirFilterValues;
                }
            }

            public List<KeyValuePair<string, int>> ValidMovingAverageFilterValues
            {
                get
                {
                    return validMovingAverageFilterValues;
                }
            }

            public List<KeyValuePair<string, int>> ValidBoxcarFilterValues
            {
                get
                {
                    return validBoxcarFilterValues;
                }
            }

            public List<KeyValuePair<string, PX409HighSpeedSampleRate>> ValidSampleRateValues
            {
                get
                {
                    return validSampleRateValues;
                }
            }

            public List<KeyValuePair<string, ShuntType>> ValidShuntTypeValues
            {
                get
                {
                    return validShuntTypeValues;
                }
            }

            public List<byte> ValidLatencyTimeoutValues
            {
                get
                {
                    return validLatencyTimeoutValues;
                }
            }

            /// <summary>
            /// Edited settings; Equals, GetHashCode and ApplyChangesToSensor all use these five.
            /// </summary>
            public int MovingAverageFilter { get; set; }

            public int IirFilter { get; set; }

            public int BoxcarFilter { get; set; }

            public PX409HighSpeedSampleRate SampleRate { get; set; }

            public byte LatencyTimeout { get; set; }

            #endregion Public properties

            /// <summary>
            /// Reads each setting from the device once; the caller must pause other traffic on the
            /// sensor where needed, as Apply does.
            /// </summary>
            public static UsbInlinePressureSensorConfiguration ReadFromSensor(UsbInlinePressureSensorD2xx sensor)
            {
                var config = new UsbInlinePressureSensorConfiguration
                {
                    MovingAverageFilter = sensor.MovingAverageFilterValue,
                    IirFilter = sensor.IirFilterValue,
                    BoxcarFilter = sensor.BoxcarFilterValue,
                    SampleRate = sensor.SampleRate,
                    LatencyTimeout = sensor.LatencyTimeout
                };

                // A filter value of 1 is stored as 0 so it matches the "OFF" entry; for example, a
                // device IIR of 1 becomes 0. If the user keeps OFF, ApplyChangesToSensor sees 0
                // equal to 0 and writes nothing.
                if (config.MovingAverageFilter == 1)
                {
                    config.MovingAverageFilter = 0;
                }

                if (config.IirFilter == 1)
                {
                    config.IirFilter = 0;
                }

                if (config.BoxcarFilter == 1)
                {
                    config.BoxcarFilter = 0;
                }

                return config;
            }

            /// <summary>
            /// Writes each setting that differs from original, in a fixed order: moving average,
            /// IIR, boxcar, sample rate, latency. If one write throws, the later ones are skipped,
            /// and the caller's finally still restarts streaming. original must be the snapshot the
            /// working copy was compared against.
            /// </summary>
            public void ApplyChangesToSensor(UsbInlinePressureSensorConfiguration original, UsbInlinePressureSensorD2xx sensor)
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
            /// MemberwiseClone gives an independent copy here because all instance state is value
            /// typed; the lists are static and not part of the instance.
            /// </summary>
            public UsbInlinePressureSensorConfiguration Copy()
            {
                return this.MemberwiseClone() as UsbInlinePressureSensorConfiguration;
            }

            #region Equality Comparison

            /// <summary>
            /// Value equality over the five settings only; the static lists play no part.
            /// </summary>
            public bool Equals(UsbInlinePressureSensorConfiguration other)
            {
                if (other == null)
                {
                    return false;
                }

                return this.MovingAverageFilter.Equals(other.MovingAverageFilter) && this.IirFilter.Equals(other.IirFilter) && this.BoxcarFilter.Equals(other.BoxcarFilter) && this.SampleRate.Equals(other.SampleRate) && this.LatencyTimeout.Equals(other.LatencyTimeout);
            }

            public override bool Equals(object obj)
            {
                var other = obj as UsbInlinePressureSensorConfiguration;
                if (other != null)
                {
                    return this.Equals(other);
                }

                // Reached for null or a non-configuration object; base reference equality cannot
                // match this, so the result is false.
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                // Each step multiplies by 14 and adds the next field's hash, wrapping on overflow
                // in the default unchecked context. For example, with MovingAverageFilter 4 the
                // first step gives 37 + 481 + 4 = 522.
                int hash = 37;
                hash += hash * 13 + this.MovingAverageFilter.GetHashCode();
                hash += hash * 13 + this.IirFilter.GetHashCode();
                hash += hash * 13 + this.BoxcarFilter.GetHashCode();
                hash += hash * 13 + this.SampleRate.GetHashCode();
                hash += hash * 13 + this.LatencyTimeout.GetHashCode();

                return hash;
            }

            #endregion Equality Comparison
        }
    }
}
