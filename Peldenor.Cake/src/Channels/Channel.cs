/*
 * Keeps one channel's latest, lowest, highest and tare readings, and keeps them in the unit its
 * configuration names. Assigning Configuration moves the PropertyChanged subscription from the old
 * configuration to the new one and converts the stored readings. A later ChannelUnit change on
 * that configuration runs the same conversion. Subclasses set readings through the protected
 * setters and publish batches through OnMeasurementsAvailable, which traces and swallows any
 * exception a handler throws. ChannelUnitAbbreviation builds the unit text from the configuration
 * and the last reading.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.Cake.Measures;

namespace Peldenor.Cake.Channels
{
    /// <summary>
    /// A Channel is the measurement display.
    /// </summary>
    public class Channel : ObservableObject
    {
        public event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

        /// <summary>
        /// Starts as a fresh configuration, so a new channel has one before any is assigned.
        /// </summary>
        private ChannelConfiguration configuration = new ChannelConfiguration();
        private Measurement lastMeasurement;
        private Measurement lowestMeasurement;
        private Measurement highestMeasurement;
        private Measurement tareMeasurement;

        public ChannelConfiguration Configuration
        {
            get { return configuration; }
            set
            {
                // Captured before Set overwrites the field, because the old configuration is
                // needed afterwards to detach the handler.
                ChannelConfiguration oldValue = this.configuration;
                // Set returns false when the same configuration is assigned again, so no second
                // subscription or conversion happens.
                if (Set(() => Configuration, ref configuration, value))
                {
                    if (oldValue != null)
                        oldValue.PropertyChanged -= Configuration_PropertyChanged;
                    if (Configuration != null)
                    {
                        Configuration.PropertyChanged += Configuration_PropertyChanged;
                        // Brings the existing readings into the new configuration's unit and
                        // announces the new abbreviation.
                        UpdateMeasurementUnits();
                    }
                }
            }
        }

        public Measurement LastMeasurement
        {
            get { return lastMeasurement; }
            protected set { Set(() => LastMeasurement, ref lastMeasurement, value); }
        }

        public Measurement LowestMeasurement
        {
            get { return lowestMeasurement; }
            protected set { Set(() => LowestMeasurement, ref lowestMeasurement, value); }
        }

        public Measurement HighestMeasurement
        {
            get { return highestMeasurement; }
            protected set { Set(() => HighestMeasurement, ref highestMeasurement, value); }
        }

        public Measurement TareMeasurement
        {
            get { return tareMeasurement; }
            protected set { Set(() => TareMeasurement, ref tareMeasurement, value); }
        }

        public string ChannelUnitAbbreviation
        {
            get
            {
                // A ProcessUnitName, when present, replaces the whole symbol, pressure reference
                // included; with factor or offset set and no name, "*" is appended to mark
                // processed values. Configuration is read without a null check.
                string symbol = Measurement.GetAbbreviation(Configuration.ChannelUnit);
                var pressmeas = LastMeasurement as PressureMeasurement;
                if (pressmeas != null)
                    symbol += " " + PressureMeasurement.GetAbbreviation(pressmeas.PressureReferenceType);
                if (Configuration.ProcessFactor != null || Configuration.ProcessOffset != null)
                    symbol = string.IsNullOrEmpty(Configuration.ProcessUnitName) ? symbol + "*" : Configuration.ProcessUnitName;
                return symbol;
            }
        }

        public virtual void ResetCounters()
        {
            LowestMeasurement = null;
            HighestMeasurement = null;
        }

        /// <summary>
        /// The first call pins the current last reading as tare and the second clears it; if no
        /// reading exists yet, tare stays null and the next call tries to pin again.
        /// </summary>
        public virtual void ToggleTare()
        {
            if (TareMeasurement == null)
                TareMeasurement = LastMeasurement;
            else
                TareMeasurement = null;
        }

        protected virtual void OnMeasurementsAvailable(MeasurementsAvailableEventArgs args)
        {
            try
            {
                // Handlers run in subscription order, so an exception from one stops the later
                // ones for this batch before it is traced.
                MeasurementsAvailable?.Invoke(this, args);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Error in {0} MeasurementsAvailable handler: {1}", GetType().Name, e.Message);
            }
        }

        /// <summary>
        /// Only a unit change touches stored readings; process factor or offset changes leave them
        /// as they are.
        /// </summary>
        protected virtual void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ChannelUnit")
                UpdateMeasurementUnits();
        }

        private void UpdateMeasurementUnits()
        {
            Measurement converted;
            // When TryConvert fails the reading is kept in its old unit.
            if (LastMeasurement != null && LastMeasurement.TryConvert(Configuration.ChannelUnit, out converted))
                LastMeasurement = converted;

            if (LowestMeasurement != null && LowestMeasurement.TryConvert(Configuration.ChannelUnit, out converted))
                LowestMeasurement = converted;

            if (HighestMeasurement != null && HighestMeasurement.TryConvert(Configuration.ChannelUnit, out converted))
                HighestMeasurement = converted;

            if (TareMeasurement != null && TareMeasurement.TryConvert(Configuration.ChannelUnit, out converted))
                TareMeasurement = converted;

            // Raised even if no reading existed, because the abbreviation depends on ChannelUnit
            // directly.
            RaisePropertyChanged(() => ChannelUnitAbbreviation);
        }
    }
}
