/*
 * Checks how the inline and pressure drivers report units and ranges. Each test opens one device
 * by serial and inspects either the driver's properties or a single measurement from it.
 */
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Sensors
{
    // The inline sensor's user range, overload alarm and torque unit, feet-of-water readings and
    // metric tonnes.
    public class UnitAndRangeTests
    {
        [Fact]
        public void Inline_UserRangeReadsBackAsSet()
        {
            using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSINF"))
            {
                sensor.UserSensorZeroScale = 5;
                sensor.UserSensorFullScale = 45;
                // Read back in the same session, straight after writing.
                Assert.Equal(5, sensor.UserSensorZeroScale);
                Assert.Equal(45, sensor.UserSensorFullScale);
            }
        }

        [Fact]
        public void Inline_TorqueReadingCarriesItsUnit()
        {
            using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSOLDIN"))
            {
                // The unit is known from Initialize, before any reading is taken.
                Assert.Equal(EngineeringUnit.PoundInch, sensor.UnitOfMeasure);
                var m = sensor.GetMeasurement();
                Assert.Equal(12.5, m.Value);
                Assert.Equal(EngineeringUnit.PoundInch, m.UnitOfMeasure);
            }
        }

        // HSOLDIN runs firmware 1.1.9.0, which predates OVRALRM: the alarm is 1.1 times its 0 to
        // 100 range.
        [Fact]
        public void Inline_OldFirmwareIsNotAskedForOVRALRM()
        {
            using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSOLDIN"))
                Assert.Equal(110.0, sensor.OverloadAlarmValue, 9);
        }

        [Theory]
        [InlineData("HSFT2", PressureReferenceType.Gauge)]
        [InlineData("HSFT3", PressureReferenceType.Absolute)]
        [InlineData("HSFTI", PressureReferenceType.Gauge)]
        [InlineData("HSFTP", PressureReferenceType.Gauge)]
        [InlineData("HUIN2", PressureReferenceType.Absolute)]
        public void FeetOfWaterReadingsCarryFeetOfWater(string serial, PressureReferenceType reference)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                // The cast throws unless the driver returns a PressureMeasurement, the type that
                // carries the reference.
                var m = (PressureMeasurement)sensor.GetMeasurement();
                Assert.Equal(EngineeringUnit.FeetOfWaterAt4C, m.UnitOfMeasure);
                Assert.Equal(reference, m.PressureReferenceType);
            }
        }

        // MT is the metric tonne, in the range ENQ gives and in the P reading.
        [Theory]
        [InlineData("HUINF")]
        [InlineData("HUIN1")]
        public void Inline_MetricTonneReadingsCarryMetricTonnes(string serial)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                // UnitOfMeasure is read through ICalibratedRange because IUsbSensor does not
                // declare it.
                Assert.Equal(EngineeringUnit.MetricTonne, ((ICalibratedRange)sensor).UnitOfMeasure);
                Assert.Equal(EngineeringUnit.MetricTonne, sensor.GetMeasurement().UnitOfMeasure);
            }
        }
    }
}
