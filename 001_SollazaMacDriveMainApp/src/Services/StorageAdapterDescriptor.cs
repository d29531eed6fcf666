/*
 * Reads the adapter properties of a storage device through the shared QueryProperty helper and
 * copies them into read-only properties. The returned buffer is mapped onto a local
 * STORAGE_ADAPTER_DESCRIPTOR, and the buffer is released before the constructor returns, so no
 * native memory outlives construction.
 */
using System;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
    internal class StorageAdapterDescriptor : StorageDescriptor
    {
        #region Structures

        /// <summary>
        /// Sequential layout. The U1 marshalling keeps each bool and the bus type at one byte, so
        /// the fields after them land at the offsets the IOCTL writes.
        /// </summary>
        private struct STORAGE_ADAPTER_DESCRIPTOR
        {
            public UInt32 Version;
            public UInt32 Size;
            public Int32 MaximumTransferLength;
            public Int32 MaximumPhysicalPages;
            public Int32 AlignmentMask;
            [MarshalAs(UnmanagedType.U1)]
            public bool AdapterUsesPio;
            [MarshalAs(UnmanagedType.U1)]
            public bool AdapterScansDown;
            [MarshalAs(UnmanagedType.U1)]
            public bool CommandQueueing;
            [MarshalAs(UnmanagedType.U1)]
            public bool AcceleratedTransfer;
            [MarshalAs(UnmanagedType.U1)]
            public StorageBusType BusType;
            public UInt16 BusMajorVersion;
            public UInt16 BusMinorVersion;
        }

        #endregion

        /// <summary>
        /// Version and Size from the header are read but not kept; only the adapter fields are
        /// copied out.
        /// </summary>
        private StorageAdapterDescriptor(String deviceName) : base(deviceName)
        {
            using (var buf = QueryProperty(STORAGE_PROPERTY_ID.StorageAdapterProperty))
            {
                var header = (STORAGE_ADAPTER_DESCRIPTOR)Marshal.PtrToStructure(buf.Handle, typeof(STORAGE_ADAPTER_DESCRIPTOR));
                MaximumTransferLength = header.MaximumTransferLength;
                MaximumPhysicalPages = header.MaximumPhysicalPages;
                AlignmentMask = header.AlignmentMask;
                AdapterUsesPio = header.AdapterUsesPio;
                AdapterScansDown = header.AdapterScansDown;
                CommandQueueing = header.CommandQueueing;
                AcceleratedTransfer = header.AcceleratedTransfer;
                BusType = header.BusType;
                BusMajorVersion = header.BusMajorVersion;
                BusMinorVersion = header.BusMinorVersion;
            }
        }

        public Int32 MaximumTransferLength { get; private set; }
        public Int32 MaximumPhysicalPages { get; private set; }
        public Int32 AlignmentMask { get; private set; }
        public Boolean AdapterUsesPio { get; private set; }
        public Boolean AdapterScansDown { get; private set; }
        public Boolean CommandQueueing { get; private set; }
        public Boolean AcceleratedTransfer { get; private set; }
        public StorageBusType BusType { get; private set; }
        public UInt16 BusMajorVersion { get; private set; }
        public UInt16 BusMinorVersion { get; private set; }

         /// <summary>
         /// The only way to build an instance. Each call opens the device and issues two query
         /// IOCTLs.
         /// </summary>
         public static StorageAdapterDescriptor FromDeviceName(String deviceName)
        {
            return new StorageAdapterDescriptor(deviceName);
        }
    }
}
