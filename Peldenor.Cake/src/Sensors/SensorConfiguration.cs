/*
 * Holds per-sensor settings (an identifier and an optional high-speed sample rate) that raise
 * change notifications through ObservableObject and are saved and loaded as a JSON array.
 */
using Newtonsoft.Json;
namespace Peldenor.Cake.Sensors {
    using Newtonsoft.Json;
    using GalaSoft.MvvmLight;
    using System.Collections.Generic;
    using System.IO;
    
    // get/set by newtonsoft library
    public class SensorConfiguration : ObservableObject {
        /// <summary>
        /// Json.NET builds each list item with this parameterless constructor before it sets the
        /// properties.
        /// </summary>
        public SensorConfiguration() : base() {
        }

        private string identifier;
        public string Identifier {
            get { return this.identifier; }
            // Set stores the value and raises PropertyChanged only when the value actually
            // differs.
            set { this.Set<string>(() => this.Identifier, ref this.identifier, value); }
        }

        /// <summary>
        /// Null means no sample rate is configured for this sensor.
        /// </summary>
        private PX409HighSpeedSampleRate? highSpeedSampleRate;
        public PX409HighSpeedSampleRate? HighSpeedSampleRate {
            get { return this.highSpeedSampleRate; }
            set { this.Set<PX409HighSpeedSampleRate?>(() => this.HighSpeedSampleRate, ref this.highSpeedSampleRate, value); }
        }

        public static List<SensorConfiguration> Load(TextReader reader) {
            var jreader = new JsonTextReader(reader);
            var serial = new JsonSerializer();
            // Default serializer settings are used, and the reader is neither closed nor disposed
            // here.
            return serial.Deserialize<List<SensorConfiguration>>(jreader);
        }

        public static void Save(List<SensorConfiguration> configs, TextWriter writer) {
            var jwriter = new JsonTextWriter(writer);
            var serial = new JsonSerializer();
            // Nothing is flushed or closed here, so the caller must finish the writer.
            serial.Serialize(jwriter, configs);
        }
    }
}
