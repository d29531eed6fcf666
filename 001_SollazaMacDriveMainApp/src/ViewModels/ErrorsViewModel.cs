/*
 * Answers, for each of four drivers, whether it failed to start by opening its control device anew
 * on every property read; nothing is cached, so each get costs one open and one close.
 */
using Sollaza.MacDrive.MainApp.Services;

namespace Sollaza.MacDrive.MainApp.ViewModels
{
    /// <summary>
    /// A driver failed to start when its control device can't be opened.
    /// </summary>
    internal static class ErrorsViewModel
    {
        private const string FileSystemDriverDevicePath = @"\\.\MacDriveFileSystem";
        private const string DiskFilterDriverDevicePath = @"\\.\MacDriveDiskFilter";
        private const string MountFilterDriverDevicePath = @"\\.\MacDriveMountFilter";
        private const string RaidDriverDevicePath = @"\\.\MacDriveRaid";

        public static bool HasFileSystemDriverStartError
        {
            get { return !CanOpenDriver(FileSystemDriverDevicePath); }
        }

        public static bool HasDiskFilterDriverStartError
        {
            get { return !CanOpenDriver(DiskFilterDriverDevicePath); }
        }

        public static bool HasMountFilterDriverStartError
        {
            get { return !CanOpenDriver(MountFilterDriverDevicePath); }
        }

        public static bool HasRaidDriverStartError
        {
            get { return !CanOpenDriver(RaidDriverDevicePath); }
        }

        /// <summary>
        /// True only when TryOpenDriver returns a handle; the using block disposes that handle at
        /// once, and a null result is allowed there because C# skips Dispose for a null resource.
        /// </summary>
        private static bool CanOpenDriver(string devicePath)
        {
            using (var driver = NativeFile.TryOpenDriver(devicePath))
                return driver != null;
        }
    }
}
