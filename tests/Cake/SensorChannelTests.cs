using System;
using System.Linq;
using System.Threading;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors.Usb;
using Peldenor.IO.D2xx;
using Xunit;

namespace Peldenor.Tests.Cake
{
    /// <summary>
    /// Channels over the PX409-USB "CAKE0001" of tests/devices.txt (polled once a second, reads
    /// 10.00 PSIG, range 0 to 100 PSIG), as 004's UsbSensorManager and ChannelManager open them.
    /// </summary>
    public class SensorChannelTests
    {
        /// <summary>
        /// The driver UsbSensorDetection would pick for the device, made from its FtdiDeviceInfo.
        /// </summary>
        internal static T OpenSensor<T>(string serial) where T : UsbSensorBaseD2xx
        {
            FtdiDeviceInfo info = FtdiDevice.GetListOfDevices().Single(d => d.SerialNumber == serial);
            var sensor = (T)Activator.CreateInstance(typeof(T), info);
            sensor.Initialize();
            return sensor;
        }

        internal static void WaitForReadings(Channel channel, int count)
        {
            int received = 0;
            using (var enough = new ManualResetEventSlim())
            {
                EventHandler<MeasurementsAvailableEventArgs> handler = (s, e) => { if (Interlocked.Add(ref received, e.Measurements.Count()) >= count) enough.Set(); };
                channel.MeasurementsAvailable += handler;
                try { Assert.True(enough.Wait(TimeSpan.FromSeconds(10)), "no readings"); }
                finally { channel.MeasurementsAvailable -= handler; }
            }
        }

        [Fact]
        public void ChannelShowsThePolledSensorsReadings()
        {
            using (var sensor = OpenSensor<PX409UsbSensorD2xx>("CAKE0001"))
            {
                var channel = new SensorChannel(sensor);
                try
                {
                    Assert.Equal("PX409-USB - CAKE0001", channel.Configuration.Title);
                    channel.StartListening();
                    WaitForReadings(channel, 1);

                    Assert.Equal(10, channel.LastMeasurement.Value);
                    Assert.Equal(10, channel.LowestMeasurement.Value);
                    Assert.Equal(10, channel.HighestMeasurement.Value);
                    Assert.Equal(EngineeringUnit.Psi, channel.Configuration.ChannelUnit);
                    Assert.Equal("psi G", channel.ChannelUnitAbbreviation);
                    Assert.Equal(110, channel.Configuration.OverloadAlarmHigh.TriggerValue, 9);
                }
                finally { channel.Cleanup(); }
            }
        }
    }
}
