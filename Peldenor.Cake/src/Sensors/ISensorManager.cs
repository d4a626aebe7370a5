/*
 * Contract for keeping an observable read-only set of sensors, filling it by detection or by hand,
 * and starting or stopping monitoring.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Peldenor.Cake.Sensors.Usb;

namespace Peldenor.Cake.Sensors
{
    public interface ISensorManager
    {
        ReadOnlyObservableCollection<ISensor> Sensors { get; }
        void DetectSensors();
        void AddSensor(ISensor sensor);
        bool RemoveSensor(ISensor sensor);

        void StartMonitoring();
        void StopMonitoring();
    }
}
