using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Sensors
{
    public class SlipTests
    {
        // HSPOLL never answers P; its MFILTER query answers 3 whatever was set. Reopening the
        // sensor after the timeout reads the filter again.
        [Fact]
        public void PollingSensor_ReopensAUsbSensorAfterATimeout()
        {
            using (var polling = new PollingSensor<PX409UsbSensorD2xx>(SensorDevices.Open<PX409UsbSensorD2xx>("HSPOLL")))
            {
                polling.Sensor.MovingAverageFilterValue = 7;
                Assert.Equal(7, polling.Sensor.MovingAverageFilterValue);
                polling.PollingInterval = TimeSpan.FromSeconds(5);

                polling.StartStreaming();
                var deadline = DateTime.Now.AddSeconds(4);
                while (polling.Sensor.MovingAverageFilterValue != 3 && DateTime.Now < deadline)
                    Thread.Sleep(50);
                polling.StopStreaming();

                Assert.Equal(3, polling.Sensor.MovingAverageFilterValue);
                Assert.True(polling.IsInitialized);
            }
        }

        // After HSPOLLH's P timeout the reopen fails, as the COM side left its RATE unreadable.
        [Fact]
        public void PollingSensor_StopsStreamingWhenTheReopenFails()
        {
            var sensor = (PX409HighSpeedUsbSensorD2xx)UsbSensorDetection.DetectSensors(true).Single(s => s.UsbSerialNumber == "HSPOLLH");
            using (var port = new SerialPort("COM98", 115200) { NewLine = "\r\n" })
            using (var polling = new PollingSensor(sensor))
            {
                port.Open();
                sensor.Initialize();
                polling.PollingInterval = TimeSpan.FromSeconds(10);

                polling.StartStreaming();
                port.WriteLine("RATE fast");
                var deadline = DateTime.Now.AddSeconds(8);
                while (polling.IsStreaming && DateTime.Now < deadline)
                    Thread.Sleep(50);
                port.WriteLine("RATE 3");

                Assert.False(polling.IsStreaming);
            }
        }

        [Fact]
        public void Inline_UserRangeIsWrittenWhereItIsRead()
        {
            using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSINF"))
            {
                sensor.UserSensorZeroScale = 5;
                sensor.UserSensorFullScale = 45;
                Assert.Equal(5, sensor.UserSensorZeroScale);
                Assert.Equal(45, sensor.UserSensorFullScale);
            }
        }

        [Fact]
        public void Inline_TorqueReadingCarriesItsUnit()
        {
            using (var sensor = SensorDevices.Open<UsbInlineSensorD2xx>("HSOLDIN"))
            {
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
        [InlineData("HSFT2")]
        [InlineData("HSFT3")]
        [InlineData("HSFTI")]
        [InlineData("HSFTP")]
        public void FeetOfWaterReadingsCarryFeetOfWater(string serial)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                var m = (PressureMeasurement)sensor.GetMeasurement();
                Assert.Equal(EngineeringUnit.FeetOfWaterAt4C, m.UnitOfMeasure);
                Assert.Equal(PressureReferenceType.Gauge, m.PressureReferenceType);
            }
        }
    }
}
