/*
 * Process-wide tracing controls for sensor code: a "Sensors" trace source and two boolean switches
 * whose state comes from application configuration.
 */
using System.Diagnostics;
namespace Peldenor.Cake.Sensors {
    public static class SensorDiagnostics {
        /// <summary>
        /// PollingSensor writes its polling errors to this source; by default it passes messages at
        /// Information level and above.
        /// </summary>
        private static TraceSource sensorSource = new TraceSource("Sensors", SourceLevels.Information);
        public static TraceSource SensorSource { get { return sensorSource; } }

        /// <summary>
        /// Callers check this switch's Enabled flag before tracing high-speed stream data.
        /// </summary>
        private static BooleanSwitch highSpeedStreamSwitch = new BooleanSwitch("High Speed Streaming", "Enables tracing for high speed sensor data streams");
        public static BooleanSwitch HighSpeedStreamSwitch { get { return highSpeedStreamSwitch; } }

        private static BooleanSwitch getMeasurementTiming = new BooleanSwitch("GetMeasurement Timing", "Enables tracing and timings for GetMeasurement calls");
        public static BooleanSwitch GetMeasurementTiming { get { return getMeasurementTiming; } }
    }
}
