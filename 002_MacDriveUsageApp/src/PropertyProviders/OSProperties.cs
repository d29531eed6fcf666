/*
 * Adds an "os" entry to the shared properties dictionary. The entry is an anonymous object holding
 * Environment's platform, service pack, version and bitness values plus the caption from WMI's
 * Win32_OperatingSystem. Any exception while building it leaves the dictionary without "os" rather
 * than stopping the caller.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace MacDrive.UsageApp.PropertyProviders
{
    static class OSProperties
    {
        internal static void Add(Dictionary<string, object> properties)
        {
            try
            {
                properties["os"] = new
                {
                    family = @"Windows",

                    osPlatform = Environment.OSVersion.Platform.ToString(),
                    osServicePack = Environment.OSVersion.ServicePack,
                    osVersion = Environment.OSVersion.Version.ToString(),
                    osVersionString = Environment.OSVersion.VersionString,
                    osFriendlyName = GetOSFriendlyName(),
                    is64BitOS = Environment.Is64BitOperatingSystem,
                    is32BitOS = !Environment.Is64BitOperatingSystem
                };
            }
            catch
            {
            }
        }

        static string GetOSFriendlyName()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject os in results)
                    {
                        using (os)
                        {
                            // Returns the caption of the first instance found, and the using block
                            // disposes that object on return.
                            return os["Caption"].ToString();
                        }
                    }
                }
                // No instance, or a failed query, yields null. In that case osFriendlyName is null
                // while the other fields are still filled.
                return null;
            }
            catch
            {
                return null;
            }
        }

    }
}
