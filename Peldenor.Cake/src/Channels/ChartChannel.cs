/*
 * Mirrors another Channel for charting, with its own unit and processing. The constructor copies
 * the source's title, unit, process factor and offset, and last reading; after that, this
 * channel's configuration can be changed on its own. StartCharting subscribes to the source's
 * batches, and each reading is converted and published through this channel's own event until
 * StopCharting unsubscribes. Conversion removes the source's processing, converts to this
 * channel's unit, then applies this channel's processing.
 */
using System;
using System.Linq;
using System.Text;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using GalaSoft.MvvmLight;

namespace Peldenor.Cake.Channels
{
    public class ChartChannel : Channel
    {
        private Channel channel;
        private bool isCharting;

        public ChartChannel(Channel channel)
        {
            this.channel = channel;

            Configuration.Title = this.channel.Configuration.Title;
            // The unit is set before factor and offset, so the ChannelUnit setter finds no offset
            // to rescale and the copied offset stays as the source holds it.
            Configuration.ChannelUnit = this.channel.Configuration.ChannelUnit;
            Configuration.ProcessFactor = this.channel.Configuration.ProcessFactor;
            Configuration.ProcessOffset = this.channel.Configuration.ProcessOffset;
            // Copied unconverted; StartCharting replaces it with the converted reading.
            LastMeasurement = this.channel.LastMeasurement;
        }

        public Channel Channel
        {
            get { return channel; }
        }

        public bool IsCharting
        {
            get { return isCharting; }
            private set { Set(() => IsCharting, ref isCharting, value); }
        }

        public void StartCharting()
        {
            // Guards against subscribing the handler twice.
            if (!IsCharting)
            {
                IsCharting = true;
                LastMeasurement = ConvertChannelMeasurement(channel.LastMeasurement);
                channel.MeasurementsAvailable += Channel_MeasurementsAvailable;
            }
        }

        public void StopCharting()
        {
            IsCharting = false;
            // Removing a handler that is not attached has no effect, so stopping twice is
            // harmless.
            channel.MeasurementsAvailable -= Channel_MeasurementsAvailable;
        }


        private Measurement ConvertChannelMeasurement(Measurement channelMeasurement)
        {
            // With no source reading yet, LastMeasurement stays null after StartCharting.
            if (channelMeasurement == null)
                return null;

            Measurement m = channelMeasurement;

            var graph = UnitConversionGraph.Default;
            UnitConversion conversion = null;

            // Convert the measurement unit to the desired channel unit
            m = m.Convert(new UnitConversion(Channel.Configuration.ChannelUnit, Channel.Configuration.ChannelUnit, Channel.Configuration.ProcessFactor ?? 1, Channel.Configuration.ProcessOffset ?? 0).Reverse());
            // Source factor 2 and offset 3 turn a reading of 13 back into 5 before any unit
            // change. If no conversion path is found, m stays in the source unit and only this
            // channel's processing is applied.
            if (Configuration.ChannelUnit != channelMeasurement.UnitOfMeasure && graph.TryFindConversion(m.UnitOfMeasure, Configuration.ChannelUnit, out conversion))
                m = m.Convert(conversion);

            // Apply the processing values to the converted measurement
            if (Configuration.ProcessFactor != null || Configuration.ProcessOffset != null)
            {
                m = m.Convert(new UnitConversion(Configuration.ChannelUnit, Configuration.ChannelUnit, Configuration.ProcessFactor ?? 1, Configuration.ProcessOffset ?? 0));
            }

            return m;
        }

        private void Channel_MeasurementsAvailable(object sender, MeasurementsAvailableEventArgs e)
        {
            if (IsCharting)
            {
                // Each reading is converted on its own; an empty batch makes Last throw before
                // anything is published.
                var measurements = e.Measurements.ToList().Select(m => ConvertChannelMeasurement(m)).ToList();
                LastMeasurement = measurements.Last();
                OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(measurements));
            }
        }
    }
}
