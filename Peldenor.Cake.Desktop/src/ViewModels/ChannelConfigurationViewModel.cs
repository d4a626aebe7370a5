/*
 * Builds the view models for the channel configuration screen: a list that mirrors the channel
 * manager's channels, and one item per channel that exposes its units, measurement source, alarms,
 * process scaling and rate choices. The outer class follows the manager's collection changes and
 * selects the first item added while nothing is selected. Each item picks a sensor-specific
 * configuration view model once, in its constructor, and later casts it to decide which rates to
 * offer and how a rate change reaches the sensor. A rate change that runs the sensor's apply
 * command is rolled back when that command still reports it can run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;

namespace Peldenor.Cake.Desktop.ViewModels
{
    public partial class ChannelConfigurationViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the channels; its Channels collection is what the item list mirrors.
        /// </summary>
        private ChannelManager channelManager;

        /// <summary>
        /// The list starts with the manager's channels, as detection may have made them before this
        /// view model is built, and then follows the manager's change notifications.
        /// </summary>
        public ChannelConfigurationViewModel(ChannelManager channelManager)
        {
            this.channelManager = channelManager;

            // Created before the replay below, because the handler writes the replayed channels
            // into it.
            this.Channels = new ObservableCollection<ChannelConfigurationItemViewModel>();
            this.channelManager.Channels.CollectionChanged += Channels_CollectionChanged;
            // ToList takes a snapshot for the replayed event, so channels made before this point
            // and channels added later both go through the same handler.
            this.Channels_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, this.channelManager.Channels.ToList()));
        }

        public ObservableCollection<ChannelConfigurationItemViewModel> Channels { get; private set; }

        private ChannelConfigurationItemViewModel selectedChannel;
        public ChannelConfigurationItemViewModel SelectedChannel
        {
            get
            {
                return this.selectedChannel;
            }
            set
            {
                // Set raises PropertyChanged only when the new item differs from the current one.
                Set(() => this.SelectedChannel, ref this.selectedChannel, value);
            }
        }

        /// <summary>
        /// Items are matched to channels by reference. Each removed channel drops every item
        /// wrapping it, and each added channel gets a new item appended at the end, whatever index
        /// the event gives. Removal runs before addition, so in a Replace event the old item goes
        /// out before the new one comes in.
        /// </summary>
        private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var ch in e.OldItems.Cast<Channel>())
                {
                    // ToList copies the matches first, because removing from Channels while the
                    // Where query is still enumerating it would throw.
                    this.Channels
                        .Where(vm => vm.Channel == ch)
                        .ToList()
                        .ForEach(vm => this.Channels.Remove(vm));
                }
            }

            if (e.NewItems != null)
            {
                foreach (var ch in e.NewItems.Cast<Channel>())
                {
                    var channelVM = new ChannelConfigurationItemViewModel(ch);
                    this.Channels.Add(channelVM);
                    // Only the first channel added while nothing is selected becomes selected;
                    // when three channels are replayed at start, the first of them is selected.
                    if (this.SelectedChannel == null) this.SelectedChannel = channelVM;
                }
            }
        }

        public partial class ChannelConfigurationItemViewModel : ViewModelBase
        {
            /// <summary>
            /// The wrapped model channel; the process, alarm and unit members read and write
            /// through it.
            /// </summary>
            private Channel channel;

            /// <summary>
            /// Polling intervals offered for every sensor channel. The key is TimeSpan? so the
            /// streaming case can put a null entry meaning the sensor's own rate in front of them.
            /// The values here are all non-null, so each boxes to a plain TimeSpan when copied into
            /// the object-keyed rate list, and the ChannelRate setter's TimeSpan test matches it.
            /// </summary>
            private static Dictionary<TimeSpan?, string> validPollingRates = new Dictionary<TimeSpan?, string>()
            {
                { TimeSpan.FromSeconds(1), "1s" },
                { TimeSpan.FromSeconds(3), "3s" },
                { TimeSpan.FromSeconds(5), "5s" },
                { TimeSpan.FromSeconds(10), "10s" },
                { TimeSpan.FromSeconds(15), "15s" },
                { TimeSpan.FromSeconds(30), "30s" },
                { TimeSpan.FromMinutes(1), "1min" },
                { TimeSpan.FromMinutes(3), "3min" },
                { TimeSpan.FromMinutes(5), "5min" },
                { TimeSpan.FromMinutes(10), "10min" },
                { TimeSpan.FromMinutes(15), "15min" },
                { TimeSpan.FromMinutes(30), "30min" },
            };

            /// <summary>
            /// Display refresh limits keyed by interval. Rates that divide a second evenly use
            /// ticks: TicksPerSecond / 4 is 2,500,000 ticks, 250 ms, for 4 Hz. Rates that do not
            /// divide evenly use milliseconds rounded down: 1000 / 3 gives 333 ms for 3 Hz and 1000
            /// / 7 gives 142 ms for 7 Hz.
            /// </summary>
            private static Dictionary<TimeSpan, string> validMaxDisplayUpdateRates = new Dictionary<TimeSpan, string>()
            {
                { new TimeSpan(TimeSpan.TicksPerSecond), "1 Hz" },
                { new TimeSpan(TimeSpan.TicksPerSecond / 2), "2 Hz" },
                { TimeSpan.FromMilliseconds(333), "3 Hz" },
                { new TimeSpan(TimeSpan.TicksPerSecond / 4), "4 Hz" },
                { new TimeSpan(TimeSpan.TicksPerSecond / 5), "5 Hz" },
                { TimeSpan.FromMilliseconds(166), "6 Hz" },
                { TimeSpan.FromMilliseconds(142), "7 Hz" },
                { new TimeSpan(TimeSpan.TicksPerSecond / 8), "8 Hz" },
                { TimeSpan.FromMilliseconds(111), "9 Hz" },
                { new TimeSpan(TimeSpan.TicksPerSecond / 10), "10 Hz" },
            };

            /// <summary>
            /// Maps the alarm's boolean type flag to its label: true is a low alarm and false a
            /// high one.
            /// </summary>
            private static Dictionary<bool, string> validAlarmTypes = new Dictionary<bool, string>()
            {
                { true, "Low" },
                { false, "High" },
            };

            /// <summary>
            /// Setup order matters. ValidUnits must exist before DetermineValidUnits fills it, and
            /// SensorConfigurationVM must be assigned before the rate block, which tests its type
            /// to choose the sample rates offered.
            /// </summary>
            public ChannelConfigurationItemViewModel(Channel channel)
            {
                this.channel = channel;
                // ProcessFactor and ProcessOffset read straight from the configuration. Any
                // configuration property whose name starts with "Process" is therefore re-raised
                // under the same name, so their bindings refresh.
                this.channel.Configuration.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName.StartsWith("Process")) RaisePropertyChanged(e.PropertyName);
                };

                this.ValidUnits = new ObservableCollection<KeyValuePair<EngineeringUnit, string>>();
                // One alarm view model per alarm already on the configuration, in the same order;
                // the add and delete commands keep the two lists in step afterwards.
                this.Alarms = new ObservableCollection<AlarmViewModel>(
                    channel.Configuration.Alarms.Select(a => new AlarmViewModel(a))
                );

                // Null for channels that are not sensor channels; those get no rate lists and keep
                // a null rate.
                var sensorChannel = this.channel as SensorChannel;
                this.DetermineValidUnits();
                this.DetermineMeasurementSource();
                this.SensorConfigurationVM = this.DetermineSensorConfigurationVM();
                if (sensorChannel != null)
                {
                    // Streaming sensors get the null "Sensor Sampling Rate" entry ahead of the
                    // fixed intervals in ValidPollingRates.
                    if (sensorChannel.Sensor is IStreamMeasurements)
                    {
                        this.ValidPollingRates = new KeyValuePair<TimeSpan?, string>[] {
                            new KeyValuePair<TimeSpan?, string>(null, "Sensor Sampling Rate")
                        }
                                .Concat(validPollingRates);

                        // A stored polling interval wins. Only when it is null does the matching
                        // sensor block below fall back to the sensor's configured sample rate.
                        this.channelRate = sensorChannel.PollingRate;
                        var usbLoadChannel = this.SensorConfigurationVM as LC411HighSpeedUsbConfigurationViewModel;
                        if (usbLoadChannel != null)
                        {
                            // Builds the combined rate list: the sensor's sample rates, in reverse
                            // of the order the configuration lists them, then the polling
                            // intervals. Each configured pair is flipped, so the sample rate
                            // becomes the key and its text the label. Add throws if the same key
                            // appears twice.
                            var validChannelRates = new Dictionary<object, string>();
                            foreach (var kv in usbLoadChannel.Configuration.ValidSampleRateValues.AsEnumerable().Reverse())
                            {
                                validChannelRates.Add(kv.Value, kv.Key);
                            }
                            foreach (var pollingRate in validPollingRates)
                                validChannelRates.Add(pollingRate.Key, pollingRate.Value);

                            this.ValidChannelRates = validChannelRates;

                            // With no stored interval, the selection starts on the sensor's
                            // current sample rate; otherwise it starts on the stored interval.
                            if (this.channelRate == null) this.channelRate = usbLoadChannel.Configuration.SampleRate;
                        }

                        var usbConnChannel = this.SensorConfigurationVM as PX409HighSpeedUsbConfigurationViewModel;
                        if (usbConnChannel != null)
                        {
                            // Same rate list and fallback as above, for the PX409 high-speed
                            // configuration view model.
                            var validChannelRates = new Dictionary<object, string>();
                            foreach (var kv in usbConnChannel.Configuration.ValidSampleRateValues.AsEnumerable().Reverse())
                            {
                                validChannelRates.Add(kv.Value, kv.Key);
                            }
                            foreach (var pollingRate in validPollingRates)
                                validChannelRates.Add(pollingRate.Key, pollingRate.Value);

                            this.ValidChannelRates = validChannelRates;

                            if (this.channelRate == null) this.channelRate = usbConnChannel.Configuration.SampleRate;
                        }

                        var usbPressureChannel = this.SensorConfigurationVM as UsbInlinePressureConfigurationViewModel;
                        if (usbPressureChannel != null)
                        {
                            // Same rate list and fallback, for the inline pressure configuration
                            // view model.
                            var validChannelRates = new Dictionary<object, string>();
                            foreach (var kv in usbPressureChannel.Configuration.ValidSampleRateValues.AsEnumerable().Reverse())
                            {
                                validChannelRates.Add(kv.Value, kv.Key);
                            }
                            foreach (var pollingRate in validPollingRates)
                                validChannelRates.Add(pollingRate.Key, pollingRate.Value);

                            this.ValidChannelRates = validChannelRates;

                            if (this.channelRate == null) this.channelRate = usbPressureChannel.Configuration.SampleRate;
                        }

                        var usbLoadInlineChannel = this.SensorConfigurationVM as UsbInlineLoadConfigurationViewModel;
                        if (usbLoadInlineChannel != null)
                        {
                            // Same rate list and fallback, for the inline load configuration view
                            // model.
                            var validChannelRates = new Dictionary<object, string>();
                            foreach (var kv in usbLoadInlineChannel.Configuration.ValidSampleRateValues.AsEnumerable().Reverse())
                            {
                                validChannelRates.Add(kv.Value, kv.Key);
                            }
                            foreach (var pollingRate in validPollingRates)
                                validChannelRates.Add(pollingRate.Key, pollingRate.Value);

                            this.ValidChannelRates = validChannelRates;

                            if (this.channelRate == null) this.channelRate = usbLoadInlineChannel.Configuration.SampleRate;
                        }

                        var px51HighSpeedChannel = this.SensorConfigurationVM as PX51HighSpeedUsbConfigurationViewModel;
                        if (px51HighSpeedChannel != null)
                        {
                            // Same rate list and fallback, for the PX51 high-speed configuration
                            // view model.
                            var validChannelRates = new Dictionary<object, string>();
                            foreach (var kv in px51HighSpeedChannel.Configuration.ValidSampleRateValues.AsEnumerable().Reverse())
                            {
                                validChannelRates.Add(kv.Value, kv.Key);
                            }
                            foreach (var pollingRate in validPollingRates)
                                validChannelRates.Add(pollingRate.Key, pollingRate.Value);

                            this.ValidChannelRates = validChannelRates;

                            if (this.channelRate == null) this.channelRate = px51HighSpeedChannel.Configuration.SampleRate;
                        }

                        var usbInlineChannel = this.SensorConfigurationVM as UsbInlineConfigurationViewModel;
                        if (usbInlineChannel != null)
                        {
                            // Same rate list and fallback, for the generic inline configuration
                            // view model.
                            var validChannelRates = new Dictionary<object, string>();
                            foreach (var kv in usbInlineChannel.Configuration.ValidSampleRateValues.AsEnumerable().Reverse())
                            {
                                validChannelRates.Add(kv.Value, kv.Key);
                            }
                            foreach (var pollingRate in validPollingRates)
                                validChannelRates.Add(pollingRate.Key, pollingRate.Value);

                            this.ValidChannelRates = validChannelRates;

                            if (this.channelRate == null) this.channelRate = usbInlineChannel.Configuration.SampleRate;

                            // When the inline view model replaces its Configuration, the unit list
                            // and source texts are rebuilt, and Channel is re-raised so that
                            // bindings going through it refresh.
                            usbInlineChannel.PropertyChanged += (s, e) =>
                            {
                                if (e.PropertyName == "Configuration")
                                {
                                    this.DetermineValidUnits();
                                    this.DetermineMeasurementSource();
                                    RaisePropertyChanged(() => this.Channel);
                                }
                            };
                        }
                    }
                    else
                    {
                        // Non-streaming sensors get only the polling intervals; the rate is the
                        // channel's stored interval, which may be null.
                        var validChannelRates = new Dictionary<object, string>();
                        foreach (var pollingRate in validPollingRates)
                            validChannelRates.Add(pollingRate.Key, pollingRate.Value);

                        this.ValidChannelRates = validChannelRates;
                        this.channelRate = sensorChannel.PollingRate;
                    }
                }

                this.AddAlarmCommand = new RelayCommand(AddAlarmCommand_Executed);
                this.DeleteAlarmCommand = new RelayCommand<AlarmViewModel>(DeleteAlarmCommand_Executed, DeleteAlarmCommand_CanExecute);
            }

            public Channel Channel
            {
                get
                {
                    return this.channel;
                }
            }

            private string measurementSource;
            /// <summary>
            /// Filled by DetermineMeasurementSource, which leaves it unchanged when the sensor is
            /// not a USB sensor.
            /// </summary>
            public string MeasurementSource
            {
                get { return this.measurementSource; }
                set { Set(() => this.MeasurementSource, ref this.measurementSource, value); }
            }

            private string measurementSourceRange;
            /// <summary>
            /// Filled by DetermineMeasurementSource, which leaves it unchanged when the sensor has
            /// no calibrated range.
            /// </summary>
            public string MeasurementSourceRange
            {
                get { return this.measurementSourceRange; }
                set { Set(() => this.MeasurementSourceRange, ref this.measurementSourceRange, value); }
            }

            /// <summary>
            /// Holds either a TimeSpan polling interval or a PX409HighSpeedSampleRate sample rate;
            /// the setter tells them apart by type.
            /// </summary>
            private object channelRate;
            /// <summary>
            /// Setting it writes the choice to the channel or to the sensor. A value of any other
            /// type, null included, changes nothing.
            /// </summary>
            public object ChannelRate
            {
                get
                {
                    return this.channelRate;
                }
                set
                {
                    // The previous selection is kept so that a rolled-back change can restore it.
                    var curRate = this.ChannelRate;
                    if (curRate != value)
                    {
                        // A polling interval was chosen: it is stored on the channel configuration
                        // and shown at once, before any sensor step below.
                        if (value is TimeSpan)
                        {
                            var sensorCh = this.Channel as SensorChannel;
                            if (sensorCh != null)
                            {
                                sensorCh.Configuration.PollingRate = (TimeSpan)value;
                                // Runs only for sensor channels; for other channels the selection
                                // stays as it was.
                                Set(() => this.ChannelRate, ref this.channelRate, value);
                            }

                            // Coming from a sensor sample rate, the sensor's rate is set to 0 and
                            // applied. Each configuration view model type is tried in turn.
                            if (curRate is PX409HighSpeedSampleRate)
                            {
                                var usbLoadVM = this.SensorConfigurationVM as LC411HighSpeedUsbConfigurationViewModel;
                                if (usbLoadVM != null)
                                {
                                    // This rollback rule is used in every block below. The sample
                                    // rate is written and the apply command run. If the command
                                    // still reports it can run afterwards, the previous sample
                                    // rate and selection are put back and the setter returns.
                                    var lastSampleRateValue = usbLoadVM.Configuration.SampleRate;
                                    usbLoadVM.Configuration.SampleRate = 0;
                                    usbLoadVM.ApplySensorSettingsCommand.Execute(null);
                                    if (usbLoadVM.ApplySensorSettingsCommand.CanExecute(null))
                                    {
                                        usbLoadVM.Configuration.SampleRate = lastSampleRateValue;
                                        this.channelRate = curRate;
                                        // Posted to the dispatcher rather than raised here, so the
                                        // notification arrives after the binding has finished
                                        // writing and the control re-reads the restored value.
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                        return;
                                    }
                                }

                                // Same stop-and-apply step, for a PX409 high-speed sensor.
                                var usbConnVM = this.SensorConfigurationVM as PX409HighSpeedUsbConfigurationViewModel;
                                if (usbConnVM != null)
                                {
                                    var lastSampleRateValue = usbConnVM.Configuration.SampleRate;
                                    usbConnVM.Configuration.SampleRate = 0;
                                    usbConnVM.ApplySensorSettingsCommand.Execute(null);
                                    if (usbConnVM.ApplySensorSettingsCommand.CanExecute(null))
                                    {
                                        usbConnVM.Configuration.SampleRate = lastSampleRateValue;
                                        this.channelRate = curRate;
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                        return;
                                    }
                                }

                                // Same stop-and-apply step, for an inline pressure sensor.
                                var usbPressureVM = this.SensorConfigurationVM as UsbInlinePressureConfigurationViewModel;
                                if (usbPressureVM != null)
                                {
                                    var lastSampleRateValue = usbPressureVM.Configuration.SampleRate;
                                    usbPressureVM.Configuration.SampleRate = 0;
                                    usbPressureVM.ApplySensorSettingsCommand.Execute(null);
                                    if (usbPressureVM.ApplySensorSettingsCommand.CanExecute(null))
                                    {
                                        usbPressureVM.Configuration.SampleRate = lastSampleRateValue;
                                        this.channelRate = curRate;
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                        return;
                                    }
                                }

                                // Same stop-and-apply step, for an inline load sensor.
                                var usbLoadInlineVM = this.SensorConfigurationVM as UsbInlineLoadConfigurationViewModel;
                                if (usbLoadInlineVM != null)
                                {
                                    var lastSampleRateValue = usbLoadInlineVM.Configuration.SampleRate;
                                    usbLoadInlineVM.Configuration.SampleRate = 0;
                                    usbLoadInlineVM.ApplySensorSettingsCommand.Execute(null);
                                    if (usbLoadInlineVM.ApplySensorSettingsCommand.CanExecute(null))
                                    {
                                        usbLoadInlineVM.Configuration.SampleRate = lastSampleRateValue;
                                        this.channelRate = curRate;
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                        return;
                                    }
                                }

                                // Same stop-and-apply step, for a PX51 high-speed sensor.
                                var usbPX51HighSpeedVM = this.SensorConfigurationVM as PX51HighSpeedUsbConfigurationViewModel;
                                if (usbPX51HighSpeedVM != null)
                                {
                                    var lastSampleRateValue = usbPX51HighSpeedVM.Configuration.SampleRate;
                                    usbPX51HighSpeedVM.Configuration.SampleRate = 0;
                                    usbPX51HighSpeedVM.ApplySensorSettingsCommand.Execute(null);
                                    if (usbPX51HighSpeedVM.ApplySensorSettingsCommand.CanExecute(null))
                                    {
                                        usbPX51HighSpeedVM.Configuration.SampleRate = lastSampleRateValue;
                                        this.channelRate = curRate;
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                        return;
                                    }
                                }

                                // Same stop-and-apply step, for a generic inline sensor.
                                var usbInlineVM = this.SensorConfigurationVM as UsbInlineConfigurationViewModel;
                                if (usbInlineVM != null)
                                {
                                    var lastSampleRateValue = usbInlineVM.Configuration.SampleRate;
                                    usbInlineVM.Configuration.SampleRate = 0;
                                    usbInlineVM.ApplySensorSettingsCommand.Execute(null);
                                    if (usbInlineVM.ApplySensorSettingsCommand.CanExecute(null))
                                    {
                                        usbInlineVM.Configuration.SampleRate = lastSampleRateValue;
                                        this.channelRate = curRate;
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                        return;
                                    }
                                }
                            }
                        }
                        else if (value is PX409HighSpeedSampleRate)
                        {
                            var sensorCh = this.Channel as SensorChannel;
                            if (sensorCh != null)
                            {
                                sensorCh.PollingRate = null;
                                Set(() => this.ChannelRate, ref this.channelRate, value);
                            }

                            var usbLoadVM = this.SensorConfigurationVM as LC411HighSpeedUsbConfigurationViewModel;
                            if (usbLoadVM != null)
                            {
                                var lastSampleRateValue = usbLoadVM.Configuration.SampleRate;
                                // Same rollback as the polling branch: if the apply command can
                                // still run afterwards, the old sample rate and selection return.
                                usbLoadVM.Configuration.SampleRate = (PX409HighSpeedSampleRate)value;
                                usbLoadVM.ApplySensorSettingsCommand.Execute(null);
                                if (usbLoadVM.ApplySensorSettingsCommand.CanExecute(null))
                                {
                                    usbLoadVM.Configuration.SampleRate = lastSampleRateValue;
                                    this.channelRate = curRate;
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                    return;
                                }
                            }

                            var usbConnVM = this.SensorConfigurationVM as PX409HighSpeedUsbConfigurationViewModel;
                            if (usbConnVM != null)
                            {
                                var lastSampleRateValue = usbConnVM.Configuration.SampleRate;
                                // Same write, apply and rollback, for the PX409 high-speed view
                                // model.
                                usbConnVM.Configuration.SampleRate = (PX409HighSpeedSampleRate)value;
                                usbConnVM.ApplySensorSettingsCommand.Execute(null);
                                if (usbConnVM.ApplySensorSettingsCommand.CanExecute(null))
                                {
                                    usbConnVM.Configuration.SampleRate = lastSampleRateValue;
                                    this.channelRate = curRate;
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                    return;
                                }
                            }

                            var usbPressureVM = this.SensorConfigurationVM as UsbInlinePressureConfigurationViewModel;
                            if (usbPressureVM != null)
                            {
                                var lastSampleRateValue = usbPressureVM.Configuration.SampleRate;
                                // Same write, apply and rollback, for the inline pressure view
                                // model.
                                usbPressureVM.Configuration.SampleRate = (PX409HighSpeedSampleRate)value;
                                usbPressureVM.ApplySensorSettingsCommand.Execute(null);
                                if (usbPressureVM.ApplySensorSettingsCommand.CanExecute(null))
                                {
                                    usbPressureVM.Configuration.SampleRate = lastSampleRateValue;
                                    this.channelRate = curRate;
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                    return;
                                }
                            }

                            var usbLoadInlineVM = this.SensorConfigurationVM as UsbInlineLoadConfigurationViewModel;
                            if (usbLoadInlineVM != null)
                            {
                                var lastSampleRateValue = usbLoadInlineVM.Configuration.SampleRate;
                                // Same write, apply and rollback, for the inline load view model.
                                usbLoadInlineVM.Configuration.SampleRate = (PX409HighSpeedSampleRate)value;
                                usbLoadInlineVM.ApplySensorSettingsCommand.Execute(null);
                                if (usbLoadInlineVM.ApplySensorSettingsCommand.CanExecute(null))
                                {
                                    usbLoadInlineVM.Configuration.SampleRate = lastSampleRateValue;
                                    this.channelRate = curRate;
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                    return;
                                }
                            }

                            var usbPX51HighSpeedVM = this.SensorConfigurationVM as PX51HighSpeedUsbConfigurationViewModel;
                            if (usbPX51HighSpeedVM != null)
                            {
                                var lastSampleRateValue = usbPX51HighSpeedVM.Configuration.SampleRate;
                                // Same write, apply and rollback, for the PX51 high-speed view
                                // model.
                                usbPX51HighSpeedVM.Configuration.SampleRate = (PX409HighSpeedSampleRate)value;
                                usbPX51HighSpeedVM.ApplySensorSettingsCommand.Execute(null);
                                if (usbPX51HighSpeedVM.ApplySensorSettingsCommand.CanExecute(null))
                                {
                                    usbPX51HighSpeedVM.Configuration.SampleRate = lastSampleRateValue;
                                    this.channelRate = curRate;
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                    return;
                                }
                            }

                            var usbInlineVM = this.SensorConfigurationVM as UsbInlineConfigurationViewModel;
                            if (usbInlineVM != null)
                            {
                                var lastSampleRateValue = usbInlineVM.Configuration.SampleRate;
                                // Same write, apply and rollback, for the generic inline view
                                // model.
                                usbInlineVM.Configuration.SampleRate = (PX409HighSpeedSampleRate)value;
                                usbInlineVM.ApplySensorSettingsCommand.Execute(null);
                                if (usbInlineVM.ApplySensorSettingsCommand.CanExecute(null))
                                {
                                    usbInlineVM.Configuration.SampleRate = lastSampleRateValue;
                                    this.channelRate = curRate;
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RaisePropertyChanged(() => this.ChannelRate)));
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// A null factor shows as 1. The setter stores null as given rather than 1, and the
            /// change notification comes from the configuration handler in the constructor.
            /// </summary>
            public double? ProcessFactor
            {
                get
                {
                    var factor = this.Channel.Configuration.ProcessFactor;
                    if (factor.HasValue)
                    {
                        return this.Channel.Configuration.ProcessFactor.Value;
                    }

                    return 1;
                }

                set
                {
                    this.Channel.Configuration.ProcessFactor = value;
                }
            }

            /// <summary>
            /// A null offset shows as 0. The setter stores null as given, and its notification also
            /// comes through the configuration handler.
            /// </summary>
            public double? ProcessOffset
            {
                get
                {
                    var offset = this.Channel.Configuration.ProcessOffset;
                    if (offset.HasValue)
                    {
                        return this.Channel.Configuration.ProcessOffset.Value;
                    }

                    return 0;
                }

                set
                {
                    this.Channel.Configuration.ProcessOffset = value;
                }
            }

            public ICommand AddAlarmCommand { get; private set; }

            /// <summary>
            /// The title is numbered from the current count, so with two alarms the new one is
            /// "Alarm3". The color defaults to red and the unit to the channel's unit.
            /// </summary>
            private void AddAlarmCommand_Executed()
            {
                var newAlarm = new ChannelAlarm()
                {
                    Title = "Alarm" + (this.Channel.Configuration.Alarms.Count + 1),
                    ColorDescription = "Red",
                    AlarmUnit = this.Channel.Configuration.ChannelUnit
                };

                // The model list is updated first and then the view list, so both keep the same
                // order.
                this.Channel.Configuration.Alarms.Add(newAlarm);
                this.Alarms.Add(new AlarmViewModel(newAlarm));
            }

            public ICommand DeleteAlarmCommand { get; private set; }

            /// <summary>
            /// False for a null argument or for an alarm that is not on the configuration.
            /// </summary>
            private bool DeleteAlarmCommand_CanExecute(AlarmViewModel alarm)
            {
                return alarm != null && this.Channel.Configuration.Alarms.Contains(alarm.Alarm);
            }

            /// <summary>
            /// Removes the alarm from the model and then from the view list, the reverse of
            /// AddAlarmCommand_Executed.
            /// </summary>
            private void DeleteAlarmCommand_Executed(AlarmViewModel alarm)
            {
                this.Channel.Configuration.Alarms.Remove(alarm.Alarm);
                this.Alarms.Remove(alarm);
            }

            /// <summary>
            /// Typed as ViewModelBase; the constructor and the ChannelRate setter cast it to the
            /// specific sensor view models. It is null for non-sensor channels, for sensors with no
            /// matching type and for RH sensors.
            /// </summary>
            public ViewModelBase SensorConfigurationVM { get; private set; }

            public ObservableCollection<AlarmViewModel> Alarms { get; private set; }

            /// <summary>
            /// The same collection instance for the item's whole life; DetermineValidUnits refills
            /// it in place.
            /// </summary>
            public ObservableCollection<KeyValuePair<EngineeringUnit, string>> ValidUnits { get; private set; }

            /// <summary>
            /// Set only for streaming sensors; null otherwise.
            /// </summary>
            public IEnumerable<KeyValuePair<TimeSpan?, string>> ValidPollingRates { get; private set; }

            /// <summary>
            /// Null for channels that are not sensor channels, and for streaming sensors whose
            /// configuration view model matches none of the six types.
            /// </summary>
            public IEnumerable<KeyValuePair<object, string>> ValidChannelRates { get; private set; }

            /// <summary>
            /// Returns the shared static table itself, so every item exposes the same instance.
            /// </summary>
            public IEnumerable<KeyValuePair<TimeSpan, string>> ValidMaxDisplayUpdateRates
            {
                get { return validMaxDisplayUpdateRates; }
            }

            public IEnumerable<KeyValuePair<bool, string>> ValidAlarmTypes
            {
                get { return validAlarmTypes; }
            }

            /// <summary>
            /// Builds the source text as "USB: description - serial" and the range text as "low to
            /// high unit". For pressure units it appends a pressure reference. The
            /// ICalibratedPressureRange reference takes precedence and returns early. Otherwise an
            /// inline D2xx sensor adds its own reference, but only when it reports a pressure user
            /// unit.
            /// </summary>
            public void DetermineMeasurementSource()
            {
                var sensorCh = this.channel as SensorChannel;
                if (sensorCh != null)
                {
                    var usbSensor = sensorCh.Sensor as IUsbSensor;
                    if (usbSensor != null)
                    {
                        this.MeasurementSource = "USB: " + usbSensor.UsbDescription + " - " + usbSensor.UsbSerialNumber;
                    }

                    var calSensor = sensorCh.Sensor as ICalibratedRange;
                    if (calSensor != null)
                    {
                        // For example, a sensor calibrated 0 to 100 in a unit whose abbreviation
                        // is psi gives "0 to 100 psi".
                        this.MeasurementSourceRange = calSensor.LowRange + " to " + calSensor.HighRange + " " + Measurement.GetAbbreviation(calSensor.UnitOfMeasure);

                        if (Measurement.PressureUnits.Contains(calSensor.UnitOfMeasure))
                        {
                            var calPressureSensor = calSensor as ICalibratedPressureRange;
                            if (calPressureSensor != null)
                            {
                                this.MeasurementSourceRange += " " + PressureMeasurement.GetAbbreviation(calPressureSensor.PressureReference);
                                return;
                            }

                            var usbInlineD2xx = calSensor as UsbInlineSensorD2xx;
                            if (usbInlineD2xx != null && usbInlineD2xx.UserSensorIsPressureUnit)
                            {
                                this.MeasurementSourceRange += " " + PressureMeasurement.GetAbbreviation(usbInlineD2xx.PressureReference.Value);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Offers the whole unit family that contains the channel's current unit, so the unit
            /// can change within its kind but not across kinds. Families are checked in order:
            /// pressure, temperature, load, torque. Unknown offers only Unknown, and a unit in none
            /// of the families leaves the list empty.
            /// </summary>
            public void DetermineValidUnits()
            {
                var validUnits = Enumerable.Empty<EngineeringUnit>();
                if (this.channel.Configuration.ChannelUnit == EngineeringUnit.Unknown)
                {
                    validUnits = new EngineeringUnit[] { EngineeringUnit.Unknown };
                }
                else if (Measurement.PressureUnits.Contains(this.channel.Configuration.ChannelUnit))
                {
                    validUnits = Measurement.PressureUnits;
                }
                else if (Measurement.TemperatureUnits.Contains(this.channel.Configuration.ChannelUnit))
                {
                    validUnits = Measurement.TemperatureUnits;
                }
                else if (Measurement.LoadUnits.Contains(this.channel.Configuration.ChannelUnit))
                {
                    validUnits = Measurement.LoadUnits;
                }
                else if (Measurement.TorqueUnits.Contains(this.channel.Configuration.ChannelUnit))
                {
                    validUnits = Measurement.TorqueUnits;
                }

                this.PopulateValidUnits(validUnits);
            }

            /// <summary>
            /// Clears and refills the same collection so bindings keep their reference. Each entry
            /// pairs a unit with its abbreviation for display.
            /// </summary>
            private void PopulateValidUnits(IEnumerable<EngineeringUnit> units)
            {
                this.ValidUnits.Clear();
                foreach (var unit in units)
                {
                    this.ValidUnits.Add(new KeyValuePair<EngineeringUnit, string>(unit, Measurement.GetAbbreviation(unit)));
                }
            }

            /// <summary>
            /// Picks one configuration view model by testing the sensor's type in a fixed order.
            /// The first cast that succeeds wins, so a sensor that matches several types gets the
            /// earliest one.
            /// </summary>
            private ViewModelBase DetermineSensorConfigurationVM()
            {
                ViewModelBase vm = null;

                var sensorCh = this.Channel as SensorChannel;
                // Non-sensor channels, and sensor channels without a sensor, get null.
                if (sensorCh != null && sensorCh.Sensor != null)
                {
                    PX51HighSpeedUsbSensorD2xx px51HighSpeedUsbSensor = sensorCh.Sensor as PX51HighSpeedUsbSensorD2xx;
                    UsbInlinePressureSensorD2xx pressureUsbsensor = sensorCh.Sensor as UsbInlinePressureSensorD2xx;
                    UsbInlineLoadSensorD2xx loadUsbSensor = sensorCh.Sensor as UsbInlineLoadSensorD2xx;
                    UsbInlineSensorD2xx inlineUsbSensor = sensorCh.Sensor as UsbInlineSensorD2xx;
                    LC411HighSpeedUsbSensorD2xx usbLoadSensor = sensorCh.Sensor as LC411HighSpeedUsbSensorD2xx;
                    PX409HighSpeedUsbSensorD2xx usbConnSensor = sensorCh.Sensor as PX409HighSpeedUsbSensorD2xx;
                    PX409UsbSensorD2xx usbPressureSensor = sensorCh.Sensor as PX409UsbSensorD2xx;
                    IRUsbSensorD2xx usbIRSensor = sensorCh.Sensor as IRUsbSensorD2xx;
                    UtcUsbSensorD2xx usbUtcSensor = sensorCh.Sensor as UtcUsbSensorD2xx;
                    TJUsbSensorD2xx usbTJSensor = sensorCh.Sensor as TJUsbSensorD2xx;
                    RHUsbSensorD2xx usbRHSensor = sensorCh.Sensor as RHUsbSensorD2xx;
                    if (usbLoadSensor != null)
                    {
                        vm = new LC411HighSpeedUsbConfigurationViewModel(usbLoadSensor);
                    }
                    else if (usbConnSensor != null)
                    {
                        vm = new PX409HighSpeedUsbConfigurationViewModel(usbConnSensor);
                    }
                    else if (usbPressureSensor != null)
                    {
                        vm = new PX409UsbConfigurationViewModel(usbPressureSensor);
                    }
                    else if (usbIRSensor != null)
                    {
                        vm = new IRUsbConfigurationViewModel(usbIRSensor);
                    }
                    else if (usbUtcSensor != null)
                    {
                        vm = new UtcUsbConfigurationViewModel(usbUtcSensor);
                    }
                    else if (usbTJSensor != null)
                    {
                        vm = new TJUsbConfigurationViewModel(usbTJSensor);
                    }
                    else if (usbRHSensor == null)
                    {
                        if (pressureUsbsensor != null)
                        {
                            vm = new UsbInlinePressureConfigurationViewModel(pressureUsbsensor);
                        }
                        else if (loadUsbSensor != null)
                        {
                            vm = new UsbInlineLoadConfigurationViewModel(loadUsbSensor);
                        }
                        else if (px51HighSpeedUsbSensor != null)
                        {
                            vm = new PX51HighSpeedUsbConfigurationViewModel(px51HighSpeedUsbSensor);
                        }
                        else if (inlineUsbSensor != null)
                        {
                            vm = new UsbInlineConfigurationViewModel(inlineUsbSensor);
                        }
                    }
                }

                return vm;
            }
        }
    }
}
