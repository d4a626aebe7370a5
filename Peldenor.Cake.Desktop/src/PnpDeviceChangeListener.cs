using System;
using System.Management;

namespace Peldenor.Cake.Desktop
{
    /// <summary>
    /// Tells of each Plug and Play device arrival (IsCreation) and removal, with the device's PnP
    /// instance id, e.g. USB\VID_0403&amp;PID_6001\&lt;serial&gt;.
    /// </summary>
    public class PnpDeviceChangeEventArgs : EventArgs
    {
        public PnpDeviceChangeEventArgs(String deviceId, bool isCreation)
        {
            this.DeviceId = deviceId;
            this.IsCreation = isCreation;
        }

        public String DeviceId { get; private set; }

        public bool IsCreation { get; private set; }
    }

    /// <summary>
    /// Watches WMI for Win32_PnPEntity instances created and deleted. The event is raised on a WMI
    /// thread.
    /// </summary>
    public class PnpDeviceChangeListener : IDisposable
    {
        private readonly ManagementEventWatcher watcher = new ManagementEventWatcher(
            new WqlEventQuery("SELECT * FROM __InstanceOperationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_PnPEntity'"));

        public PnpDeviceChangeListener()
        {
            this.watcher.EventArrived += this.Watcher_EventArrived;
        }

        public event EventHandler<PnpDeviceChangeEventArgs> PnpDeviceChangedEvent;

        public void Start()
        {
            this.watcher.Start();
        }

        public void Stop()
        {
            this.watcher.Stop();
        }

        public void Dispose()
        {
            this.watcher.Stop();
            this.watcher.Dispose();
        }

        private void Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            var className = e.NewEvent.ClassPath.ClassName;
            var isCreation = className == "__InstanceCreationEvent";

            // Modification events are neither an arrival nor a removal.
            if (isCreation || className == "__InstanceDeletionEvent")
            {
                var device = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                var handler = this.PnpDeviceChangedEvent;
                if (handler != null)
                {
                    handler(this, new PnpDeviceChangeEventArgs((String)device["DeviceID"], isCreation));
                }
            }
        }
    }
}
