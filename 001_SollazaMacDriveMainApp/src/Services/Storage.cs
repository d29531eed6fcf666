/*
 * Groups the two storage descriptors of one device behind properties that query the device only
 * when first read. Each property opens the device and runs its IOCTLs on first access, then
 * returns the cached object.
 */
using System.Threading;

namespace Sollaza.MacDrive.MainApp.Services
{
    internal class Storage
    {
        private readonly string _deviceName;
        private StorageDeviceDescriptor _device;
        private StorageAdapterDescriptor _adapter;

        private Storage(string deviceName)
        {
            _deviceName = deviceName;
        }

        public static Storage FromDeviceName(string deviceName)
        {
            return new Storage(deviceName);
        }

        public StorageDeviceDescriptor Device
        {
            get
            {
                // If two threads race, the factory may run more than once but only one result is
                // stored. If the factory throws, the field stays null and the next read tries
                // again.
                return LazyInitializer.EnsureInitialized(ref _device,
                    () => StorageDeviceDescriptor.FromDeviceName(_deviceName));
            }
        }

        public StorageAdapterDescriptor Adapter
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _adapter,
                    () => StorageAdapterDescriptor.FromDeviceName(_deviceName));
            }
        }
    }
}
