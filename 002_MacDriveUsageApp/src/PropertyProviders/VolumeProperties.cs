/*
 * Adds a "volume" entry for a drive path. DriveInfo supplies the format, sizes, drive type and
 * free-space ratio. WMI association queries walk from logical disk to partition to physical drive
 * to describe the hardware. A failure in the physical lookup is swallowed on its own and keeps the
 * logical data. A failure in DriveInfo drops the whole entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace MacDrive.UsageApp.PropertyProviders
{
    static class VolumeProperties
    {
        internal static void Add(string volumePath, Dictionary<string, object> properties)
        {
            try
            {
                // WMI DeviceIDs have no trailing backslash, so "E:\" becomes "E:".
                var logicalDiskId = volumePath.TrimEnd('\\');

                var physicalInfo = new List<object>();

                try
                {

                    //Get partition for logical disk. 1:1 relationship based on observation.
                    using (var partitionSearcher = new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{0}'}} WHERE ResultClass=Win32_DiskPartition", EscapeWql(logicalDiskId))))
                    {

                        // Every partition associated with the logical disk is walked.
                        foreach (ManagementObject partition in partitionSearcher.Get())
                        {
                            //Get physical drive for partition.
                            using (var driveSearcher = new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE ResultClass=Win32_DiskDrive", EscapeWql(partition["DeviceID"]))))
                            {
                                // Each physical drive of each partition is added, so a volume
                                // spanning several drives yields several entries.
                                foreach (ManagementObject physicalDisk in driveSearcher.Get())
                                {
                                    // Model falls back to "(unknown)". The other WMI values can be
                                    // null.
                                    physicalInfo.Add(new
                                    {
                                        deviceName = physicalDisk["Model"] ?? "(unknown)",
                                        manufacturer = physicalDisk["Manufacturer"],
                                        bytesPerSector = physicalDisk["BytesPerSector"],
                                        description = physicalDisk["Description"],
                                        size = physicalDisk["Size"],
                                        interfaceType = physicalDisk["InterfaceType"]
                                    });
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // DriveInfo takes the path as given. Its properties can throw, for example on a
                // drive that is not ready, and the outer catch then skips the entry.
                var logicalDriveInfo = new DriveInfo(volumePath);
                var logicalInfo = new Dictionary<string, object>()
                {
                    {"format", logicalDriveInfo.DriveFormat},
                    {"size", logicalDriveInfo.TotalSize},
                    {"availableSize", logicalDriveInfo.TotalFreeSpace},
                    {"driveType", logicalDriveInfo.DriveType.ToString()},
                    {"availableRatio",  logicalDriveInfo.TotalFreeSpace / (double)logicalDriveInfo.TotalSize },
                };
                // The disk is attached only when exactly one physical drive was found. Zero or
                // several leave it out.
                if (physicalInfo.Count == 1)
                    logicalInfo.Add("disk", physicalInfo[0]);

                properties["volume"] = logicalInfo;
            }
            catch
            {
            }
        }

        static string EscapeWql(object value)
        {
            // Backslashes are doubled before quotes are escaped. The reverse order would double
            // the backslash added in front of each quote. Convert.ToString turns null into an
            // empty string.
            return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
