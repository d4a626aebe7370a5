/*
 * Mirrors the sensor manager's live sensor collection as a collection of per-sensor view models
 * for display. The constructor hooks the manager's change notifications and then copies the
 * sensors already present. After that, the handler removes the view models of departed sensors and
 * appends new ones. Cleanup detaches the handler. Each nested SensorViewModel computes its
 * description and address once, when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using GalaSoft.MvvmLight;

namespace Peldenor.Cake.Desktop.ViewModels
{
    public class DetectedSensorsViewModel : ViewModelBase
    {
        ISensorManager usbSensorManager;
        ObservableCollection<SensorViewModel> sensors = new ObservableCollection<SensorViewModel>(); 

        public DetectedSensorsViewModel(ISensorManager usbSensorManager)
        {
            // The manager's Sensors collection must implement INotifyCollectionChanged, or the
            // cast on the next line throws InvalidCastException.
            this.usbSensorManager = usbSensorManager;
            ((INotifyCollectionChanged)this.usbSensorManager.Sensors).CollectionChanged += new NotifyCollectionChangedEventHandler(DetectedSensors_CollectionChanged);

            foreach (var sensor in this.usbSensorManager.Sensors)
            {
                sensors.Add(new SensorViewModel(sensor));
            }
        }

        public ObservableCollection<SensorViewModel> Sensors { get { return sensors; } }

        public override void Cleanup()
        {
            ((INotifyCollectionChanged)usbSensorManager.Sensors).CollectionChanged -= DetectedSensors_CollectionChanged;

            base.Cleanup();
        }

        /// <summary>
        /// A Reset notification carries neither OldItems nor NewItems, so it leaves this collection
        /// unchanged.
        /// </summary>
        void DetectedSensors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Remove any removed sensors
            if (e.OldItems != null)
            {
                foreach(ISensor sensor in e.OldItems.Cast<ISensor>())
                {
                    // Matching compares references, and it removes every view model wrapping that
                    // sensor. ToList materialises the matches first, so the collection is not
                    // changed while the query still enumerates it.
                    var vms = (from vm in sensors where vm.Sensor == sensor select vm).ToList();
                    vms.ForEach(vm => sensors.Remove(vm));
                }
            }

            // Add any new sensors
            if (e.NewItems != null)
            {
                foreach(ISensor sensor in e.NewItems.Cast<ISensor>())
                {
                    // New view models are always appended at the end; NewStartingIndex is ignored,
                    // so the order can differ from the manager's.
                    sensors.Add(new SensorViewModel(sensor));
                }
            }
        }


        public class SensorViewModel : ViewModelBase
        {
            ISensor sensor;
            string sensorDescription;
            string sensorAddress;

            public SensorViewModel(ISensor sensor)
            {
                this.sensor = sensor;
                CreateDescription();
            }

            public ISensor Sensor { get { return sensor; } }
            public string SensorDescription { get { return sensorDescription; } }
            public string SensorAddress { get { return sensorAddress; } }

            void CreateDescription()
            {
                // The runtime type name is the fallback description. USB sensors replace it with
                // "description (serial)", for example "PX409 (A1)".
                sensorDescription = sensor.GetType().Name;

                IUsbSensor usbSensor = sensor as IUsbSensor;
                if (usbSensor != null)
                {
                    sensorDescription = String.Format("{0} ({1})", usbSensor.UsbDescription, usbSensor.UsbSerialNumber);

                    // Only D2xx sensors get an address, such as "COM3(USB)" with no space; for the
                    // others, SensorAddress stays null.
                    UsbSensorBaseD2xx d2xx = usbSensor as UsbSensorBaseD2xx;
                    if (d2xx != null)
                    {
                        sensorAddress = d2xx.PortName + "(USB)";
                    }
                }
            }
        }
    }
}
