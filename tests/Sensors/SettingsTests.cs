/*
 * Round-trips device settings through the drivers: filters, boxcar and sample rate, emissivity,
 * thermocouple type, shunt, and the inline sensor's user scale and calibration. Several tests
 * write in one session and check in a freshly opened one, so a value that passes must have been
 * stored by the device and not just kept in the driver. Other tests check that settings are
 * refused while packets stream, and that reading back does not depend on the machine's number
 * format.
 */
using System;
using System.Globalization;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Sensors
{
    // Each setting is read from the device on Initialize, then written as the desktop program's configuration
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
                // 8 and 4 are the values the device reports before any write in this session.
                Assert.Equal(8, (int)s.MovingAverageFilterValue);
                Assert.Equal(4, (int)s.IirFilterValue);

                // Dynamic lets one test reach filter properties that IUsbSensor does not declare,
                // on every driver listed.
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
            // The second Open creates a new driver instance, so the boxcar and rate read here must
            // come from the device on Initialize.
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                dynamic s = sensor;
                Assert.Equal(8, (int)s.BoxcarFilterValue);
                Assert.Equal(PX409HighSpeedSampleRate.Sps80, (PX409HighSpeedSampleRate)s.SampleRate);
            }
        }

        // A filter is refused while streaming, as the sample rate is, so its command and reply
        // never meet the stream on the port.
        [Theory]
        [InlineData("HSINF")]
        [InlineData("HSIN1")]
        [InlineData("HSIN2")]
        public void Inline_FiltersAreRefusedWhileStreaming(string serial)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                dynamic s = sensor;
                var stream = (IStreamMeasurements)sensor;
                stream.StartStreaming();
                try
                {
                    // The cast to Action selects that overload of Assert.Throws for these dynamic
                    // assignments.
                    Assert.Throws<InvalidOperationException>((Action)(() => s.MovingAverageFilterValue = 6));
                    Assert.Throws<InvalidOperationException>((Action)(() => s.IirFilterValue = 9));
                    Assert.Throws<InvalidOperationException>((Action)(() => s.BoxcarFilterValue = 8));
                }
                finally
                {
                    // Stopping in finally takes the device out of streaming before Dispose, even
                    // when an assertion fails.
                    stream.StopStreaming();
                }
            }
        }

        [Fact]
        public void Emissivity()
        {
            using (var sensor = SensorDevices.Open<IRUsbSensorD2xx>("HSIR"))
                sensor.Emissivity = 0.82;
            // Written in one session and checked after reopening, so the value read comes from the
            // device.
            using (var sensor = SensorDevices.Open<IRUsbSensorD2xx>("HSIR"))
                Assert.Equal(0.82, sensor.Emissivity);
        }

        [Fact]
        public void ThermocoupleType_OnlyAValidTypeIsSent()
        {
            using (var sensor = SensorDevices.Open<UtcUsbSensorD2xx>("HSUTC"))
            {
                Assert.Equal("K", sensor.TCType);
                // X is rejected with ArgumentException, and the next valid assignment then takes
                // effect.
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
                // 55 and 128 are the overload alarm and the amplifier gain that this device
                // reports.
                Assert.Equal(55, sensor.OverloadAlarmValue);
                Assert.Equal(128, sensor.AmplifierGain);
                sensor.UserSensorUnits = EngineeringUnit.Newton;
                Assert.Equal(EngineeringUnit.Newton, sensor.UserSensorUnits);
                // Newton is a force unit, so after the unit change the pressure-unit flag is
                // false.
                Assert.False(sensor.UserSensorIsPressureUnit);
                // These counts and scale values are checked only after reopening, in the block
                // below.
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

        // HSINF: factory zero 100000 and full scale 1384800 counts, gain 128, which is also the
        // gain these outputs call for. The counts written read back as the outputs given.
        [Fact]
        public void Inline_UserCalibrationReadsBackAsItsRatiometricOutputs()
        {
            using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSINF"))
            {
                // Takes zero-scale and full-scale ratiometric outputs and programs counts from
                // them. Reading the ratiometric properties back must reverse that to within five
                // decimal places, so both directions of the conversion agree.
                sensor.ConfigureUserSensorCalibration(0.001, 0.006);
                Assert.Equal(0.001, sensor.UserSensorZeroScaleRatiometricOutput, 5);
                Assert.Equal(0.006, sensor.UserSensorFullScaleRatiometricOutput, 5);
            }
        }

        // The device answers with a decimal point whatever the machine's culture.
        [Fact]
        public void Inline_UserScaleReadsBackInACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Changing CurrentCulture affects only this thread. Under de-DE, 48.5 is formatted as
            // 48,5, so parsing the device's reply with the current culture would go wrong.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSINF"))
                {
                    sensor.UserSensorHighOutputScaleValue = 48.5;
                    Assert.Equal(48.5, sensor.UserSensorHighOutputScaleValue);
                }
            }
            finally
            {
                // Restored in finally so that a failure does not leave this thread in de-DE for
                // later tests.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
