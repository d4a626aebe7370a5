/*
 * Covers the text-protocol sensors and PollingSensor, which wraps a sensor and raises
 * MeasurementsAvailable from a timer. The reading tests open a device and compare its reported
 * value and unit. The polling tests start streaming, wait on a signal or a deadline, then stop,
 * and check the readings, their timing, and how a failure ends streaming. Some devices are set up
 * to misbehave, so the wrapper's reopen-after-timeout and stop-on-error paths both run.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Sensors
{
    public class SimpleSensorTests
    {
        [Theory]
        [InlineData("HSPX409", 12.34, EngineeringUnit.Psi)]
        [InlineData("HSTJ", 72.5, EngineeringUnit.DegreeFahrenheit)]
        [InlineData("HSRH", 45.2, EngineeringUnit.RelativeHumidity)]
        [InlineData("HSIR", 98.6, EngineeringUnit.DegreeFahrenheit)]
        [InlineData("HSUTC", 451.5, EngineeringUnit.DegreeFahrenheit)]
        public void InitializeAndGetMeasurement_GiveTheDevicesReading(string serial, double value, EngineeringUnit unit)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                // Open has already called Initialize, so the flag must be set.
                Assert.True(sensor.IsInitialized);
                var m = sensor.GetMeasurement();
                Assert.Equal(value, m.Value);
                Assert.Equal(unit, m.UnitOfMeasure);
            }
        }

        [Fact]
        public void PX409_ReadsItsRangeAndPressureReference()
        {
            using (var sensor = SensorDevices.Open<PX409UsbSensorD2xx>("HSPX409"))
            {
                Assert.Equal("PX409-USB", sensor.FirmwareName);
                Assert.Equal(100.0, sensor.HighRange);
                // The cast throws unless the reading is a PressureMeasurement, which is the type
                // that carries the reference.
                Assert.Equal(PressureReferenceType.Gauge, ((PressureMeasurement)sensor.GetMeasurement()).PressureReferenceType);
                Assert.Equal(2, sensor.CalibratedDecimalPlaces);
            }
        }

        // HTRH follows its idle prompt with a line end, which is not taken for the ENQ reply.
        [Fact]
        public void RH_ReadsItsFirmwareAfterTheIdlePrompt()
        {
            using (var sensor = SensorDevices.Open<RHUsbSensorD2xx>("HTRH"))
            {
                Assert.Equal("2.20", sensor.FirmwareVersion);
                Assert.Equal("RH-USB", sensor.FirmwareName);
            }
        }

        [Theory]
        [InlineData("HSPX409", 12.34, true)]
        [InlineData("HSTJ", 72.5, false)]
        public void PollingSensor_PollsAtItsInterval(string serial, double value, bool pressure)
        {
            var measurements = new List<Measurement>();
            DateTime start;
            using (var polling = new PollingSensor(SensorDevices.Open<IUsbSensor>(serial)))
            using (var three = new CountdownEvent(3))
            {
                polling.PollingInterval = TimeSpan.FromMilliseconds(200);
                // Signal is guarded by IsSet because signalling a CountdownEvent past zero throws,
                // and the timer can deliver more than three readings before StopStreaming.
                polling.MeasurementsAvailable += (s, e) => { lock (measurements) { measurements.AddRange(e.Measurements); if (!three.IsSet) three.Signal(); } };

                // Taken just before StartStreaming, so that each reading's TimeTaken can be
                // measured from it.
                start = DateTime.Now;
                polling.StartStreaming();
                Assert.True(three.Wait(TimeSpan.FromSeconds(5)));
                polling.StopStreaming();
            }

            lock (measurements)
            {
                Assert.All(measurements, m => Assert.Equal(value, m.Value));
                // The flag per row says whether this device's readings are PressureMeasurement or
                // another measurement type.
                Assert.All(measurements, m => Assert.Equal(pressure, m is PressureMeasurement));
                // Ticks that a busy pool runs late come bunched, but none runs before it is due:
                // of the first three readings, one is the tick at 400 ms or a later one.
                Assert.InRange((measurements.Take(3).Max(m => m.TimeTaken) - start).TotalMilliseconds, 300, 1500);
            }
        }

        // HSPOLL never answers P; its MFILTER query answers 3 whatever was set. Reopening the
        // sensor after the timeout reads the filter again.
        [Fact]
        public void PollingSensor_ReopensAUsbSensorAfterATimeout()
        {
            // PollingSensor<T> exposes the wrapped driver as Sensor, so its settings can be read
            // while it polls.
            using (var polling = new PollingSensor<PX409UsbSensorD2xx>(SensorDevices.Open<PX409UsbSensorD2xx>("HSPOLL")))
            {
                polling.Sensor.MovingAverageFilterValue = 7;
                // Reads back 7 even though the device's query answers 3. A 3 seen later therefore
                // means the driver was reopened and reread the filter.
                Assert.Equal(7, polling.Sensor.MovingAverageFilterValue);
                polling.PollingInterval = TimeSpan.FromSeconds(5);

                polling.StartStreaming();
                var deadline = DateTime.Now.AddSeconds(4);
                // Polls the property until the reopen has reread the filter as 3, or until 4
                // seconds pass.
                while (polling.Sensor.MovingAverageFilterValue != 3 && DateTime.Now < deadline)
                    Thread.Sleep(50);
                polling.StopStreaming();

                Assert.Equal(3, polling.Sensor.MovingAverageFilterValue);
                // After the reopen, the wrapper reports the sensor as initialized.
                Assert.True(polling.IsInitialized);
            }
        }

        // After HSPOLLH's P timeout the reopen fails, as the COM side left its RATE unreadable.
        [Fact]
        public void PollingSensor_StopsStreamingWhenTheReopenFails()
        {
            var sensor = (PX409HighSpeedUsbSensorD2xx)UsbSensorDetection.DetectSensors(true).Single(s => s.UsbSerialNumber == "HSPOLLH");
            // The test drives HSPOLLH's answers by writing lines to this port.
            using (var port = new SerialPort("COM98", 115200) { NewLine = "\r\n" })
            using (var polling = new PollingSensor(sensor))
            {
                port.Open();
                // Initialize runs after the port is open and before streaming, while RATE still
                // reads normally.
                sensor.Initialize();
                polling.PollingInterval = TimeSpan.FromSeconds(10);

                polling.StartStreaming();
                // Sent right after StartStreaming, before the 10 s polling interval elapses.
                port.WriteLine("RATE fast");
                var deadline = DateTime.Now.AddSeconds(8);
                while (polling.IsStreaming && DateTime.Now < deadline)
                    Thread.Sleep(50);
                // Sent only after the wait, so it comes too late to affect the reopen checked
                // below.
                port.WriteLine("RATE 3");

                Assert.False(polling.IsStreaming);
            }
        }

        // A sensor whose read fails with an I/O error, as an unplugged device's does.
        class UnpluggedSensor : ISensor
        {
            public string Identifier => "UNPLUGGED";
            public bool IsInitialized => true;
            public void Initialize() { }
            public void Close() { }
            public void Dispose() { }
            /// <summary>
            /// Every read throws IOException, and the other members do nothing, so only the read
            /// path is exercised.
            /// </summary>
            public Measurement GetMeasurement() { throw new System.IO.IOException("device removed"); }
        }

        // Any other read error stops streaming; rethrown on the timer thread it would end the process.
        [Fact]
        public void PollingSensor_StopsStreamingWhenTheReadFailsOtherwise()
        {
            // No Initialize call is needed, because IsInitialized is always true for this sensor.
            using (var polling = new PollingSensor(new UnpluggedSensor()))
            {
                polling.StartStreaming();
                var deadline = DateTime.Now.AddSeconds(5);
                while (polling.IsStreaming && DateTime.Now < deadline)
                    Thread.Sleep(50);

                // Streaming ended on its own within 5 seconds; the exception did not escape the
                // timer.
                Assert.False(polling.IsStreaming);
            }
        }
    }
}
