/*
 * Reads the device properties of a storage device through QueryProperty and copies the fixed
 * fields and the four offset-based strings. Vendor, Product, Revision and SerialNumber are read
 * with ReadStringAnsi from the same buffer, so they must be copied before the using block frees
 * it. Any of them stays null when its offset is 0 or its text is blank.
 */
using System;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
    internal class StorageDeviceDescriptor : StorageDescriptor
    {
        #region Structures

        /// <summary>
        /// Fixed part of the descriptor. The string offsets point past it into the same buffer, and
        /// RawDeviceProperties is only the first byte of a variable-length tail.
        /// </summary>
        private struct STORAGE_DEVICE_DESCRIPTOR
        {
            public UInt32 Version;
            public UInt32 Size;
            public Byte DeviceType;
            public Byte DeviceTypeModifier;
            [MarshalAs(UnmanagedType.U1)]
            public Boolean RemovableMedia;
            [MarshalAs(UnmanagedType.U1)]
            public Boolean CommandQueueing;
            public Int32 VendorIdOffset;
            public Int32 ProductIdOffset;
            public Int32 ProductRevisionOffset;
            public Int32 SerialNumberOffset;
            public StorageBusType BusType;
            public Int32 RawPropertiesLength;
            public Byte RawDeviceProperties;
        }

        #endregion

        private StorageDeviceDescriptor(String deviceName) : base(deviceName)
        {
            using (var buf = QueryProperty(STORAGE_PROPERTY_ID.StorageDeviceProperty))
            {
                var header = (STORAGE_DEVICE_DESCRIPTOR)Marshal.PtrToStructure(buf.Handle, typeof(STORAGE_DEVICE_DESCRIPTOR));
                ScsiDeviceType = header.DeviceType;
                ScsiDeviceTypeModifier = header.DeviceTypeModifier;
                RemovableMedia = header.RemovableMedia;
                CommandQueueing = header.CommandQueueing;
                // An offset of 0 skips the read and leaves Vendor null.
                if (header.VendorIdOffset != 0)
                {
                    Vendor = ReadStringAnsi(buf.Handle, header.VendorIdOffset);
                }
                if (header.ProductIdOffset != 0)
                {
                    Product = ReadStringAnsi(buf.Handle, header.ProductIdOffset);
                }
                if (header.ProductRevisionOffset != 0)
                {
                    Revision = ReadStringAnsi(buf.Handle, header.ProductRevisionOffset);
                }
                if (header.SerialNumberOffset != 0)
                {
                    SerialNumber = ReadStringAnsi(buf.Handle, header.SerialNumberOffset);
                }
                BusType = header.BusType;
            }
        }

        public Byte ScsiDeviceType { get; private set; }
        public Byte ScsiDeviceTypeModifier { get; private set; }
        public Boolean RemovableMedia { get; private set; }
        public Boolean CommandQueueing { get; private set; }
        public String Vendor { get; private set; }
        public String Product { get; private set; }
        public String Revision { get; private set; }
        public String SerialNumber { get; private set; }
        public StorageBusType BusType { get; private set; }

        /// <summary>
        /// Builds a new descriptor per call; Storage caches the first one per device name.
        /// </summary>
        public static StorageDeviceDescriptor FromDeviceName(String deviceName)
        {
            return new StorageDeviceDescriptor(deviceName);
        }
    }
}
