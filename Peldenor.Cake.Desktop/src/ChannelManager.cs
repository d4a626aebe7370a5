/*
 * Keeps one SensorChannel for each sensor the sensor manager reports, adding and removing channels
 * as the manager's sensor collection changes. A list of channel configurations, loaded from and
 * saved to channels.json, is used to restore a reconnected sensor's settings. A new sensor with a
 * saved entry takes that entry; one without adds its default configuration to the list, so it is
 * saved at exit. Channels built in the constructor are not matched against saved entries, which is
 * why loading comes before sensor detection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;

namespace Peldenor.Cake.Desktop
{
    public class ChannelManager
    {
        static readonly string channelConfigFilePath = Path.Combine(App.LocalUserAppDataPath, "channels.json");
        ISensorManager sensorManager;
        List<ChannelConfiguration> channelConfigurations = new List<ChannelConfiguration>();

        public ChannelManager(ISensorManager sensorManager)
        {
            this.sensorManager = sensorManager;
            this.Channels       = new ObservableCollection<SensorChannel>();

            // Sensors present at construction get channels with their default configurations. The
            // cast below requires the manager's Sensors collection to raise change notifications,
            // which a ReadOnlyObservableCollection does.
            foreach (var sensor in sensorManager.Sensors)
            {
                var channel = new SensorChannel(sensor);
                channel.StartListening();

                this.Channels.Add(channel);
            }

            ((INotifyCollectionChanged)this.sensorManager.Sensors).CollectionChanged += SensorManagerDetectedSensors_CollectionChanged;
        }

        /// <summary>
        /// Gets the channels.
        /// </summary>
        /// <value>The channels.</value>
        public ObservableCollection<SensorChannel> Channels { get; private set; }

        public void LoadConfigurations()
        {
            this.LoadChannelConfigurations(channelConfigFilePath);
        }

        public void SaveConfigurations()
        {
            this.SaveChannelConfigurations(channelConfigFilePath);
        }

        public void Cleanup()
        {
            ((INotifyCollectionChanged)this.sensorManager.Sensors).CollectionChanged -= SensorManagerDetectedSensors_CollectionChanged;

            foreach (var channel in this.Channels)
            {
                channel.Cleanup();
            }
        }

        void SensorManagerDetectedSensors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var newSensor in e.NewItems.Cast<ISensor>())
                {
                    ISensor sensor = newSensor;
                    // A sensor that already has a channel is skipped, so repeated add
                    // notifications never create a second channel for it.
                    if (!this.Channels.Any(c => c.Sensor == sensor))
                    {
                        var channel = new SensorChannel(sensor);
                        // Saved entries are matched by AssignedSensorId against the sensor's
                        // Identifier. Entries that are not SensorChannelConfiguration are ignored,
                        // and the first match wins.
                        var savedConfiguration = channelConfigurations.Select(config => config as SensorChannelConfiguration).FirstOrDefault(config => config != null && config.AssignedSensorId == sensor.Identifier);

                        if (savedConfiguration != null)
                        {
                            // The overload alarm limits always come from the fresh configuration,
                            // so only the other saved settings carry over. The saved entry is then
                            // used only when a conversion exists between the new channel's unit
                            // and the saved unit; otherwise the channel keeps its default
                            // configuration.
                            savedConfiguration.SensorOverloadAlarmHigh = channel.Configuration.SensorOverloadAlarmHigh;
                            savedConfiguration.SensorOverloadAlarmLow = channel.Configuration.SensorOverloadAlarmLow;

                            UnitConversion conversion;
                            if (UnitConversionGraph.Default.TryFindConversion(channel.Configuration.ChannelUnit, savedConfiguration.ChannelUnit, out conversion))
                                channel.Configuration = savedConfiguration;
                        }
                        else
                        {
                            channelConfigurations.Add(channel.Configuration);
                        }

                        channel.StartListening();

                        this.Channels.Add(channel);
                    }
                }
            }

            if (e.OldItems != null)
            {
                // Matches are collected first and removed afterwards, so Channels is not changed
                // while the Where query is still enumerating it. The configurations of removed
                // channels stay in the list and are still saved.
                List<SensorChannel> channelsToRemove = new List<SensorChannel>();
                foreach (var oldSensor in e.OldItems.Cast<ISensor>())
                {
                    ISensor sensor = oldSensor;
                    channelsToRemove.AddRange(this.Channels.Where(c => c.Sensor == sensor));
                }

                channelsToRemove.ForEach(c =>
                {
                    c.Cleanup();
                    this.Channels.Remove(c);
                });
            }
        }

        void LoadChannelConfigurations(string filePath)
        {
            // Read the configurations
            if (File.Exists(filePath))
            {
                // A missing file leaves the current list untouched, and a null result from Load
                // becomes an empty list; Load replaces the list, so anything added to it before
                // loading is dropped.
                using (var sr = new StreamReader(filePath))
                {
                    this.channelConfigurations = ChannelConfiguration.Load(sr);
                    if (this.channelConfigurations == null)
                    {
                        this.channelConfigurations = new List<ChannelConfiguration>();
                    }
                }
            }
        }

        void SaveChannelConfigurations(string filePath)
        {
            // Overwrites channels.json with the full list, including entries for sensors that are
            // not connected.
            using (var sw = new StreamWriter(filePath))
            {
                ChannelConfiguration.Save(this.channelConfigurations, sw);
            }
        }
    }
}
