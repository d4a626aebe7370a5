/*
 * Implements ISensorManager with five fixed sensors that return constant measurements and touch no
 * hardware. Detection and monitoring do nothing, and only RemoveSensor changes the collection.
 */
using System;
using System.Collections.ObjectModel;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;

namespace Peldenor.Cake.Desktop.Design
{
    public class SensorManager : ISensorManager
    {
        readonly ObservableCollection<ISensor> sensors = new ObservableCollection<ISensor>();
        /// <summary>
        /// Consumers get only the read-only wrapper; changes to the backing list, as in
        /// RemoveSensor, still reach them through its CollectionChanged event.
        /// </summary>
        ReadOnlyObservableCollection<ISensor> sensorsReadOnly;

        public SensorManager()
        {
            this.sensorsReadOnly = new ReadOnlyObservableCollection<ISensor>(sensors);
            // The readings mix units and pressure references: millibar, two Celsius readings, and
            // absolute and gauge psi, with near-zero values in millibar and gauge psi.
            sensors.Add(new StableSensor(new Measurement(-0.0001, EngineeringUnit.Millibar)));
            sensors.Add(new StableSensor(new Measurement(77, EngineeringUnit.DegreeCelsius)));
            sensors.Add(new StableSensor(new Measurement(20, EngineeringUnit.DegreeCelsius)));
            sensors.Add(new StableSensor(new PressureMeasurement(14.3, EngineeringUnit.Psi, PressureReferenceType.Absolute)));
            sensors.Add(new StableSensor(new PressureMeasurement(0.0001, EngineeringUnit.Psi, PressureReferenceType.Gauge)));
        }

        /// <summary>
        /// Gets the sensors.
        /// </summary>
        /// <value>The sensors.</value>
        public ReadOnlyObservableCollection<ISensor> Sensors
        {
            get { return sensorsReadOnly; }
        }

        /// <summary>
        /// Detects the connected sensors.
        /// </summary>
        public void DetectSensors()
        {
            
        }

        /// <summary>
        /// Starts the monitoring for sensor connections.
        /// </summary>
        public void StartMonitoring()
        {
        }

        /// <summary>
        /// Stops the monitoring for sensor connections.
        /// </summary>
        public void StopMonitoring()
        {
        }

        public void AddSensor(ISensor sensor)
        {
        }

        /// <summary>
        /// Returns false when the sensor is not in the list.
        /// </summary>
        public bool RemoveSensor(ISensor sensor)
        {
            return sensors.Remove(sensor);
        }

        /// <summary>
        /// Every instance reports the same Identifier and is always initialized. GetMeasurement
        /// returns the same measurement object on each call, and Initialize, Close and Dispose do
        /// nothing.
        /// </summary>
        class StableSensor : ISensor, IDisposable
        {
            public StableSensor(Measurement measurement)
            {
                this.measurement = measurement;
            }

            public string Identifier
            {
                get { return "Design Stable Sensor"; }
            }

            private Measurement measurement;

            public bool IsInitialized
            {
                get { return true; }
            }

            public void Initialize()
            {
                
            }

            public void Close()
            {
                
            }

            public Measurement GetMeasurement()
            {
                return measurement;
            }

            public void Dispose()
            {
                
            }
        }
    }
}
