/*
 * Threshold alarm for one channel. UpdateAlarm brings each measurement into AlarmUnit and sets
 * IsTriggered from the trigger value with a deadband as hysteresis; when latching is on, IsLatched
 * keeps a trigger until ResetAlarm, disabling, or turning latching off. Changing AlarmUnit
 * rescales trigger and deadband through UnitConversionGraph. UpdateUnitWithProcessValues does the
 * same when process factor or offset apply: it removes the processing, converts, then puts it
 * back. Disabling clears both flags.
 */
using System;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight;
using Peldenor.Cake.Measures;

namespace Peldenor.Cake.Channels
{
    public class ChannelAlarm : ObservableObject
    {
        private bool isEnabled;
        private string title;
        private string colorDescription;
        private double triggerValue;
        private double deadbandValue;
        private EngineeringUnit alarmUnit;
        private bool isLowAlarm;
        private bool isLatchingAlarm;
        private bool isTriggered;
        private bool isLatched;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                // Flags are cleared only on a change to disabled, not when re-enabling.
                if (Set(() => IsEnabled, ref isEnabled, value) && !IsEnabled)
                {
                    IsTriggered = false;
                    IsLatched = false;
                }
            }
        }

        public string Title
        {
            get { return title; }
            set { Set(() => Title, ref title, value); }
        }

        public string ColorDescription
        {
            get { return colorDescription; }
            set { Set(() => ColorDescription, ref colorDescription, value); }
        }

        public double TriggerValue
        {
            get { return triggerValue; }
            set { Set(() => TriggerValue, ref triggerValue, value); }
        }

        public double DeadbandValue
        {
            get { return deadbandValue; }
            // Stored as a magnitude, so -2 is kept as 2; UpdateAlarm chooses the direction from
            // IsLowAlarm.
            set { Set(() => DeadbandValue, ref deadbandValue, Math.Abs(value)); }
        }

        public EngineeringUnit AlarmUnit
        {
            get { return alarmUnit; }
            set
            {
                EngineeringUnit oldUnit = AlarmUnit;
                UnitConversion conversion;
                if (Set(() => AlarmUnit, ref alarmUnit, value))
                {
                    // If no conversion path exists the numbers stay as they were but are read in
                    // the new unit.
                    if (UnitConversionGraph.Default.TryFindConversion(oldUnit, alarmUnit, out conversion))
                    {
                        TriggerValue = conversion.Convert(TriggerValue);
                        // A temperature deadband is a span, so only the factor applies: a deadband
                        // of 5 under a factor of 1.8 becomes 9, with no offset added.
                        if (Measurement.TemperatureUnits.Contains(alarmUnit))
                            DeadbandValue = DeadbandValue * conversion.Factor;
                        else
                            DeadbandValue = conversion.Convert(DeadbandValue);
                    }
                }
            }
        }

        public bool IsLowAlarm
        {
            get { return isLowAlarm; }
            set { Set(() => IsLowAlarm, ref isLowAlarm, value); }
        }

        public bool IsLatchingAlarm
        {
            get { return isLatchingAlarm; }
            set 
            {
                if (Set(() => IsLatchingAlarm, ref isLatchingAlarm, value) && !value)
                    IsLatched = false;
            }
        }

        public bool IsLatched
        {
            get { return isLatched; }
            private set { Set(() => IsLatched, ref isLatched, value); }
        }

        public bool IsTriggered
        {
            // A stored trigger reads as false while the alarm is disabled.
            get { return isTriggered && isEnabled; }
            private set { Set(() => IsTriggered, ref isTriggered, value); }
        }

        public void ResetAlarm()
        {
            IsLatched = false;
            IsTriggered = false;
        }

        public void UpdateAlarm(Measurement measurement)
        {
            double currentValue = measurement.Value;
            // A measurement whose unit has no path to AlarmUnit throws ArgumentException and
            // leaves the flags unchanged.
            if (measurement.UnitOfMeasure != AlarmUnit)
            {
                UnitConversion conversion;
                if (UnitConversionGraph.Default.TryFindConversion(measurement.UnitOfMeasure, AlarmUnit, out conversion))
                    currentValue = conversion.Convert(measurement.Value);
                else
                    throw new ArgumentException("measurement units are incompatable", "measurement");
            }

            // The release point sits on the inside of the trigger: a high alarm at 100 with
            // deadband 5 releases at 95, and a low alarm at 10 with deadband 2 releases at 12.
            double deadbandTriggerValue = TriggerValue + ((IsLowAlarm) ? DeadbandValue : -DeadbandValue);
            // The IsTriggered read on the right is the previous state. For the high alarm at 100:
            // a reading of 101 triggers, 97 stays triggered since 97 > 95, and 94 clears.
            IsTriggered = IsEnabled && (((IsLowAlarm) ? currentValue < TriggerValue : currentValue > TriggerValue) ||
                (IsTriggered && ((IsLowAlarm) ? currentValue < deadbandTriggerValue : currentValue > deadbandTriggerValue)));
            if (IsLatchingAlarm)
                IsLatched = IsEnabled && (IsTriggered || IsLatched);
            else
                IsLatched = false;
        }

        /// <summary>
        /// Writes the fields directly, bypassing the setters and their unit conversion and
        /// Math.Abs, then raises the change notifications itself at the end.
        /// </summary>
        public void UpdateUnitWithProcessValues(EngineeringUnit goalUnit, double? processFactor, double? processOffset)
        {
            // revConversion removes the process factor and offset in the current unit;
            // invConversion reverses it again to put them back afterwards.
            UnitConversion revConversion = new UnitConversion(alarmUnit, alarmUnit, processFactor ?? 1, processOffset ?? 0).Reverse();
            UnitConversion invConversion = revConversion.Reverse();
 
            triggerValue = revConversion.Convert(triggerValue);
            // The deadband is a span, so only factors touch it, here and below.
            deadbandValue *= revConversion.Factor;

            UnitConversion newConversion;
            // Without a path to goalUnit the values stay unconverted, yet alarmUnit still becomes
            // goalUnit.
            if (UnitConversionGraph.Default.TryFindConversion(alarmUnit, goalUnit, out newConversion))
            {
                triggerValue = newConversion.Convert(triggerValue);
                deadbandValue *= newConversion.Factor;
                // The value is already in goalUnit: the factor is applied again as it is, the
                // offset in goalUnit's scale.
                invConversion = new UnitConversion(goalUnit, goalUnit, invConversion.Factor, invConversion.Offset * newConversion.Factor);
            }
            alarmUnit = goalUnit;

            if (invConversion != null)
            {
                // With only an offset the factor is 1, so just the offset is added back: an offset
                // of 10 under a unit factor of 2 adds 20.
                if (processFactor.HasValue)
                {
                    triggerValue = invConversion.Convert(TriggerValue);
                    deadbandValue *= invConversion.Factor;
                }
                else
                    triggerValue += invConversion.Offset;
            }
            // Needed because the fields above were written without Set.
            RaisePropertyChanged(() => AlarmUnit);
            RaisePropertyChanged(() => TriggerValue);
            RaisePropertyChanged(() => DeadbandValue);
        }
    }
}
