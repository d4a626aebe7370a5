/*
 * Opens FTDI-attached sensors by serial number and checks the SensorChannel built on them. The
 * tests cover readings, tare, counter reset, and how process scaling, alarms, the overload alarm
 * and tare follow a change of channel unit. OpenSensor and WaitForReadings are also used by the
 * chart, log and export tests. Each test cleans up its channel in a finally block and disposes the
 * sensor through using.
 */
using System;
using System.Linq;
using System.Threading;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors.Usb;
using Peldenor.IO.D2xx;
using Xunit;

namespace Peldenor.Tests.Cake
{
    /// <summary>
    /// Channels over the PX409-USB "CAKE0001" of tests/devices.txt (polled once a second, reads
    /// 10.00 PSIG, range 0 to 100 PSIG), as the desktop program's UsbSensorManager and ChannelManager open them.
    /// </summary>
    public class SensorChannelTests
    {
        /// <summary>
        /// The driver UsbSensorDetection would pick for the device, made from its FtdiDeviceInfo.
        /// </summary>
        internal static T OpenSensor<T>(string serial) where T : UsbSensorBaseD2xx
        {
            // Single throws if no listed device has this serial, or if more than one does.
            FtdiDeviceInfo info = FtdiDevice.GetListOfDevices().Single(d => d.SerialNumber == serial);
            // T must have a public constructor that takes the FtdiDeviceInfo.
            var sensor = (T)Activator.CreateInstance(typeof(T), info);
            // The sensor comes back initialized, and the caller owns it and must dispose it.
            sensor.Initialize();
            return sensor;
        }

        internal static void WaitForReadings(Channel channel, int count)
        {
            // The handler runs on the thread that raises the event, hence Interlocked.
            int received = 0;
            using (var enough = new ManualResetEventSlim())
            {
                // Counts readings, not events, since one event can carry several. Only readings
                // raised after subscribing are counted.
                EventHandler<MeasurementsAvailableEventArgs> handler = (s, e) => { if (Interlocked.Add(ref received, e.Measurements.Count()) >= count) enough.Set(); };
                channel.MeasurementsAvailable += handler;
                // The handler is removed even after a timeout, so later readings never touch the
                // disposed event.
                try { Assert.True(enough.Wait(TimeSpan.FromSeconds(10)), "no readings"); }
                finally { channel.MeasurementsAvailable -= handler; }
            }
        }

        [Fact]
        public void ChannelShowsThePolledSensorsReadings()
        {
            using (var sensor = OpenSensor<PX409UsbSensorD2xx>("CAKE0001"))
            {
                var channel = new SensorChannel(sensor);
                try
                {
                    // The default title is the model name, a dash, then the serial.
                    Assert.Equal("PX409-USB - CAKE0001", channel.Configuration.Title);
                    channel.StartListening();
                    WaitForReadings(channel, 1);

                    Assert.Equal(10, channel.LastMeasurement.Value);
                    Assert.Equal(10, channel.LowestMeasurement.Value);
                    Assert.Equal(10, channel.HighestMeasurement.Value);
                    Assert.Equal(EngineeringUnit.Psi, channel.Configuration.ChannelUnit);
                    Assert.Equal("psi G", channel.ChannelUnitAbbreviation);
                    // The default overload trigger is 110, above the sensor's 100 psi full scale.
                    Assert.Equal(110, channel.Configuration.OverloadAlarmHigh.TriggerValue, 9);

                    // A tare asked for while listening is taken from the next reading.
                    channel.ToggleTare();
                    WaitForReadings(channel, 1);
                    // The tare is the 10 psi reading that arrived after the toggle.
                    Assert.Equal(10, channel.TareMeasurement.Value);
                    channel.ToggleTare();
                    // A second toggle clears the tare.
                    Assert.Null(channel.TareMeasurement);

                    channel.ResetCounters();
                    // ResetCounters leaves lowest and highest null until the next reading.
                    Assert.Null(channel.LowestMeasurement);
                    Assert.Null(channel.HighestMeasurement);
                }
                finally { channel.Cleanup(); }
            }
        }

        [Theory]
        [InlineData(2.0, null)]
        [InlineData(null, 6.0)]
        public void ProcessScalingAndAlarmsFollowAChangeOfUnit(double? factor, double? offset)
        {
            const double psiToBar = 0.0689475729;
            // With factor 2 this gives 10 × 2 = 20. With offset 6 it gives 10 + 6 = 16.
            double processed = 10 * (factor ?? 1) + (offset ?? 0);
            using (var sensor = OpenSensor<PX409UsbSensorD2xx>("CAKE0001"))
            {
                var channel = new SensorChannel(sensor);
                try
                {
                    // As the desktop program's channel configuration dialog sets them.
                    channel.Configuration.ProcessFactor = factor;
                    channel.Configuration.ProcessOffset = offset;
                    // The alarm is set in the channel's unit, psi, so 15 psi can later be checked
                    // after conversion.
                    var alarm = new ChannelAlarm { Title = "High", AlarmUnit = channel.Configuration.ChannelUnit, TriggerValue = 15, DeadbandValue = 1, IsEnabled = true };
                    channel.Configuration.Alarms.Add(alarm);
                    // Before StartListening the channel already holds a processed reading, 20 or
                    // 16.
                    Assert.Equal(processed, channel.LastMeasurement.Value, 9);
                    Assert.Equal("psi G*", channel.ChannelUnitAbbreviation);

                    channel.Configuration.ChannelUnit = EngineeringUnit.Bar;

                    Assert.Equal("bar G*", channel.ChannelUnitAbbreviation);
                    // A unit change leaves the factor itself unconverted.
                    Assert.Equal(factor, channel.Configuration.ProcessFactor);
                    // For example, 20 psi × 0.0689475729 gives about 1.37895 bar.
                    Assert.Equal(processed * psiToBar, channel.LastMeasurement.Value, 6);
                    Assert.Equal(processed * psiToBar, channel.HighestMeasurement.Value, 6);
                    // Alarm limits are converted with the unit. 15 psi becomes about 1.03421 bar,
                    // and the 1 psi deadband about 0.06895 bar.
                    Assert.Equal(15 * psiToBar, alarm.TriggerValue, 6);
                    Assert.Equal(1 * psiToBar, alarm.DeadbandValue, 6);
                    // The overload trigger also follows the processing. With factor 2 it is 220
                    // psi, about 15.16847 bar. With offset 6 it is 116 psi, about 7.99792 bar.
                    Assert.Equal((110 * (factor ?? 1) + (offset ?? 0)) * psiToBar, channel.Configuration.OverloadAlarmHigh.TriggerValue, 6);
                    // A tare taken while not listening is processed like the readings.
                    channel.ToggleTare();
                    Assert.Equal(processed * psiToBar, channel.TareMeasurement.Value, 6);
                    channel.ToggleTare();

                    channel.StartListening();
                    WaitForReadings(channel, 1);
                    Assert.Equal(processed * psiToBar, channel.LastMeasurement.Value, 6);
                    // The processed 20 or 16 psi is above the 15 psi trigger, while 220 or 116 psi
                    // is not reached.
                    Assert.True(alarm.IsTriggered);
                    Assert.False(channel.Configuration.OverloadAlarmHigh.IsTriggered);
                }
                finally { channel.Cleanup(); }
            }
        }
    }
}
