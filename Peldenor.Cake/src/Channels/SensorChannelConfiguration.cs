/*
 * Holds a channel's sensor assignment and polling rate, and derives channel-side copies of the
 * sensor's overload alarms that use the channel unit and the channel's process factor and offset.
 * Assigning SensorOverloadAlarmHigh or SensorOverloadAlarmLow builds the derived OverloadAlarmHigh
 * or OverloadAlarmLow. A ChannelUnit change reported through PropertyChanged updates the derived
 * alarms' units. UpdateAlarmValues rescales the derived alarms together with the ordinary Alarms
 * when the process values change. Both of these handlers hold the inherited processLock while they
 * edit alarms, and both derived alarms are reported by TriggeredAlarms and LatchedAlarms next to
 * the ordinary ones.
 */
using Peldenor.Cake;
using Peldenor.Cake.Measures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Peldenor.Cake.Channels
{
    public class SensorChannelConfiguration : ChannelConfiguration
    {
        /// <summary>
        /// Subscribes to its own PropertyChanged so that later ChannelUnit changes reach the
        /// derived overload alarms.
        /// </summary>
        public SensorChannelConfiguration()
        {
            PropertyChanged += This_PropertyChanged;
        }

        private string assignedSensorId;
        public string AssignedSensorId
        {
            get { return assignedSensorId; }
            set { Set(() => AssignedSensorId, ref assignedSensorId, value); }
        }

        private ChannelAlarm sensorOverloadAlarmHigh;
        /// <summary>
        /// Sensor-side high overload alarm. When Set returns true and the new value is not null, a
        /// fresh ChannelAlarm is copied from it and published as OverloadAlarmHigh, so later edits
        /// to the sensor-side object do not reach the derived one. A null value leaves
        /// OverloadAlarmHigh as it was.
        /// </summary>
        public ChannelAlarm SensorOverloadAlarmHigh
        {
            get { return sensorOverloadAlarmHigh; }
            set
            {
                if (Set(() => SensorOverloadAlarmHigh, ref sensorOverloadAlarmHigh, value))
                {
                    if (SensorOverloadAlarmHigh != null)
                    {
                        ChannelAlarm overloadAlarm = new ChannelAlarm()
                        {
                            Title = SensorOverloadAlarmHigh.Title,
                            AlarmUnit = SensorOverloadAlarmHigh.AlarmUnit,
                            IsLowAlarm = SensorOverloadAlarmHigh.IsLowAlarm,
                            TriggerValue = SensorOverloadAlarmHigh.TriggerValue,
                            DeadbandValue = SensorOverloadAlarmHigh.DeadbandValue,
                            IsLatchingAlarm = SensorOverloadAlarmHigh.IsLatchingAlarm,
                            ColorDescription = SensorOverloadAlarmHigh.ColorDescription,
                            IsEnabled = SensorOverloadAlarmHigh.IsEnabled
                        };
                        // The copied unit is replaced by the channel unit because the trigger is
                        // moved below into the channel's processed scale.
                        overloadAlarm.AlarmUnit = ChannelUnit;
                        // Applies value * factor + offset, taking a missing factor as 1 and a
                        // missing offset as 0; for example trigger 10 with factor 2 and no offset
                        // gives 20, and with offset 5 as well gives 25. The deadband is copied
                        // without scaling.
                        if (ProcessOffset != null || ProcessFactor != null)
                        {                   
                            double startFactor = ProcessFactor ?? 1;
                            double startOffset = ProcessOffset ?? 0;
                            overloadAlarm.TriggerValue = (overloadAlarm.TriggerValue * startFactor) + startOffset;
                        }
                        OverloadAlarmHigh = overloadAlarm;
                    }
                }
            }
        }

        private ChannelAlarm sensorOverloadAlarmLow;
        /// <summary>
        /// Mirrors SensorOverloadAlarmHigh, deriving OverloadAlarmLow in the same way and with the
        /// same null and Set rules.
        /// </summary>
        public ChannelAlarm SensorOverloadAlarmLow
        {
            get { return sensorOverloadAlarmLow; }
            set
            {
                if (Set(() => SensorOverloadAlarmLow, ref sensorOverloadAlarmLow, value))
                {
                    if (SensorOverloadAlarmLow != null)
                    {
                        ChannelAlarm overloadAlarm = new ChannelAlarm()
                        {
                            Title = SensorOverloadAlarmLow.Title,
                            IsLowAlarm = SensorOverloadAlarmLow.IsLowAlarm,
                            AlarmUnit = SensorOverloadAlarmLow.AlarmUnit,
                            TriggerValue = SensorOverloadAlarmLow.TriggerValue,
                            DeadbandValue = SensorOverloadAlarmLow.DeadbandValue,
                            IsLatchingAlarm = SensorOverloadAlarmLow.IsLatchingAlarm,
                            ColorDescription = SensorOverloadAlarmLow.ColorDescription,
                            IsEnabled = SensorOverloadAlarmLow.IsEnabled
                        };
                        overloadAlarm.AlarmUnit = ChannelUnit;
                        if (ProcessOffset != null || ProcessFactor != null)
                        {
                            double startFactor = ProcessFactor ?? 1;
                            double startOffset = ProcessOffset ?? 0;
                            overloadAlarm.TriggerValue = (overloadAlarm.TriggerValue * startFactor) + startOffset;
                        }
                        OverloadAlarmLow = overloadAlarm;
                    }
                }
            }
        }

        private ChannelAlarm overloadAlarmHigh;

        /// <summary>
        /// Derived high overload alarm; within this class it is assigned only from the
        /// SensorOverloadAlarmHigh setter.
        /// </summary>
        public ChannelAlarm OverloadAlarmHigh
        {
            get { return overloadAlarmHigh; }
            private set { Set(() => OverloadAlarmHigh, ref overloadAlarmHigh, value); }
        }

        private ChannelAlarm overloadAlarmLow;

        public ChannelAlarm OverloadAlarmLow
        {
            get { return overloadAlarmLow; }
            private set { Set(() => OverloadAlarmLow, ref overloadAlarmLow, value); }
        }

        private TimeSpan? pollingRate;
        public TimeSpan? PollingRate
        {
            get { return pollingRate; }
            set { Set(() => PollingRate, ref pollingRate, value); }
        }

        /// <summary>
        /// Joins the ordinary alarms with the two derived overload alarms, drops any null entry
        /// such as a derived alarm not yet built, and keeps those reporting IsTriggered; the
        /// sensor-side alarms themselves are not included.
        /// </summary>
        public override IEnumerable<ChannelAlarm> TriggeredAlarms
        {
            get
            {
                return Alarms.Concat(new ChannelAlarm[] { OverloadAlarmHigh, OverloadAlarmLow })
                                        .Where((ChannelAlarm a) => { return a != null && a.IsTriggered; });
            }
        }

        /// <summary>
        /// Same selection as TriggeredAlarms, filtered on IsLatched instead.
        /// </summary>
        public override IEnumerable<ChannelAlarm> LatchedAlarms
        {
            get
            {
                return Alarms.Concat(new ChannelAlarm[] { OverloadAlarmHigh, OverloadAlarmLow })
                                        .Where((ChannelAlarm a) => { return a != null && a.IsLatched; });
            }
        }

        /// <summary>
        /// Reacts only to ChannelUnit changes. With a process factor or offset present, the unit
        /// update goes through UpdateUnitWithProcessValues with both values passed; with neither,
        /// the plain channel unit is assigned.
        /// </summary>
        private void This_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ChannelUnit")
            {
                lock (processLock)
                {
                    if (ProcessFactor != null || ProcessOffset != null)
                    {
                        if (OverloadAlarmHigh != null)
                        {
                            OverloadAlarmHigh.UpdateUnitWithProcessValues(ChannelUnit, ProcessFactor, ProcessOffset);
                        }
                        if (OverloadAlarmLow != null)
                        {
                            OverloadAlarmLow.UpdateUnitWithProcessValues(ChannelUnit, ProcessFactor, ProcessOffset);
                        }
                    }
                    else
                    {
                        if (OverloadAlarmHigh != null)
                        {
                            OverloadAlarmHigh.AlarmUnit = ChannelUnit;
                        }
                        if (OverloadAlarmLow != null)
                        {
                            OverloadAlarmLow.AlarmUnit = ChannelUnit;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves every alarm threshold from the old processed scale to the new one by undoing the
        /// old transform and applying the new one, with null factors acting as 1 and null offsets
        /// as 0. Example: old factor 2, offset 5 and new factor 4, offset 1 turn a trigger of 25
        /// back into raw (25 - 5) / 2 = 10, then forward into 10 * 4 + 1 = 41.
        /// </summary>
        protected override void UpdateAlarmValues(double? oldFactor, double? oldOffset, double? newFactor, double? newOffset)
        {
            lock (processLock)
            {
                UnitConversion reverseToConvert = new UnitConversion(ChannelUnit, ChannelUnit, oldFactor ?? 1, oldOffset ?? 0).Reverse();
                // Both conversions go from ChannelUnit to ChannelUnit, so Chain takes its first
                // branch; for the example above the composite has factor 0.5 * 4 = 2 and offset
                // -2.5 * 4 + 1 = -9, and 25 * 2 - 9 = 41.
                UnitConversion convert = reverseToConvert.Chain(new UnitConversion(ChannelUnit, ChannelUnit, newFactor ?? 1, newOffset ?? 0));
                double oldEffectiveFactor = oldFactor ?? 1;
                double newEffectiveFactor = newFactor ?? 1;

                // A sign change of the effective factor inverts the ordering of values, so a high
                // threshold becomes a low one; going from 2 to -1 sets this, while an old factor
                // of exactly 0 never does.
                bool needsReverse = oldEffectiveFactor < 0 && newEffectiveFactor >= 0 || oldEffectiveFactor > 0 && newEffectiveFactor <= 0;
                    
                if (OverloadAlarmHigh != null)
                {
                    OverloadAlarmHigh.TriggerValue = convert.Convert(OverloadAlarmHigh.TriggerValue);
                    if (needsReverse)
                    {
                        OverloadAlarmHigh.IsLowAlarm = !OverloadAlarmHigh.IsLowAlarm;
                    }
                }
                if (OverloadAlarmLow != null)
                {
                    OverloadAlarmLow.TriggerValue = convert.Convert(OverloadAlarmLow.TriggerValue);
                    if (needsReverse)
                    {
                        OverloadAlarmLow.IsLowAlarm = !OverloadAlarmLow.IsLowAlarm;
                    }
                }
                foreach (var alarm in Alarms)
                {
                    alarm.TriggerValue = convert.Convert(alarm.TriggerValue);
                    // The deadband is a width, so it scales by the ratio of factors without any
                    // offset; deadband 1 going from factor 2 to 4 becomes 2. The overload alarms'
                    // deadbands are not rescaled here.
                    if (newFactor != null || oldFactor != null)
                    {
                        alarm.DeadbandValue *= ((newFactor ?? 1) / (oldFactor ?? 1));
                    }
                    if (needsReverse)
                    {
                        alarm.IsLowAlarm = !alarm.IsLowAlarm;
                    }
                }
            }
        }
    }
}
