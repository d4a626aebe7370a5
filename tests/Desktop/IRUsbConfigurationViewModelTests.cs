/*
 * Checks that the IR sensor configuration offers the same moving-average filter choices as the TJ
 * and UTC configurations, compared element by element in order.
 */
using Peldenor.Cake.Desktop.ViewModels;
using Xunit;

namespace Peldenor.Tests.Desktop
{
    public class IRUsbConfigurationViewModelTests
    {
        [Fact]
        public void MovingAverageChoicesMatchTheTJAndUtcSensors()
        {
            var ir = new IRUsbConfigurationViewModel.IRSensorConfiguration().ValidMovingAverageFilterValues;

            Assert.Equal(new TJUsbConfigurationViewModel.TJSensorConfiguration().ValidMovingAverageFilterValues, ir);
            Assert.Equal(new UtcUsbConfigurationViewModel.UtcSensorConfiguration().ValidMovingAverageFilterValues, ir);
        }
    }
}
