/*
 * Checks that ChannelManager and DetectedSensorsViewModel each keep one entry per sensor of the
 * design-time SensorManager, in the same order, both when they are built and after a sensor is
 * removed.
 */
using System.Linq;
using Peldenor.Cake.Desktop;
using Peldenor.Cake.Desktop.ViewModels;
using Xunit;
using DesignSensorManager = Peldenor.Cake.Desktop.Design.SensorManager;

namespace Peldenor.Tests.Desktop
{
    public class ChannelManagerTests
    {
        [Fact]
        public void ChannelsFollowTheSensorManager()
        {
            var sensors = new DesignSensorManager();
            var channels = new ChannelManager(sensors);
            try
            {
                // Channels match the sensors one to one and in the same order.
                Assert.Equal(sensors.Sensors, channels.Channels.Select(c => c.Sensor));

                // Removing the second sensor checks that the order holds on both sides of the gap.
                var removed = sensors.Sensors[1];
                sensors.RemoveSensor(removed);

                Assert.Equal(sensors.Sensors, channels.Channels.Select(c => c.Sensor));
                Assert.DoesNotContain(channels.Channels, c => c.Sensor == removed);
            }
            finally
            {
                channels.Cleanup();
            }
        }

        [Fact]
        public void DetectedSensorsListFollowsTheSensorManager()
        {
            var sensors = new DesignSensorManager();
            // DetectedSensorsViewModel is built directly on the sensors, so no ChannelManager
            // needs Cleanup here.
            var vm = new DetectedSensorsViewModel(sensors);

            Assert.Equal(sensors.Sensors, vm.Sensors.Select(s => s.Sensor));
            // Every design-time sensor reports the description "StableSensor".
            Assert.All(vm.Sensors, s => Assert.Equal("StableSensor", s.SensorDescription));

            sensors.RemoveSensor(sensors.Sensors[0]);

            Assert.Equal(sensors.Sensors, vm.Sensors.Select(s => s.Sensor));
        }
    }
}
