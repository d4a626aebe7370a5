/*
 * Shows the sensors the manager currently knows while the first-run window is open, and keeps
 * asking the manager to look for more. The constructor copies the existing sensors into
 * SensorViewModel wrappers and subscribes to the manager's collection, whose changes
 * DetectedSensors_CollectionChanged mirrors into Sensors. A timer calls DetectSensors every ten
 * seconds. Cleanup drops the subscription and disposes the timer.
 */
using GalaSoft.MvvmLight;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;

namespace Peldenor.Cake.Desktop.ViewModels
{
	public class FirstRunWindowViewModel : ViewModelBase
	{
		ObservableCollection<SensorViewModel> sensors = new ObservableCollection<SensorViewModel>();
		private ISensorManager usbSensorManager;
		private string firstRunMessage;
		private Timer detectTimer;

		public FirstRunWindowViewModel(ISensorManager usbSensorManager)
		{
			this.usbSensorManager = usbSensorManager;

			((INotifyCollectionChanged)this.usbSensorManager.Sensors).CollectionChanged += this.DetectedSensors_CollectionChanged;

			// The cast above throws if the manager's Sensors collection does not implement
			// INotifyCollectionChanged.
			foreach (ISensor sensor in this.usbSensorManager.Sensors)
			{
				this.sensors.Add(new SensorViewModel(sensor));
			}

			// Fires first ten seconds after construction and then every ten seconds, on a
			// thread-pool thread rather than the UI thread.
			this.detectTimer = new Timer(this.DetectTimer_Callback, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
		}

		public ObservableCollection<SensorViewModel> Sensors
		{
			get { return this.sensors; }
		}

		public string FirstRunMessage
		{
			get { return this.firstRunMessage; }
			set { this.Set(() => this.FirstRunMessage, ref this.firstRunMessage, value); }
		}

		public override void Cleanup()
		{
			((INotifyCollectionChanged)this.usbSensorManager.Sensors).CollectionChanged -= this.DetectedSensors_CollectionChanged;
			// Disposing the timer stops further scheduled detection callbacks.
			this.detectTimer.Dispose();

			base.Cleanup();
		}

		private void DetectedSensors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			//remove old sensors
			if (e.OldItems != null)
			{
				foreach (ISensor sensor in e.OldItems.Cast<ISensor>())
				{
					// ToList copies the matching wrappers before removal, because removing while
					// enumerating the Where query would change its source.
					this.sensors.Where(vm => vm.Sensor == sensor).ToList().ForEach(vm =>
					{
						this.sensors.Remove(vm);
					});
				}
			}

			//add new sensors
			if (e.NewItems != null)
			{
				foreach (ISensor sensor in e.NewItems.Cast<ISensor>())
				{
					this.sensors.Add(new SensorViewModel(sensor));
				}
			}
		}

		private void DetectTimer_Callback(object state)
		{
			this.usbSensorManager.DetectSensors();
		}

		public class SensorViewModel : ViewModelBase
		{
			private ISensor sensor;
			private string sensorDescription;
			private string sensorAddress;
			public SensorViewModel(ISensor sensor)
			{
				this.sensor = sensor;
				this.CreateDescription();
			}

			public ISensor Sensor
			{
				get { return this.sensor; }
			}

			public string SensorDescription
			{
				get { return this.sensorDescription; }
			}

			public string SensorAddress
			{
				get { return this.sensorAddress; }
			}

			private void CreateDescription()
			{
				// The type name is the fallback description; USB sensors get "description
				// (serial)" instead. Only D2xx-based sensors get an address, such as COM3(USB) for
				// port COM3, and other sensors leave it null. Both values are set once, with no
				// change notification.
				this.sensorDescription = this.sensor.GetType().Name;
				IUsbSensor usbSensor = this.sensor as IUsbSensor;
				if (usbSensor != null)
				{
					this.sensorDescription = String.Format("{0} ({1})", usbSensor.UsbDescription, usbSensor.UsbSerialNumber);

					var sensor = usbSensor as UsbSensorBaseD2xx;
					if (sensor != null)
					{
						this.sensorAddress = sensor.PortName + "(USB)";
					}
				}
			}
		}
	}
}
