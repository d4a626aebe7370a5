/*
 * Tags a sensor class with one or more FTDI device descriptions; detection builds that class for
 * devices whose description matches.
 */
using System;

namespace Peldenor.Cake.Sensors.Usb
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class UsbDescriptionAttribute : Attribute
    {
        public UsbDescriptionAttribute(string usbDescription)
        {
            this.UsbDescription = usbDescription;
        }

        public string UsbDescription { get; private set; }
    }
}
