/*
 * Extends ISensor with USB description and serial number strings, and requires implementers to be
 * disposable.
 */
namespace Peldenor.Cake.Sensors.Usb
{
    using System;

    public interface IUsbSensor : ISensor, IDisposable
    {
        string UsbDescription
        {
            get;
        }

        string UsbSerialNumber
        {
            get;
        }
    }
}
