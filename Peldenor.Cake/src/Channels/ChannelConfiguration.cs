using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Peldenor.Cake.Measures;

namespace Peldenor.Cake.Channels
{
    /// <summary>
    /// This is used to describe the way a certain value needs to be shaped
    /// for the display, such as name, units, and how many decimal points
    /// to display.
    /// </summary>
    public class ChannelConfiguration : ObservableObject
    {
        /// <summary>
        /// Serializes changes to the unit, the process factor and offset, and the alarm rescaling
        /// that depends on all three.
        /// </summary>
        public object processLock = new object();
        private string title;
        private EngineeringUnit channelUnit;
        private double? processOffset;
        private double? processFactor;
        private string processUnitName;
        private int numberOfDecimalPlaces;
        private ObservableCollection<ChannelAlarm> alarms = new ObservableCollection<ChannelAlarm>();
        private TimeSpan maxDisplayUpdateRate = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Gets or sets the text to display when showing this channel.
        /// </summary>
        public string Title
        {
            get { return title; }
            set { Set(() => Title, ref title, value); }
        }

        /// <summary>
        /// Gets or sets the engineering units to use to display a measurement.
        /// </summary>
        public EngineeringUnit ChannelUnit
        {
            get { return channelUnit; }
            set
            {
                lock (processLock)
                {
                    EngineeringUnit oldValue = ChannelUnit;
                    if (Set(() => ChannelUnit, ref channelUnit, value))
                    {
                        // Alarms are rescaled before the process offset below is converted, so
                        // they still see the factor and offset in the old unit.
                        foreach (var alarm in Alarms)
                            if (ProcessOffset != null || ProcessFactor != null)
                                alarm.UpdateUnitWithProcessValues(ChannelUnit, ProcessFactor, ProcessOffset);
                            else
                                alarm.AlarmUnit = ChannelUnit;
                        UnitConversion conversion = null;
                        if (UnitConversionGraph.Default.TryFindConversion(oldValue, ChannelUnit, out conversion))
                        {
                            // The factor stays, since the readings themselves are converted.
                            if (ProcessOffset != null)
                            {
                                // The offset is scaled by the unit factor only; the unit's own
                                // offset does not apply to it.
                                processOffset = conversion.Factor * processOffset;
                                RaisePropertyChanged(() => ProcessOffset);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of decimal places to display when
        /// showing measurements for this channel.
        /// </summary>
        public int NumberOfDecimalPlaces
        {
            get { return numberOfDecimalPlaces; }
            set { Set(() => NumberOfDecimalPlaces, ref numberOfDecimalPlaces, value); }
        }

        /// <summary>
        /// Gets or sets the maximum update rate to update the displayed
        /// value of the measurement in the user interface.  This helps
        /// prevent flicker as values are updated.
        /// </summary>
        public TimeSpan MaxDisplayUpdateRate
        {
            get
            {
                return maxDisplayUpdateRate;
            }
            set
            {
                Set(() => MaxDisplayUpdateRate, ref maxDisplayUpdateRate, value);
            }
        }

        /// <summary>
        /// Gets the collection of ChannelAlarms that have been triggered for
        /// the incoming measurement value.
        /// </summary>
        public virtual IEnumerable<ChannelAlarm> TriggeredAlarms
        {
            get
            {
                return Alarms.Where(a => a.IsTriggered);
            }
        }

        /// <summary>
        /// Gets the collection of ChannelAlarms that have been latched at 
        /// any time during the Channel reading operation.
        /// </summary>
        public virtual IEnumerable<ChannelAlarm> LatchedAlarms
        {
            get
            {
                return Alarms.Where(a => a.IsLatched);
            }
        }

        public double? ProcessOffset
        {
            get
            {
                return processOffset;
            }
            set
            {
                double? oldValue;
                lock (processLock)
                {
                    oldValue = ProcessOffset;
                    // A zero offset is stored as null, so null means no offset and the unit
                    // abbreviation shows no scaling marker.
                    if (value == 0 && value != null)
                        value = null;
                    if (Set(() => ProcessOffset, ref processOffset, value))
                        UpdateAlarmValues(ProcessFactor, oldValue, ProcessFactor, ProcessOffset);
                }
            }
        }

        /// <summary>
        /// Sets the scaling factor to convert an incoming value.
        /// </summary>
        public double? ProcessFactor
        {
            get { return processFactor; }
            set
            {
                double? oldValue;
                lock (processLock)
                {
                    oldValue = ProcessFactor;
                    // Factors of 0 and 1 are stored as null: 1 is the identity, and 0 would make
                    // the reverse conversion of alarm values impossible.
                    if (value == 0 || value == null || value == 1)
                        value = null;
                    if (Set(() => ProcessFactor, ref processFactor, value))
                        UpdateAlarmValues(oldValue, ProcessOffset, ProcessFactor, ProcessOffset);
                }
            }
        }

        /// <summary>
        /// Gets or sets a custom text string used to describe the processed
        /// value.  When null or empty string, the text to display comes from the
        /// ChannelUnit.
        /// </summary>
        public string ProcessUnitName
        {
            get { return processUnitName; }
            set { Set(() => ProcessUnitName, ref processUnitName, value); }
        }

        /// <summary>
        /// The list of alarms associated with the ChannelConfiguration.
        /// </summary>
        public ObservableCollection<ChannelAlarm> Alarms
        {
            get { return alarms; }
        }

        /// <summary>
        /// Loads one or more ChannelConfigurations from the provided
        /// TextReader.
        /// </summary>
        /// <param name="reader">TextReader providing JSON representation of ChannelConfiguration.</param>
        /// <returns>The list of ChannelConfigurations read from the TextReader.</returns>
        public static List<ChannelConfiguration> Load(System.IO.TextReader reader)
        {
            var jreader = new JsonTextReader(reader);
            var serializer = new JsonSerializer();
            // Types named in the JSON are ignored on load, so the input cannot choose which types
            // are created; each entry is read as the SensorChannelConfiguration that channels save.
            serializer.TypeNameHandling = TypeNameHandling.None;
            serializer.Formatting = Formatting.Indented;
            serializer.Converters.Add(new StringEnumConverter());
            var configs = serializer.Deserialize<List<SensorChannelConfiguration>>(jreader);
            return configs?.ToList<ChannelConfiguration>();
        }

        /// <summary>
        /// Writes a list of ChannelConfigurations to the provided TextWriter.
        /// </summary>
        /// <param name="configs">The list of ChannelConfigurations to save.</param>
        /// <param name="writer">The TextWriter being used to save the configurations.</param>
        public static void Save(List<ChannelConfiguration> configs, System.IO.TextWriter writer)
        {
            var jwriter = new JsonTextWriter(writer);
            var serializer = new JsonSerializer();
            // Save writes type names while Load ignores them.
            serializer.TypeNameHandling = TypeNameHandling.All;
            serializer.Formatting = Formatting.Indented;
            serializer.Converters.Add(new StringEnumConverter());
            serializer.Serialize(jwriter, configs);
        }

        /// <summary>
        /// This function is called if the process factor or offset is changed.
        /// It rescales the alarm values to the new processing.
        /// </summary>
        protected virtual void UpdateAlarmValues(double? oldFactor, double? oldOffset, double? newFactor, double? newOffset)
        {
            UnitConversion revConversion;
            UnitConversion newConversion;
            double oldFactorValue;
            double newFactorValue;
            bool flipLowAlarm;

            lock (processLock)
            {
                // Undoes the old processing, then applies the new one. Example: old factor 2, new
                // factor 4, no offsets: a trigger of 10 becomes 10 / 2 * 4 = 20.
                revConversion = new UnitConversion(ChannelUnit, ChannelUnit, oldFactor ?? 1, oldOffset ?? 0).Reverse();
                newConversion = revConversion.Chain(new UnitConversion(ChannelUnit, ChannelUnit, newFactor ?? 1, newOffset ?? 0));

                oldFactorValue = oldFactor ?? 1;
                newFactorValue = newFactor ?? 1;
                // When the factor changes sign, values are mirrored, so a high limit becomes a low
                // limit and each alarm's direction is flipped to match.
                flipLowAlarm = (oldFactorValue < 0 && newFactorValue >= 0) || (oldFactorValue > 0 && newFactorValue <= 0);

                foreach (ChannelAlarm alarm in Alarms)
                {
                    alarm.TriggerValue = newConversion.Convert(alarm.TriggerValue);
                    if (newFactor != null || oldFactor != null)
                        alarm.DeadbandValue = alarm.DeadbandValue * ((newFactor ?? 1) / (oldFactor ?? 1));
                    if (flipLowAlarm)
                        alarm.IsLowAlarm = !alarm.IsLowAlarm;
                }
            }
        }
    }
}
