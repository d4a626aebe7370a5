/*
 * Holds a sensor's factory calibration, applied gain and user scaling, and converts between raw
 * counts, ratiometric output and scale values. The factory counts over FactoryMillivolts, scaled
 * by GainApplied/128, give counts per millivolt, and SensorAppliedVolts turns millivolts into a
 * ratiometric value. The two user output count/scale pairs define a straight line for estimating
 * scale values.
 */
using System;
using Peldenor.UsbhInlineCalibrationWizard.Resources;

namespace Peldenor.UsbhInlineCalibrationWizard
{
    public class InlineSensorConfiguration : IEquatable<InlineSensorConfiguration>
    {
        public FirmwareDescription FirmwareDescription { get; set; }

        public int FactoryZeroCounts { get; set; }

        public int FactoryHighCounts { get; set; }

        public double FactoryMillivolts { get; set; }

        public int GainApplied { get; set; }

        public double SensorAppliedVolts { get; set; }

        public double UserSensorLowScale { get; set; }

        public double UserSensorHighScale { get; set; }

        public string UserSensorScaleUnitOfMeasure { get; set; }

        public double SensorOverloadAlarmValue { get; set; }

        public int UserSensorLowOutputCounts { get; set; }

        public int UserSensorHighOutputCounts { get; set; }

        public double UserSensorLowOutputScaleValue { get; set; }

        public double UserSensorHighOutputScaleValue { get; set; }

        /// <summary>
        /// Stored as counts, so a value set before the factory fields, gain and applied volts are
        /// in place is converted with whatever those hold at that moment.
        /// </summary>
        public double UserSensorLowOutputRatiometric
        {
            get { return ConvertCountsToRatiometric(UserSensorLowOutputCounts); }
            set { UserSensorLowOutputCounts = ConvertRatiometricToCounts(value); }
        }

        public double UserSensorHighOutputRatiometric
        {
            get { return ConvertCountsToRatiometric(UserSensorHighOutputCounts); }
            set { UserSensorHighOutputCounts = ConvertRatiometricToCounts(value); }
        }

        public int Uzraw { get { return UserSensorLowOutputCounts; } }

        public int Ufsraw { get { return UserSensorHighOutputCounts; } }

        public double SaturationAlarmValue {
            get {
                // 0x800000 * 0.9 = 7,549,747.2, floored to 7,549,747 counts; the result is the
                // estimated scale at that count minus UserSensorHighScale, floored.
                var saturation_h = (int) Math.Floor(0x800000 * 0.9);
                var scale = EstimateScaleFromCounts(saturation_h);
                var alarm = scale - UserSensorHighScale;
                return Math.Floor(alarm);
            }
        }

        public double ConvertCountsToRatiometric(int counts)
        {
            // Example: zero 0, high 1,000,000 and 10 mV give 100,000 counts/mV, and gain 64 halves
            // that to 50,000; 500,000 counts is then 10 mV, which is 2 at 5 applied volts.
            var factory_counts_per_millivolt = (FactoryHighCounts - FactoryZeroCounts)/FactoryMillivolts;
            var gain_applied_counts_per_millivolt = factory_counts_per_millivolt*GainApplied/128.0f;
            var counts_over_zero = counts - FactoryZeroCounts;
            var net_sensor_millivolts = counts_over_zero/gain_applied_counts_per_millivolt;
            return net_sensor_millivolts/SensorAppliedVolts;
        }

        /// <summary>
        /// Inverse of ConvertCountsToRatiometric, rounded to the nearest count: with the same
        /// figures, 2 × 5 V = 10 mV, times 50,000 is 500,000 counts above FactoryZeroCounts.
        /// </summary>
        public int ConvertRatiometricToCounts(double ratiometric)
        {
            var factory_counts_per_millivolt = (FactoryHighCounts - FactoryZeroCounts) / FactoryMillivolts;
            var gain_applied_counts_per_millivolt = factory_counts_per_millivolt*GainApplied/128.0f;
            var net_sensor_millivolts = ratiometric*SensorAppliedVolts;
            var counts_over_zero = net_sensor_millivolts*gain_applied_counts_per_millivolt;
            return (int)Math.Round(counts_over_zero + FactoryZeroCounts);
        }

        /// <summary>
        /// Straight line through the low and high output points; (0, 0) and (500,000, 100) give
        /// 0.0002 per count, so 250,000 counts estimates 50.
        /// </summary>
        public double EstimateScaleFromCounts(int counts)
        {
            var run_over_rise = (UserSensorHighOutputScaleValue - UserSensorLowOutputScaleValue)/(UserSensorHighOutputCounts - UserSensorLowOutputCounts);
            var b = UserSensorLowOutputScaleValue - UserSensorLowOutputCounts*run_over_rise;
            return (counts*run_over_rise + b);
        }

        /// <summary>
        /// Inverse line, floored rather than rounded; with the points above, a scale of 50 gives
        /// 250,000.
        /// </summary>
        public int EstimateCountsFromScale(double scale)
        {
            var run_over_rise = (UserSensorHighOutputCounts - UserSensorLowOutputCounts) /
                (UserSensorHighOutputScaleValue - UserSensorLowOutputScaleValue);
            var b = UserSensorLowOutputCounts - UserSensorLowOutputScaleValue * run_over_rise;
            return (int) Math.Floor(scale*run_over_rise + b);
        }

        /// <summary>
        /// Keeps the current ratiometric targets, then starts at gain 128 and halves it while the
        /// count estimated for UserSensorHighScale exceeds 6,710,886 (0x800000 × 0.8, floored).
        /// Both output counts are recomputed from the kept targets at each gain. With factory zero
        /// 0, if gain 128 puts the high scale at 9,000,000 counts, gain 64 puts it near 4,500,000
        /// and the loop stops. At gain 1 the loop stops even if the count is still above the limit.
        /// </summary>
        public void RecalculateTargetGain()
        {
            var targetLowRatiometric = UserSensorLowOutputRatiometric;
            var targetHighRatiometric = UserSensorHighOutputRatiometric;
            var target_saturation_h = (int) Math.Floor(0x800000 * 0.8);
            GainApplied = 128;
            UserSensorLowOutputCounts = ConvertRatiometricToCounts(targetLowRatiometric);
            UserSensorHighOutputCounts = ConvertRatiometricToCounts(targetHighRatiometric);
            while (EstimateCountsFromScale(UserSensorHighScale) > target_saturation_h && GainApplied != 1)
            {
                GainApplied = GainApplied/2;
                UserSensorLowOutputCounts = ConvertRatiometricToCounts(targetLowRatiometric);
                UserSensorHighOutputCounts = ConvertRatiometricToCounts(targetHighRatiometric);
            }
        }

        public bool Equals(InlineSensorConfiguration other)
        {
            // Doubles compare with ==, so a field holding NaN never matches; FirmwareDescription
            // compares by value through its own Equals.
            return other != null &&
                Equals(FirmwareDescription, other.FirmwareDescription) &&
                FactoryZeroCounts == other.FactoryZeroCounts &&
                FactoryHighCounts == other.FactoryHighCounts &&
                FactoryMillivolts == other.FactoryMillivolts &&
                GainApplied == other.GainApplied &&
                SensorAppliedVolts == other.SensorAppliedVolts &&
                UserSensorLowScale == other.UserSensorLowScale &&
                UserSensorHighScale == other.UserSensorHighScale &&
                Equals(UserSensorScaleUnitOfMeasure, other.UserSensorScaleUnitOfMeasure) &&
                UserSensorLowOutputCounts == other.UserSensorLowOutputCounts &&
                UserSensorHighOutputCounts == other.UserSensorHighOutputCounts;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as InlineSensorConfiguration);
        }

        public override int GetHashCode()
        {
            var hash = 37;
            // Same hash*14 + part scheme over the same fields that Equals compares, so equal
            // configurations hash alike.
            hash += (hash*13) + ((FirmwareDescription == null) ? 0 : FirmwareDescription.GetHashCode());
            hash += (hash*13) + FactoryZeroCounts.GetHashCode();
            hash += (hash*13) + FactoryHighCounts.GetHashCode();
            hash += (hash*13) + FactoryMillivolts.GetHashCode();
            hash += (hash*13) + GainApplied.GetHashCode();
            hash += (hash*13) + SensorAppliedVolts.GetHashCode();
            hash += (hash*13) + UserSensorLowScale.GetHashCode();
            hash += (hash*13) + UserSensorHighScale.GetHashCode();
            hash += (hash*13) + ((UserSensorScaleUnitOfMeasure == null) ? 0 : UserSensorScaleUnitOfMeasure.GetHashCode());
            hash += (hash*13) + UserSensorLowOutputCounts.GetHashCode();
            hash += (hash*13) + UserSensorHighOutputCounts.GetHashCode();
            return hash;
        }
        
        /// <summary>
        /// Creates a copy
        /// </summary>
        /// <returns></returns>
        public InlineSensorConfiguration Copy()
        {
            // MemberwiseClone copies every field; FirmwareDescription is then replaced with a new
            // instance so the copy and the original do not share it.
            var sensor = (InlineSensorConfiguration)this.MemberwiseClone();

            sensor.FirmwareDescription = new FirmwareDescription()
                {
                    Name = this.FirmwareDescription.Name,
                    Version = this.FirmwareDescription.Version,
                };

            return sensor;
        }
    }
}
