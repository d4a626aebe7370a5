/*
 * Round-trips one sensor channel configuration through ChannelConfiguration.Save into a string and
 * Load back out. The test checks that the derived type, its fields, its alarm list and its
 * separate overload alarm all survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using Xunit;

namespace Peldenor.Tests.Cake
{
    public class ChannelConfigurationTests
    {
        [Fact]
        public void LoadBringsBackTheSensorChannelConfigurationsSaveWrote()
        {
            // What the desktop program's ChannelManager saves to channels.json: one SensorChannelConfiguration per sensor.
            var saved = new SensorChannelConfiguration { AssignedSensorId = "FT1234", Title = "PX409-USB - FT1234", ChannelUnit = EngineeringUnit.Bar, PollingRate = TimeSpan.FromSeconds(2) };
            // The overload alarm is set through its own property and not added to Alarms.
            saved.SensorOverloadAlarmHigh = new ChannelAlarm { Title = "Overload High", AlarmUnit = EngineeringUnit.Bar, TriggerValue = 11, IsLatchingAlarm = true, IsEnabled = true };
            saved.Alarms.Add(new ChannelAlarm { Title = "High", AlarmUnit = EngineeringUnit.Bar, TriggerValue = 8, DeadbandValue = 0.5, IsEnabled = true });
            saved.ProcessFactor = 2;
            saved.ProcessUnitName = "bar x2";

            var writer = new StringWriter();
            // Save takes the base-typed list and writes to any TextWriter, so no file is needed.
            ChannelConfiguration.Save(new List<ChannelConfiguration> { saved }, writer);
            List<ChannelConfiguration> loaded = ChannelConfiguration.Load(new StringReader(writer.ToString()));

            // Load must return the derived SensorChannelConfiguration, not just the base type the
            // list is declared with. Assert.Single also fails if Save wrote extra entries.
            var config = Assert.IsType<SensorChannelConfiguration>(Assert.Single(loaded));
            Assert.Equal("FT1234", config.AssignedSensorId);
            Assert.Equal("PX409-USB - FT1234", config.Title);
            Assert.Equal(EngineeringUnit.Bar, config.ChannelUnit);
            Assert.Equal(TimeSpan.FromSeconds(2), config.PollingRate);
            Assert.Equal(2, config.ProcessFactor);
            Assert.Equal("bar x2", config.ProcessUnitName);
            // Only the one added alarm comes back in Alarms. The overload alarm is not folded into
            // this list.
            var alarm = Assert.Single(config.Alarms);
            // The saved values are compared exactly, so 8 and 0.5 must survive serialization with
            // no rounding.
            Assert.Equal(saved.Alarms[0].TriggerValue, alarm.TriggerValue);
            Assert.Equal(saved.Alarms[0].DeadbandValue, alarm.DeadbandValue);
            Assert.Equal(EngineeringUnit.Bar, alarm.AlarmUnit);
            // The overload alarm comes back through its own property, with its trigger of 11 bar
            // intact.
            Assert.Equal(11, config.SensorOverloadAlarmHigh.TriggerValue);
        }
    }
}
