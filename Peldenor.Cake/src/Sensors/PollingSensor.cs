/*
 * Wraps another sensor so it can be read on demand or streamed: a threading timer reads it every
 * PollingInterval, restamps each reading with the poll time and raises MeasurementsAvailable with
 * a one-item list. One lock serializes Initialize, Close, GetMeasurement and the timer's read of
 * the wrapped sensor. When the callback hits an error it traces it, then keeps polling, tries to
 * reopen a USB port, or turns streaming off. The generic subclass only types the Sensor property.
 */
using System.Diagnostics;
using System.Threading;
namespace Peldenor.Cake.Sensors {
    using Peldenor.Cake.Measures;
    using Peldenor.Cake.Sensors.Usb;
    using System;
    using System.Collections.Generic;

    public class PollingSensor : ISensor, IDisposable, IStreamMeasurements {
        private ISensor sensor;
        private Timer pollingTimer;
        /// <summary>
        /// A -1 ms span is the infinite value that Timer.Change treats as "never fire", so passing
        /// it for both arguments disables the timer.
        /// </summary>
        private static readonly TimeSpan infiniteInterval = TimeSpan.FromMilliseconds(-1);
        private TimeSpan pollingInterval;

        /// <summary>
        /// Guards every call into the wrapped sensor made from this class, whether it comes from
        /// callers or from the timer thread.
        /// </summary>
        private object sensorLock = new object();

        public PollingSensor(ISensor sensor) {
            this.sensor = sensor;
            // This Timer constructor starts with infinite due time and period, so nothing fires
            // until StartStreaming calls Change.
            this.pollingTimer = new Timer(PollingTimer_Callback);
            // Goes through the setter: the field starts at zero, so 1 s counts as a change, and
            // the timer is not started because IsStreaming is still false.
            this.PollingInterval = TimeSpan.FromSeconds(1);
        }

        public event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

        public ISensor Sensor { get { return this.sensor; } }

        public bool IsStreaming { get; private set; }
        public bool IsInitialized { get { return sensor.IsInitialized; } }

        public string Identifier { get { return sensor.Identifier; } }

        public TimeSpan PollingInterval {
            get { return this.pollingInterval; }
            set {
                if (this.pollingInterval != value) {
                    this.pollingInterval = value;
                    if (this.IsStreaming) {
                        // A zero due time makes the new interval take effect at once, with one
                        // poll fired right away.
                        this.pollingTimer.Change(TimeSpan.FromMilliseconds(0), this.PollingInterval);
                    }
                }
            }
        }

        #region ISensor
        public void Initialize() {
            lock (this.sensorLock) {
                this.Sensor.Initialize();
            }
        }

        public void Close() {
            lock(this.sensorLock) {
                // Streaming is switched off before the wrapped sensor is closed, and both steps
                // run inside the read lock.
                this.StopStreaming();
                this.Sensor.Close();
            }
        }

        public Measurement GetMeasurement() {
            lock (this.sensorLock) {
                return this.Sensor.GetMeasurement();
            }
        }
        #endregion

        #region IStreamMeasurements
        public void StartStreaming() {
            this.IsStreaming = true;
            // Both high-speed USB types are forced to Sps5 before polling starts; the LC411 type
            // is also given a PX409HighSpeedSampleRate value.
            if (this.sensor is LC411HighSpeedUsbSensorD2xx) {
                ((LC411HighSpeedUsbSensorD2xx)this.sensor).SampleRate = PX409HighSpeedSampleRate.Sps5;
            }
            if (this.sensor is PX409HighSpeedUsbSensorD2xx) {
                ((PX409HighSpeedUsbSensorD2xx)this.sensor).SampleRate = PX409HighSpeedSampleRate.Sps5;
            }
            // A zero due time gives the first poll immediately, then one every PollingInterval.
            this.pollingTimer.Change(TimeSpan.FromMilliseconds(0), this.PollingInterval);
        }

        public void StopStreaming() {
            this.IsStreaming = false;
            // This disables the timer; a callback that was already queued exits at its IsStreaming
            // check.
            this.pollingTimer.Change(infiniteInterval, infiniteInterval);
        }
        #endregion

        /// <summary>
        /// Unlike Close, this takes no lock; it disposes the timer first and then the wrapped
        /// sensor.
        /// </summary>
        public void Dispose() {
            this.IsStreaming = false;
            this.pollingTimer.Dispose();
            this.Sensor.Dispose();
        }

        #region event firing
        /// <summary>
        /// Handler exceptions are caught and traced so they never escape onto the timer thread; a
        /// throwing subscriber stops later subscribers in the same invocation list from running.
        /// </summary>
        protected virtual void OnMeasurementsAvailable(MeasurementsAvailableEventArgs args) {
            try {
                // Copying the delegate to a local keeps the null check and the call on the same
                // value if a handler unsubscribes in between.
                var handler = this.MeasurementsAvailable;
                if (handler != null)
                    handler(this, args);
            }
            catch(Exception ex) {
                Trace.TraceError("Error in {0} MeasurementsAvailable handler: {1}", this.GetType().Name, ex.Message);
            }
        }
        #endregion

        private void PollingTimer_Callback(object state) {
            // The error paths below clear IsStreaming without calling Change, so the timer keeps
            // ticking and each tick returns here until StartStreaming or StopStreaming is called.
            if (!this.IsStreaming) return;
            try {
                Measurement measurement = null;
                lock (this.sensorLock) {
                    // The time is taken after the lock is acquired and before the read, so it
                    // marks when the sensor was actually called.
                    DateTime timestamp = DateTime.Now;
                    measurement = this.Sensor.GetMeasurement();
                    // A PressureMeasurement is rebuilt with its reference type kept; any other
                    // type becomes a plain Measurement with the new timestamp.
                    if (measurement is PressureMeasurement) {
                        var pm = (PressureMeasurement)measurement;
                        measurement = new PressureMeasurement(pm.Value, pm.UnitOfMeasure, timestamp, pm.PressureReferenceType);
                    }
                    else {
                        measurement = new Measurement(measurement.Value, measurement.UnitOfMeasure, timestamp);
                    }
                }
                // The event is raised outside the lock, so slow handlers do not block other
                // callers of the sensor.
                this.OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(new List<Measurement>() { measurement }));
            }
            catch (Exception ex) {
                // Only sensor, timeout and invalid-operation errors are treated as recoverable;
                // anything else stops streaming and is traced, since an exception rethrown on the
                // timer thread would end the process.
                if (ex is SensorException || ex is TimeoutException || ex is InvalidOperationException) {
                    SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0, "{1:O} Error polling sensor {2}: {0}", ex, DateTime.Now, this.sensor.Identifier);
                    // An initialized sensor keeps streaming, possibly after a port reopen; an
                    // uninitialized one stops.
                    if (this.sensor.IsInitialized) {
                        // attempt to fix a port problem
                        try {
                            var usbsensor = this.sensor as UsbSensorBaseD2xx;
                            // The port is reopened only for non-sensor errors on a USB sensor
                            // that has its port name; a failed reopen stops streaming.
                            if (!(ex is SensorException) && usbsensor != null && !String.IsNullOrEmpty(usbsensor.PortName)) {
                                // Close then Initialize cycles the device, since Initialize only
                                // runs setup and opens when the device is closed.
                                usbsensor.Close();
                                usbsensor.Initialize();
                            }
                        }
                        catch (Exception reopenEx) when (reopenEx is Peldenor.IO.D2xx.FtdiException || reopenEx is SensorException || reopenEx is TimeoutException) { this.IsStreaming = false; }
                    }
                    else { this.IsStreaming = false; }
                }
                else {
                    // Any error of another type turns streaming off before it is traced.
                    this.IsStreaming = false;
                    SensorDiagnostics.SensorSource.TraceException(TraceEventType.Error, 0, "{1:O} Error polling sensor {2}: {0}", ex, DateTime.Now, this.sensor.Identifier);
                }
            }
        }
    }

    /// <summary>
    /// Gives callers a strongly typed Sensor while reusing all polling behaviour.
    /// </summary>
    public class PollingSensor<TSensor> : PollingSensor where TSensor : ISensor {
        public PollingSensor(TSensor sensor) : base(sensor) { }

        /// <summary>
        /// The cast always succeeds because the constructor only accepts a TSensor; code holding a
        /// base PollingSensor reference still gets the ISensor-typed property.
        /// </summary>
        public new TSensor Sensor { get { return (TSensor)base.Sensor; } }
    }
}
