/*
 * Tests the calibration wizard's service against inline sensors. Detection must skip a device held
 * open through a separate handle, and a configuration must be read from the sensor's replies.
 * Writes must program the gain, counts, scale, unit and overload alarm. DetectedSensors is an
 * xUnit class fixture, so detection runs once and each test finds its sensor by firmware serial
 * through the fixture's indexer. Several tests write to the same devices, so each one reads a
 * fresh configuration before changing it, and the logging test reads only what its own write
 * appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Peldenor.UsbhInlineCalibrationWizard;
using Peldenor.UsbhInlineCalibrationWizard.Services;
using Xunit;

namespace Peldenor.Tests.Wizard
{
    // Detects once for the class (every device of tests/devices.txt is tried, 4 s each for those
    // that don't answer), with the second USBINF held open as if by another program.
    public class DetectedSensors
    {
        /// <summary>
        /// Native D2XX entry points, used here only to hold one device open while detection runs.
        /// </summary>
        [DllImport("ftd2xx.dll")]
        static extern uint FT_OpenEx(IntPtr location, uint flags, out IntPtr handle);

        [DllImport("ftd2xx.dll")]
        static extern uint FT_Close(IntPtr handle);

        public List<DetectedSensorInfo> Sensors { get; private set; }

        public DetectedSensors()
        {
            // A nonzero status (0 is FT_OK) fails the fixture before detection, because a device
            // that was never held would make the skip check meaningless.
            Assert.Equal(0u, FT_OpenEx((IntPtr)0x5104, 4 /* FT_OPEN_BY_LOCATION */, out IntPtr held));
            try
            {
                // ToList runs detection now, while the device is still held.
                Sensors = new UsbhInlineService().DetectSensors().ToList();
            }
            finally
            {
                // Released in finally so that a detection failure does not leave the device open
                // for later tests.
                FT_Close(held);
            }
        }

        public DetectedSensorInfo this[string serial]
        {
            // Single throws if no detected sensor, or more than one, has this serial.
            get { return Sensors.Single(s => s.SerialNumber == serial); }
        }
    }

    // Devices: tests/devices.txt (USBINF, USBIN1, USBIN2), served by the ftd2xx stand-in
    // (stubs/with-devices).
    public class UsbhInlineServiceTests : IClassFixture<DetectedSensors>
    {
        readonly DetectedSensors detected;
        /// <summary>
        /// xUnit creates a new test class instance for each test, so every test gets its own
        /// service; only the detection results are shared.
        /// </summary>
        readonly UsbhInlineService service = new UsbhInlineService();

        public UsbhInlineServiceTests(DetectedSensors detected)
        {
            this.detected = detected;
        }

        [Fact]
        public void DetectSensorsFindsTheFreeInlineSensorsOnTheirComPorts()
        {
            var found = detected.Sensors.Select(s => s.ToString()).ToList();

            // ToString gives the description, the firmware serial and the COM port in this format.
            Assert.Contains("USBINF - INF00001 @ COM51", found);
            Assert.Contains("USBIN1 - IN100001 @ COM52", found);
            Assert.Contains("USBIN2 - IN200001 @ COM53", found);
            // The one held open and the devices that don't answer as an inline sensor are left out.
            Assert.DoesNotContain(detected.Sensors, s => s.SerialNumber == "INF00002");
            Assert.All(detected.Sensors, s => Assert.StartsWith("USBIN", s.Description));
        }

        [Fact]
        public void ReadInlineSensorConfigurationTakesTheSensorsReplies()
        {
            var config = service.ReadInlineSensorConfiguration(detected["INF00001"]);

            Assert.Equal("USBINF", config.FirmwareDescription.Name);
            Assert.Equal("1.1.20.0", config.FirmwareDescription.Version);
            Assert.Equal("PSI G", config.UserSensorScaleUnitOfMeasure);
            Assert.Equal(64, config.GainApplied);
            Assert.Equal(100000, config.FactoryZeroCounts);
            Assert.Equal(1100000, config.FactoryHighCounts);
            Assert.Equal(0, config.UserSensorLowScale);
            Assert.Equal(100, config.UserSensorHighScale);
            Assert.Equal(150000, config.UserSensorLowOutputCounts);
            Assert.Equal(950000, config.UserSensorHighOutputCounts);
            Assert.Equal(0, config.UserSensorLowOutputScaleValue);
            Assert.Equal(100, config.UserSensorHighOutputScaleValue);
            // 110 is what this firmware answers to OVRALRM.
            Assert.Equal(110, config.SensorOverloadAlarmValue);
        }

        // Firmware 1.1.9.0 is older than 1.1.14.1010 and has no OVRALRM: neither the read nor the
        // write may send it (the sensor would not answer).
        [Fact]
        public async Task OlderFirmwareIsReadAndProgrammedWithoutOverloadAlarm()
        {
            var sensor = detected["IN100001"];
            var config = service.ReadInlineSensorConfiguration(sensor);
            Assert.Equal("1.1.9.0", config.FirmwareDescription.Version);
            // 0 shows that the alarm was not read from the device.
            Assert.Equal(0, config.SensorOverloadAlarmValue);

            // Passes null for progress and false for logging; the test succeeds if the awaited
            // write completes.
            await service.WriteInlineSensorConfiguration(sensor, config, null, false);
        }

        [Fact]
        public void ReadCountsGivesTheUatodReading()
        {
            Assert.Equal(4000000, service.ReadCounts(detected["INF00001"]));
            // USBIN1 puts '@' before the reading.
            Assert.Equal(2000000, service.ReadCounts(detected["IN100001"]));
        }

        [Fact]
        public void WriteGainAppliedSetsTheSensorsGain()
        {
            var sensor = detected["IN200001"];
            service.WriteGainApplied(sensor, 32);
            // Checked through the service's own query rather than through a cached configuration.
            Assert.Equal(32, service.ReadGainApplied(sensor));
        }

        // The scale and output pages' values: 5 to 50 bar A, 0.5 to 2.5 mV/V for 5 to 50.
        InlineSensorConfiguration NewConfiguration(DetectedSensorInfo sensor)
        {
            var config = service.ReadInlineSensorConfiguration(sensor);
            config.UserSensorLowScale = 5;
            config.UserSensorHighScale = 50;
            config.UserSensorScaleUnitOfMeasure = "bar A";
            config.UserSensorLowOutputScaleValue = 5;
            config.UserSensorHighOutputScaleValue = 50;
            config.UserSensorLowOutputRatiometric = 0.5;
            config.UserSensorHighOutputRatiometric = 2.5;
            // Runs after all the scale and output values are set, so whatever it derives is based
            // on them.
            config.RecalculateTargetGain();
            return config;
        }

        // URNGL 5, URNGH 50, UUNITS 16 and OVRALRM 467 are answered only as the device file
        // expects them; the rest is read back.
        [Fact]
        public async Task WriteInlineSensorConfigurationSendsTheComputedValues()
        {
            var sensor = detected["IN200001"];
            var config = NewConfiguration(sensor);
            // 467 is the alarm this configuration computes before anything is written.
            Assert.Equal(467, config.SaturationAlarmValue);
            var progress = new List<int>();

            await service.WriteInlineSensorConfiguration(sensor, config, (p, s) => progress.Add(p), false);

            // Progress is reported exactly at 0, 25 and 75, in that order, with no report at 100.
            Assert.Equal(new[] { 0, 25, 75 }, progress);
            // After the write, the configuration holds 450, the alarm the device accepted, rather
            // than the 467 computed.
            Assert.Equal(450, config.SensorOverloadAlarmValue);
            var written = service.ReadInlineSensorConfiguration(sensor);
            // The new reading of the sensor shows 128, the gain that the write programmed from the
            // recalculated target.
            Assert.Equal(128, written.GainApplied);
            Assert.Equal(260000, written.UserSensorLowOutputCounts);
            Assert.Equal(900000, written.UserSensorHighOutputCounts);
            Assert.Equal(5, written.UserSensorLowOutputScaleValue);
            Assert.Equal(50, written.UserSensorHighOutputScaleValue);
        }

        [Fact]
        public async Task UnitTheSensorLacksFailsTheWrite()
        {
            var sensor = detected["IN100001"];
            var config = service.ReadInlineSensorConfiguration(sensor);
            config.UserSensorScaleUnitOfMeasure = "lb G";

            // The missing unit surfaces as an ArgumentException from the awaited task.
            await Assert.ThrowsAsync<ArgumentException>(() => service.WriteInlineSensorConfiguration(sensor, config, null, false));
        }

        // The log holds the overload alarm the sensor had (40) and the one it accepted (450).
        [Fact]
        public async Task LogHoldsTheOverloadAlarmReadAndAccepted()
        {
            var sensor = detected["IN200001"];
            var config = NewConfiguration(sensor);
            // Only bytes appended after this offset are read, since the log file may already hold
            // earlier runs.
            long start = File.Exists(service.LogFilePath) ? new FileInfo(service.LogFilePath).Length : 0;

            await service.WriteInlineSensorConfiguration(sensor, config, null, true);

            string logged;
            using (var log = File.OpenRead(service.LogFilePath))
            {
                log.Seek(start, SeekOrigin.Begin);
                logged = new StreamReader(log).ReadToEnd();
            }
            // Each line mentioning OVRALRM contributes its text after the first colon, trimmed.
            var alarms = logged.Split('\n').Where(l => l.Contains("OVRALRM")).Select(l => l.Split(':')[1].Trim());
            // The order matters: the value the sensor had before programming comes first, then the
            // accepted one.
            Assert.Equal(new[] { "40", "450" }, alarms);
        }
    }
}
