/*
 * Checks that USB detection maps each device's serial number to its driver class, without
 * initializing any of them. It also checks that devices with no COM port are left out when
 * detection is asked to wait for one. Finally, it checks that lookups by serial number return what
 * was found before their timeout. Every test calls UsbSensorDetection directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Sensors
{
    public class DetectionTests
    {
        /// <summary>
        /// Maps each serial number to the exact driver type expected for it. Assert.IsType rejects
        /// subclasses, so a more derived driver for a serial would fail the test.
        /// </summary>
        static readonly Dictionary<string, Type> drivers = new Dictionary<string, Type>
        {
            { "HSPX409", typeof(PX409UsbSensorD2xx) },
            { "HSTJ", typeof(TJUsbSensorD2xx) },
            { "HSRH", typeof(RHUsbSensorD2xx) },
            { "HSIR", typeof(IRUsbSensorD2xx) },
            { "HSUTC", typeof(UtcUsbSensorD2xx) },
            { "HSPX2", typeof(PX409HighSpeedUsbSensorD2xx) },
            { "HSPX3", typeof(PX51HighSpeedUsbSensorD2xx) },
            { "HSLC1", typeof(LC411HighSpeedUsbSensorD2xx) },
            { "HSINF", typeof(UsbInlineSensorD2xx) },
            { "HSIN1", typeof(UsbInlineLoadSensorD2xx) },
            { "HSIN2", typeof(UsbInlinePressureSensorD2xx) },
        };

        // As in the desktop program, MvvmLight is loaded when sensors are detected; here its WPF types cannot load.
        [Fact]
        public void DetectSensors_GivesTheDriverOfEachDescription()
        {
            // The instance is discarded; only its construction matters before detection runs.
            new SensorConfiguration();
            var sensors = UsbSensorDetection.DetectSensors(true).ToList();

            foreach (var d in drivers)
            {
                // Single throws if a serial is missing or reported twice, so a duplicate entry
                // fails the test as well.
                var sensor = sensors.Single(s => s.UsbSerialNumber == d.Key);
                Assert.IsType(d.Value, sensor);
                // Detection must hand back the driver unopened; Initialize is left to the caller.
                Assert.False(sensor.IsInitialized);
            }
        }

        [Fact]
        public void DetectSensors_WaitingForVcp_SkipsADeviceWithoutComPort()
        {
            // The same device is excluded or included depending only on the wait-for-VCP flag.
            Assert.DoesNotContain(UsbSensorDetection.DetectSensors(true), s => s.UsbSerialNumber == "HSNOVCP");
            Assert.Contains(UsbSensorDetection.DetectSensors(false), s => s.UsbSerialNumber == "HSNOVCP");
        }

        [Fact]
        public void DetectSensorWithSerial_FindsItsSensorOrGivesNullAfterTheTimeout()
        {
            using (var sensor = UsbSensorDetection.DetectSensorWithSerial("HSLC1", TimeSpan.FromSeconds(5), true))
                Assert.IsType<LC411HighSpeedUsbSensorD2xx>(sensor);

            // An unknown serial gives null once the 300 ms timeout passes, instead of throwing.
            Assert.Null(UsbSensorDetection.DetectSensorWithSerial("HSNONE", TimeSpan.FromMilliseconds(300), true));
        }

        [Fact]
        public void DetectSensorsWithSerialNumbers_YieldsTheSensorsFoundBeforeTheTimeout()
        {
            var serials = new List<string> { "HSRH", "HSNONE", "HSIN2" };

            var sensors = UsbSensorDetection.DetectSensorsWithSerialNumbers(serials, TimeSpan.FromSeconds(2), true).ToList();

            // The sequence comparison also checks order: the found sensors come back in request
            // order, with the missing serial dropped.
            Assert.Equal(new[] { "HSRH", "HSIN2" }, sensors.Select(s => s.UsbSerialNumber));
            Assert.IsType<RHUsbSensorD2xx>(sensors[0]);
            Assert.IsType<UsbInlinePressureSensorD2xx>(sensors[1]);
            // The caller's serial list is left unchanged by the search.
            Assert.Equal(3, serials.Count);
        }
    }
}
