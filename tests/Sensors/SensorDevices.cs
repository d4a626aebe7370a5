using System;
using System.Linq;
using Peldenor.Cake.Sensors.Usb;

namespace Peldenor.Tests.Sensors
{
    static class SensorDevices
    {
        // Finds the device of tests/devices.txt with this serial as the desktop program does and opens it.
        public static T Open<T>(string serial) where T : IUsbSensor
        {
            var sensor = (T)UsbSensorDetection.DetectSensors(true).Single(s => s.UsbSerialNumber == serial);
            try { sensor.Initialize(); }
            catch { sensor.Dispose(); throw; }
            return sensor;
        }
    }
}
