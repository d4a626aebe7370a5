using System;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Sensors
{
    // Each setting is read from the device on Initialize, then written as 004's configuration
    // dialogs apply it and read back from the device's answer.
    public class SettingsTests
    {
        [Theory]
        [InlineData("HSPX409")]
        [InlineData("HSTJ")]
        [InlineData("HSIR")]
        [InlineData("HSUTC")]
        [InlineData("HSPX2")]
        [InlineData("HSPX3")]
        [InlineData("HSLC1")]
        [InlineData("HSINF")]
        [InlineData("HSIN1")]
        [InlineData("HSIN2")]
        public void MovingAverageAndIirFilters(string serial)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                dynamic s = sensor;
                Assert.Equal(8, (int)s.MovingAverageFilterValue);
                Assert.Equal(4, (int)s.IirFilterValue);

                s.MovingAverageFilterValue = 6;
                s.IirFilterValue = 9;

                Assert.Equal(6, (int)s.MovingAverageFilterValue);
                Assert.Equal(9, (int)s.IirFilterValue);
            }
        }

        [Theory]
        [InlineData("HSPX2")]
        [InlineData("HSPX3")]
        [InlineData("HSLC1")]
        [InlineData("HSINF")]
        [InlineData("HSIN1")]
        [InlineData("HSIN2")]
        public void BoxcarSampleRateAndLatency(string serial)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                dynamic s = sensor;
                s.BoxcarFilterValue = 8;
                s.SampleRate = PX409HighSpeedSampleRate.Sps80;
                ((UsbSensorBaseD2xx)sensor).LatencyTimeout = 4;
                Assert.Equal(4, ((UsbSensorBaseD2xx)sensor).LatencyTimeout);
            }
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                dynamic s = sensor;
                Assert.Equal(8, (int)s.BoxcarFilterValue);
                Assert.Equal(PX409HighSpeedSampleRate.Sps80, (PX409HighSpeedSampleRate)s.SampleRate);
            }
        }

        [Fact]
        public void Emissivity()
        {
            using (var sensor = SensorDevices.Open<IRUsbSensorD2xx>("HSIR"))
                sensor.Emissivity = 0.82;
            using (var sensor = SensorDevices.Open<IRUsbSensorD2xx>("HSIR"))
                Assert.Equal(0.82, sensor.Emissivity);
        }

        [Fact]
        public void ThermocoupleType_OnlyAValidTypeIsSent()
        {
            using (var sensor = SensorDevices.Open<UtcUsbSensorD2xx>("HSUTC"))
            {
                Assert.Equal("K", sensor.TCType);
                Assert.Throws<ArgumentException>(() => sensor.TCType = "X");
                sensor.TCType = "J";
                Assert.Equal("J", sensor.TCType);
            }
        }

        [Fact]
        public void Shunt()
        {
            using (var sensor = SensorDevices.Open<LC411HighSpeedUsbSensorD2xx>("HSLC1"))
                sensor.ShuntType = ShuntType.On;
            using (var sensor = SensorDevices.Open<LC411HighSpeedUsbSensorD2xx>("HSLC1"))
                Assert.Equal(ShuntType.On, sensor.ShuntType);
        }

        [Fact]
        public void Inline_UserUnitsAndCounts()
        {
            using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSINF"))
            {
                Assert.Equal(EngineeringUnit.Pound, sensor.UserSensorUnits);
                Assert.Equal(55, sensor.OverloadAlarmValue);
                Assert.Equal(128, sensor.AmplifierGain);
                sensor.UserSensorUnits = EngineeringUnit.Newton;
                Assert.Equal(EngineeringUnit.Newton, sensor.UserSensorUnits);
                Assert.False(sensor.UserSensorIsPressureUnit);
                sensor.UserZeroScaleOutputCounts = 120000;
                sensor.UserFullScaleOutputCounts = 1300000;
                sensor.UserSensorLowOutputScaleValue = 1.5;
                sensor.UserSensorHighOutputScaleValue = 48.5;
            }
            using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSINF"))
            {
                Assert.Equal(120000, sensor.UserZeroScaleOutputCounts);
                Assert.Equal(1300000, sensor.UserFullScaleOutputCounts);
                Assert.Equal(1.5, sensor.UserSensorLowOutputScaleValue);
                Assert.Equal(48.5, sensor.UserSensorHighOutputScaleValue);
            }
        }
    }
}
