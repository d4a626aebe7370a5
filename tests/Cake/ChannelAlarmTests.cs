/*
 * Checks ChannelAlarm's trip and clear rules by feeding it readings one at a time and recording
 * IsTriggered after each. The tests cover a high alarm with a deadband, a low alarm, a reading in
 * another unit, a unit with no conversion, and a latching alarm with reset and disable.
 */
using System;
using System.Linq;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Xunit;

namespace Peldenor.Tests.Cake
{
    /// <summary>
    /// The alarm rules SensorChannel applies to each reading through ChannelAlarm.UpdateAlarm.
    /// </summary>
    public class ChannelAlarmTests
    {
        /// <summary>
        /// Takes one reading per value, all in the given unit, so a unit other than the alarm's
        /// goes through conversion. It returns IsTriggered after each reading, in feed order.
        /// </summary>
        static bool[] Feed(ChannelAlarm alarm, EngineeringUnit unit, params double[] values)
        {
            return values.Select(v => { alarm.UpdateAlarm(new Measurement(v, unit)); return alarm.IsTriggered; }).ToArray();
        }

        [Fact]
        public void HighAlarmTripsAboveTheTriggerAndClearsBelowTheDeadband()
        {
            var alarm = new ChannelAlarm { AlarmUnit = EngineeringUnit.Psi, TriggerValue = 100, DeadbandValue = 5, IsEnabled = true };

            // Trigger 100 and deadband 5. At 100 the alarm stays off, so it trips only above the
            // trigger. At 101 it trips. At 96 it holds, being above 95. At 95, which is trigger
            // minus deadband, it clears.
            Assert.Equal(new[] { false, true, true, false }, Feed(alarm, EngineeringUnit.Psi, 100, 101, 96, 95));
            // A reading in another unit is converted first: 7 bar is 101.5 psi.
            Assert.Equal(new[] { true }, Feed(alarm, EngineeringUnit.Bar, 7));
            // Kelvin cannot be converted to the alarm's psi, so UpdateAlarm throws instead of
            // ignoring the reading.
            Assert.Throws<ArgumentException>(() => alarm.UpdateAlarm(new Measurement(7, EngineeringUnit.Kelvin)));
        }

        [Fact]
        public void LowAlarmTripsBelowTheTriggerAndClearsAboveTheDeadband()
        {
            var alarm = new ChannelAlarm { AlarmUnit = EngineeringUnit.DegreeCelsius, TriggerValue = 10, DeadbandValue = 2, IsLowAlarm = true, IsEnabled = true };

            // Mirror of the high case with trigger 10 and deadband 2. At 10 it stays off, at 9 it
            // trips, at 11.5 it holds below 12, and at 12 it clears.
            Assert.Equal(new[] { false, true, true, false }, Feed(alarm, EngineeringUnit.DegreeCelsius, 10, 9, 11.5, 12));
        }

        [Fact]
        public void LatchingAlarmStaysLatchedUntilReset()
        {
            var alarm = new ChannelAlarm { AlarmUnit = EngineeringUnit.Psi, TriggerValue = 100, IsLatchingAlarm = true, IsEnabled = true };

            // With no deadband, 99 clears IsTriggered at once, but the latch set by 101 stays.
            Assert.Equal(new[] { true, false }, Feed(alarm, EngineeringUnit.Psi, 101, 99));
            Assert.True(alarm.IsLatched);

            alarm.ResetAlarm();
            Assert.False(alarm.IsLatched);

            Feed(alarm, EngineeringUnit.Psi, 101);
            // Disabling the alarm also drops the latch. A later reading of 150 does not trip it.
            alarm.IsEnabled = false;
            Assert.False(alarm.IsLatched);
            Assert.Equal(new[] { false }, Feed(alarm, EngineeringUnit.Psi, 150));
        }
    }
}
