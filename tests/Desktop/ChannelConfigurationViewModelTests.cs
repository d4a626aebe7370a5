/*
 * Checks ChannelConfigurationViewModel against a ChannelManager built on the design-time
 * SensorManager. Its item list must mirror the manager's channels, including after a sensor is
 * removed, and each item must offer the unit family of its channel's unit. Every test calls
 * Cleanup in a finally block so that it runs even when an assertion fails.
 */
using System.Linq;
using Peldenor.Cake.Desktop;
using Peldenor.Cake.Desktop.ViewModels;
using Peldenor.Cake.Measures;
using Xunit;
using DesignSensorManager = Peldenor.Cake.Desktop.Design.SensorManager;

namespace Peldenor.Tests.Desktop
{
    public class ChannelConfigurationViewModelTests
    {
        [Fact]
        public void ListsChannelsMadeBeforeAndAfterIt()
        {
            var sensors = new DesignSensorManager();
            var channels = new ChannelManager(sensors);
            try
            {
                var vm = new ChannelConfigurationViewModel(channels);

                Assert.Equal(channels.Channels, vm.Channels.Select(c => c.Channel));
                // The first item starts out as the selected channel.
                Assert.Same(vm.Channels[0], vm.SelectedChannel);

                // The sensor is removed after the view model exists, so the list must follow later
                // changes and not just a snapshot taken at construction.
                sensors.RemoveSensor(sensors.Sensors[0]);

                Assert.Equal(channels.Channels, vm.Channels.Select(c => c.Channel));
            }
            finally
            {
                channels.Cleanup();
            }
        }

        /// <summary>
        /// Each row pairs one unit with its whole family, taken from Measurement as an array, for
        /// an ordered comparison.
        /// </summary>
        public static TheoryData<EngineeringUnit, EngineeringUnit[]> UnitFamilies => new TheoryData<EngineeringUnit, EngineeringUnit[]>
        {
            { EngineeringUnit.Psi, Measurement.PressureUnits.ToArray() },
            { EngineeringUnit.DegreeFahrenheit, Measurement.TemperatureUnits.ToArray() },
            { EngineeringUnit.Newton, Measurement.LoadUnits.ToArray() },
            { EngineeringUnit.NewtonMeter, Measurement.TorqueUnits.ToArray() },
        };

        [Theory]
        [MemberData(nameof(UnitFamilies))]
        public void OffersTheUnitsOfTheChannelUnitsFamily(EngineeringUnit unit, EngineeringUnit[] family)
        {
            var channels = new ChannelManager(new DesignSensorManager());
            try
            {
                var channel = channels.Channels[0];
                channel.Configuration.ChannelUnit = unit;

                var item = new ChannelConfigurationViewModel.ChannelConfigurationItemViewModel(channel);

                // The keys are compared in order, so ValidUnits must list the family in the same
                // order as Measurement.
                Assert.Equal(family, item.ValidUnits.Select(u => u.Key));
            }
            finally
            {
                channels.Cleanup();
            }
        }
    }
}
