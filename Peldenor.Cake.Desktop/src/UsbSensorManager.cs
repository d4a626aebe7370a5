/*
 * Keeps a set of open USB sensors and mirrors it into a read-only observable collection for the
 * WPF user interface. Plug-and-play events for one device id prefix queue ids into add and remove
 * sets and restart a one-shot timer, so a burst of events leads to a single update about a second
 * after the last one. That update first disposes and drops the sensors whose ids were removed,
 * then detects and opens the added ones, all under one shared lock. DetectSensors does a full scan
 * instead, keyed by description and serial number. The internal list changes at once, but the
 * observable collection changes later, through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Peldenor.Cake.Sensors.Usb;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Threading;
using Peldenor.Cake.Sensors;

namespace Peldenor.Cake.Desktop
{
    /// <summary>
    /// This class helps manage sensors.
    /// </summary>
    public class UsbSensorManager : ISensorManager
    {
        /// <summary>
        /// Initializes a new instance of the UsbSensorManager class.
        /// </summary>
        public UsbSensorManager()
        {
            // Field initializers run before this body, so detectedSensors already exists here;
            // callers can watch it change but can't modify it through Sensors.
            Sensors = new ReadOnlyObservableCollection<ISensor>(detectedSensors);

            pnpEventListener.PnpDeviceChangedEvent += this.PnpEventListener_PnpDeviceChanged;

            // The timer is created with no due time, so it never fires until Change is called. It
            // must exist before the listener starts, because the event handler calls Change on it.
            waitToUpdateTimer = new Timer(WaitToDetectTimer_Callback);

            pnpEventListener.Start();
        }

        /// <summary>
        /// Gets the collection of detected sensors.
        /// </summary>
        public ReadOnlyObservableCollection<ISensor> Sensors { get; private set; }

        /// <summary>
        /// Begins monitoring for sensors.
        /// </summary>
        public void StartMonitoring()
        {
            pnpEventListener.Start();
        }

        /// <summary>
        /// Stops monitoring for sensors.
        /// </summary>
        public void StopMonitoring()
        {
            pnpEventListener.Stop();
        }

        /// <summary>
        /// Adds the specified sensor to the collection of detected sensors.
        /// </summary>
        /// <param name="sensor">The sensor to add.</param>
        public void AddSensor(ISensor sensor)
        {
            var usbSensor = sensor as IUsbSensor;

            // Sensors that aren't IUsbSensor are rejected, because the update logic matches them
            // by their USB serial number.
            if (usbSensor == null)
            {
                throw new ArgumentException("sensor must be a USB sensor");
            }

            lock (updatelock)
            {
                AddSensorToCollection(usbSensor);
            }
        }

        /// <summary>
        /// Removes the specified sensor from the collection of detected sensors.
        /// </summary>
        /// <param name="sensor">The sensor to remove.</param>
        /// <returns>True, if the sensor was contained within the collection of detected sensors, otherwise false.</returns>
        public bool RemoveSensor(ISensor sensor)
        {
            var usbSensor = sensor as IUsbSensor;
            var removed = false;

            // Membership is checked on the dispatcher-updated collection, so a sensor added
            // moments ago may not be found yet and false is returned.
            if (usbSensor != null && this.Sensors.Contains(sensor))
            {
                lock (updatelock)
                {
                    RemoveSensorsFromCollection(new List<IUsbSensor> { usbSensor });
                }
                removed = true;
            }

            return removed;
        }

        /// <summary>
        /// Initializes a new set of sensors and adds them to the collection of detected sensors.
        /// </summary>
        public void DetectSensors()
        {
            // Detection runs before the lock is taken, so a slow scan doesn't hold up event
            // handling.
            var detectedDevices = UsbSensorDetection.DetectSensors(true).ToList();

            lock (updatelock)
            {
                // Devices are keyed as description plus "|" plus serial. For example, detected
                // keys {D|1, D|2} against current keys {D|1} give the new keys {D|2}.
                var detectedSrNumbersWithDevices = detectedDevices.Select(s => new { Device = s, SrNumber = s.UsbDescription + "|" + s.UsbSerialNumber }).ToList();
                var currSrNumersWithDevices = usbSensors.Select(s => new { Device = s, SrNumber = s.UsbDescription + "|" + s.UsbSerialNumber }).ToList();

                var currentDetectedIDs = detectedSrNumbersWithDevices.Select(s => s.SrNumber);
                var currentIDs = currSrNumersWithDevices.Select(s => s.SrNumber);

                var newSensorIds = currentDetectedIDs.Except(currentIDs).ToList();

                // Current sensors that report they are no longer initialized are disposed and
                // dropped, whether or not they were detected again.
                var stopedSensors = currSrNumersWithDevices.Where(s => !s.Device.IsInitialized).Select(s => s.Device).ToList();
                // Only detected devices with a new key are added, and AddSensorToCollection
                // initializes each one.
                var alreadyOpenedDevices = detectedSrNumbersWithDevices.Where(s => newSensorIds.Contains(s.SrNumber)).Select(s => s.Device).ToList();

                RemoveSensorsFromCollection(stopedSensors);

                AddSensorsToCollection(alreadyOpenedDevices);
            }
        }

        /// <summary>
        /// Stops monitoring for sensors and disposes all sensors contained within the collection of detected sensors.
        /// </summary>
        public void Dispose()
        {
            this.pnpEventListener.Dispose();
            this.waitToUpdateTimer.Dispose();

            // Only sensors whose dispatcher add has already run are in this collection and are
            // disposed here.
            foreach (var sensor in this.detectedSensors)
            {
                sensor.Dispose();
            }
        }

        #region Private Methods

        /// <summary>
        /// For an id such as "FTDIBUS\VID_0403+PID_6001+12345A\0000", the text after the last '+'
        /// up to the next 'A' gives "12345". For "USB\VID_0403&amp;PID_6001\12345", everything
        /// after the last backslash gives "12345". Any other prefix, null or empty gives an empty
        /// string.
        /// </summary>
        private static String ParseSerialNumberFromFtdibusDeviceId(String deviceId)
        {
            var serialNumber = String.Empty;

            if (String.IsNullOrEmpty(deviceId))
            {
                return String.Empty;
            }

            if (deviceId.StartsWith(@"FTDIBUS\VID_0403+PID_6001+"))
            {
                var startingIndex = deviceId.LastIndexOf('+') + 1;
                if (startingIndex != -1)
                {
                    var endingIndex = deviceId.IndexOf('A', startingIndex);

                    if (endingIndex != -1)
                    {
                        serialNumber = deviceId.Substring(startingIndex, endingIndex - startingIndex);
                    }
                }
            }
            else if (deviceId.StartsWith(@"USB\VID_0403&PID_6001\"))
            {
                var startingIndex = deviceId.LastIndexOf('\\') + 1;

                if (startingIndex != -1)
                {
                    serialNumber = deviceId.Substring(startingIndex, deviceId.Length - startingIndex);
                }
            }

            return serialNumber;
        }

        private void PnpEventListener_PnpDeviceChanged(Object sender, PnpDeviceChangeEventArgs e)
        {
            // Events for other devices are ignored entirely and don't restart the timer.
            if (e.DeviceId.StartsWith(@"USB\VID_0403&PID_6001\"))
            {
                // The sets are shared with the update and with DetectSensors, which hold the
                // same lock.
                lock (updatelock)
                {
                    if (e.IsCreation)
                    {
                        deviceIdsToAdd.Add(e.DeviceId);
                    }
                    else
                    {
                        deviceIdsToRemove.Add(e.DeviceId);
                    }
                }

                // Each event pushes the due time back to one second, and the infinite period makes
                // the timer fire only once. The callback runs on a thread-pool thread.
                waitToUpdateTimer.Change(waitAfterPnpEvent, infinite);
            }
        }

        private void WaitToDetectTimer_Callback(Object state)
        {
            UpdateSensors();
        }

        private void UpdateSensors()
        {
            // Removals run before additions, so a device that was unplugged and plugged back in is
            // first disposed and then opened again. Both run under one lock, so an update started
            // by a later event waits for this one.
            lock (updatelock)
            {
                RemoveSensorsByDeviceId(deviceIdsToRemove);
                AddSensorsByDeviceId(deviceIdsToAdd);
            }
        }

        private void AddSensorToCollection(IUsbSensor sensor)
        {
            if (!this.detectedSensors.Contains(sensor))
            {
                try
                {
                    sensor.Initialize();
                    // Queued add ids that contain this serial are dropped so a later update
                    // doesn't open it again. If Initialize throws, this is skipped and the id
                    // stays queued for the next update.
                    this.deviceIdsToAdd.RemoveWhere(d => d.Contains(sensor.UsbSerialNumber));
                    this.usbSensors.Add(sensor);

                    // The observable collection feeds the UI, so it is changed on the dispatcher
                    // thread. BeginInvoke doesn't wait, so usbSensors is updated before
                    // detectedSensors.
                    Application.Current.Dispatcher.BeginInvoke((Action<IUsbSensor>)(s => { this.detectedSensors.Add(s); }), sensor);
                }
                catch (Exception ex)
                {
                    // ignore exceptions caused by an error initializing the sensor because it could not be opened
                    if (ex is SensorException || ex is TimeoutException)
                    {
                        // The failed sensor is logged and kept out of both collections. Any other
                        // exception propagates to the caller or to the timer thread.
                        Trace.TraceError("Error initializing sensor ({0} - {1}): {2}", sensor.UsbDescription, sensor.UsbSerialNumber, ex.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        private void AddSensorsToCollection(IEnumerable<IUsbSensor> sensors)
        {
            foreach (var sensor in sensors)
            {
                AddSensorToCollection(sensor);
            }
        }

        private void RemoveSensorsFromCollection(List<IUsbSensor> sensors)
        {
            foreach (var sensor in sensors)
            {
                // Each sensor is disposed before it leaves the lists, and its queued remove ids
                // are cleared.
                sensor.Dispose();
                this.deviceIdsToRemove.RemoveWhere(d => d.Contains(sensor.UsbSerialNumber));
                this.usbSensors.Remove(sensor);

                Application.Current.Dispatcher.BeginInvoke((Action<IUsbSensor>)(s => { this.detectedSensors.Remove(s); }), sensor);
            }
        }

        private void RemoveSensorsByDeviceId(IEnumerable<String> devices)
        {
            var serialNumbers = devices.Select(d => ParseSerialNumberFromFtdibusDeviceId(d)).Where(s => !String.IsNullOrEmpty(s));
            this.RemoveSensorsFromCollection(usbSensors.Where(s => serialNumbers.Contains(s.UsbSerialNumber)).ToList());
            // All the given ids are cleared, including ones whose serial matched no open sensor.
            this.deviceIdsToRemove.RemoveWhere(d => devices.Contains(d));
        }

        private void AddSensorsByDeviceId(IEnumerable<String> devices)
        {
            // UpdateSensors already holds this lock, and Monitor locks are re-entrant, so this
            // nested lock doesn't block.
            lock (updatelock)
            {
                if (devices.Any())
                {
                    var serialNumbers = devices.Select(d => ParseSerialNumberFromFtdibusDeviceId(d)).Where(s => !String.IsNullOrEmpty(s));

                    // This detection can wait up to 30 seconds while the lock is held, which
                    // blocks the event handler and DetectSensors meanwhile.
                    this.AddSensorsToCollection(UsbSensorDetection.DetectSensorsWithSerialNumbers(serialNumbers.ToList(), TimeSpan.FromSeconds(30), true).ToList());
                }
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// A period of -1 ms disables periodic signaling, so the timer fires only once per Change.
        /// </summary>
        private static readonly TimeSpan infinite = TimeSpan.FromMilliseconds(-1);
        private static readonly TimeSpan waitAfterPnpEvent = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Changed only under updatelock and ahead of detectedSensors. It is the list that updates
        /// and DetectSensors compare against.
        /// </summary>
        private List<IUsbSensor> usbSensors = new List<IUsbSensor>();
        private HashSet<String> deviceIdsToRemove = new HashSet<String>();
        private HashSet<String> deviceIdsToAdd = new HashSet<String>();
        private PnpDeviceChangeListener pnpEventListener = new PnpDeviceChangeListener();
        private Timer waitToUpdateTimer;
        private ObservableCollection<ISensor> detectedSensors = new ObservableCollection<ISensor>();
        /// <summary>
        /// Guards usbSensors and both id sets across the PnP event thread, the timer thread and
        /// callers.
        /// </summary>
        private Object updatelock = new Object();

        #endregion
    }
}
