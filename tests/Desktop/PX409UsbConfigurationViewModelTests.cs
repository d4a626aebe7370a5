using Peldenor.Cake.Desktop.ViewModels;
using Peldenor.Cake.Sensors.Usb;
using Peldenor.Tests.Cake;
using Xunit;

namespace Peldenor.Tests.Desktop
{
    /// <summary>
    /// The PX409-USB "DESK0001" of tests/devices.txt: IIR filter 1 (off), moving average 10.
    /// </summary>
    public class PX409UsbConfigurationViewModelTests
    {
        [Fact]
        public void EditsACopyAndWritesOnlyTheChangedSetting()
        {
            // OpenSensor opens the sensor; using disposes it even when an assertion fails.
            using (var sensor = SensorChannelTests.OpenSensor<PX409UsbSensorD2xx>("DESK0001"))
            {
                var vm = new PX409UsbConfigurationViewModel(sensor);
                Assert.Equal(0, vm.Configuration.IirFilter);
                Assert.Equal(10, vm.Configuration.MovingAverageFilter);
                // Apply stays disabled until a setting differs from the sensor's.
                Assert.False(vm.ApplySensorSettingsCommand.CanExecute(null));

                vm.Configuration.MovingAverageFilter = 20;
                Assert.True(vm.ApplySensorSettingsCommand.CanExecute(null));
                // The edited object is kept because Reload replaces vm.Configuration with a fresh
                // copy of the sensor's values, as the next assertion shows.
                var edited = vm.Configuration;
                vm.ReloadSensorSettingsCommand.Execute(null);
                Assert.Equal(10, vm.Configuration.MovingAverageFilter);
                Assert.False(vm.ApplySensorSettingsCommand.CanExecute(null));

                // The device has no rule for "IFILTER 0": writing the unchanged filter would fail.
                edited.ApplyChangesToSensor(vm.Configuration, sensor);

                // Measured against the reloaded copy, only the moving-average filter differs, so
                // only that value is written and reads back as 20.
                Assert.Equal(20, sensor.MovingAverageFilterValue);
            }
        }
    }
}
