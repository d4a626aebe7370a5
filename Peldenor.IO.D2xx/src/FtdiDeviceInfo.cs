/*
 * Holds a read-only snapshot of one device entry from the driver's device list. The internal
 * constructor copies the fields of a native list node, and the properties only return them.
 * VendorId and ProductId are both taken from the single 32-bit id value. FtdiDevice uses
 * LocationId to find the same device again after a port cycle.
 */
using System;

namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// Encapsulates info for a single FTDI device.
    /// </summary>
    public class FtdiDeviceInfo
    {
        private bool isOpened;
        private bool isHighSpeed;
        private FTDeviceType deviceType;
        private uint id;
        private uint locationId;
        private string serialNumber;
        private string description;
        private IntPtr existingHandle;

        public FtdiDeviceInfo()
        {

        }
        internal FtdiDeviceInfo(NativeMethods.FTDeviceListInfoNode node)
        {
            isOpened = node.flags.HasFlag(NativeMethods.DeviceInfoFlags.FT_FLAGS_OPENED);
            // If the device is flagged as opened, only that flag is stored. Every other field
            // keeps its default value (false, zero, null or IntPtr.Zero), so check
            // IsOpenedInAnotherProcess before using the rest.
            if (!isOpened)
            {
                isHighSpeed = node.flags.HasFlag(NativeMethods.DeviceInfoFlags.FT_FLAGS_HISPEED);
                deviceType = node.type;
                id = node.id;
                locationId = node.locId;
                serialNumber = node.serialNumber;
                description = node.description;
                existingHandle = node.ftHandle;
            }
        }

        public bool IsOpenedInAnotherProcess
        {
            get
            {
                return isOpened;
            }
        }

        public bool IsHighSpeed
        {
            get
            {
                return isHighSpeed;
            }
        }

        public FTDeviceType DeviceType
        {
            get
            {
                return deviceType;
            }
        }

        public int VendorId
        {
            get
            {
                // The upper 16 bits of id are the vendor id and the lower 16 bits are the product
                // id. For example, an id of 0x12345678 gives VendorId 0x1234 and ProductId 0x5678.
                return (int)((id >> 16) &0xFFFF);                
            }
        }

        public int ProductId
        {
            get
            {
                return (int)(id & 0xffff);
            }
        }

        public long LocationId
        {
            get
            {
                return locationId;
            }
        }

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
        }

        public IntPtr ExistingHandle
        {
            get
            {
                return existingHandle;
            }
        }
    }
} 
