/*
 * Checks that a ChartChannel passes on its channel's processed readings only between StartCharting
 * and StopCharting. The streamed sensor reads 12.5 psi and is doubled by a process factor of 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Cake
{
    public class ChartChannelTests
    {
        [Fact]
        public void ChartChannelFeedsTheChannelsReadingsWhileCharting()
        {
            // As the desktop program's chart item does it, over the streamed PX409-USBH "CAKE0002" (12.5 psi).
            using (var sensor = SensorChannelTests.OpenSensor<PX409HighSpeedUsbSensorD2xx>("CAKE0002"))
            {
                var channel = new SensorChannel(sensor);
                try
                {
                    // The factor is set before the chart is made, so every value the chart sees is
                    // 12.5 × 2 = 25.
                    channel.Configuration.ProcessFactor = 2;
                    var chart = new ChartChannel(channel);
                    var points = new List<Measurement>();
                    // The event is raised off the test thread, so every access to points takes the
                    // same lock.
                    chart.MeasurementsAvailable += (s, e) => { lock (points) points.AddRange(e.Measurements); };

                    chart.StartCharting();
                    // StartCharting already holds a processed reading before the channel starts
                    // listening.
                    Assert.Equal(25, chart.LastMeasurement.Value);
                    channel.StartListening();
                    Assert.True(SpinWait.SpinUntil(() => { lock (points) return points.Count >= 10; }, TimeSpan.FromSeconds(10)));
                    chart.StopCharting();
                    // A batch already being delivered when charting stops can still arrive.
                    // Waiting for one more channel reading lets it land before the count is taken.
                    SensorChannelTests.WaitForReadings(channel, 1);   // lets a batch in hand finish
                    int fed;
                    lock (points) fed = points.Count;

                    SensorChannelTests.WaitForReadings(channel, 5);
                    lock (points)
                    {
                        // Five more channel readings add nothing, which shows StopCharting really
                        // ends the feed.
                        Assert.Equal(fed, points.Count);
                        Assert.All(points, p => Assert.Equal(25, p.Value));
                        Assert.All(points, p => Assert.Equal(EngineeringUnit.Psi, p.UnitOfMeasure));
                    }
                    // The asterisk marks a unit whose readings are processed.
                    Assert.Equal("psi G*", chart.ChannelUnitAbbreviation);
                }
                finally { channel.Cleanup(); }
            }
        }
    }
}
