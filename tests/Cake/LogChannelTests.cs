using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Cake
{
    /// <summary>
    /// Logging as the desktop program's ChannelLoggingViewModel does it: a LogChannel per included channel,
    /// StartLogging, StopLogging, then the log read back for export.
    /// </summary>
    public class LogChannelTests
    {
        // A channel whose readings the test hands in.
        class FedChannel : Channel
        {
            public void Feed(params double[] values)
            {
                OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(values.Select(v => new Measurement(v, EngineeringUnit.Psi))));
            }
        }

        [Fact]
        public void StopLoggingWritesTheReadingsStillQueued()
        {
            var channel = new FedChannel();
            channel.Configuration.Title = "FED0001";
            channel.Configuration.ChannelUnit = EngineeringUnit.Psi;
            var log = new LogChannel(channel);
            // On one exclusive scheduler the write task of the readings waits until the stop is done.
            Task.Factory.StartNew(() =>
            {
                log.StartLogging();
                channel.Feed(1.5, 2.5, 0.5);
                log.StopLogging();
            }, CancellationToken.None, TaskCreationOptions.None, new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler).Wait();

            Assert.Equal(3, log.LoggedMeasurementsCount);
            Assert.Equal(new[] { 1.5, 2.5, 0.5 }, log.ReadLogEntries().Select(e => e.Value));
            Assert.Equal(0.5, log.LowestMeasurement.Value);
            log.Dispose();
        }

        [Fact]
        public void StreamedLogReadsBackEvenlyFromStartToEnd()
        {
            // The PX409-USBH "CAKE0002" streams 12.5 psi every 10 ms.
            using (var sensor = SensorChannelTests.OpenSensor<PX409HighSpeedUsbSensorD2xx>("CAKE0002"))
            {
                var channel = new SensorChannel(sensor);
                var log = new LogChannel(channel);
                try
                {
                    channel.StartListening();
                    log.StartLogging();
                    Assert.True(SpinWait.SpinUntil(() => log.LoggedMeasurementsCount >= 30, TimeSpan.FromSeconds(10)));
                    log.StopLogging();

                    var entries = log.ReadLogEntries().ToList();

                    Assert.Equal(log.LoggedMeasurementsCount, entries.Count);
                    Assert.All(entries, e => Assert.Equal(12.5, e.Value));
                    Assert.Equal(12.5, log.HighestMeasurement.Value);
                    // The span of the readings is kept: the last one stays at its own time.
                    Assert.Equal(log.LastMeasurement.TimeTaken, log.EndTime.Value, TimeSpan.FromMilliseconds(1));
                    Assert.Equal(log.StartTime.Value, entries.First().Time);
                    Assert.Equal(log.EndTime.Value, entries.Last().Time, TimeSpan.FromMilliseconds(1));
                }
                finally
                {
                    log.Dispose();
                    channel.Cleanup();
                }
            }
        }
    }
}
