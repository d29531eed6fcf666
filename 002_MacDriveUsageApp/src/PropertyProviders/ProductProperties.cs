/*
 * Builds the "products" entry. For each of three upgrade codes it asks Windows Installer which
 * products are installed. For each family found, it records the product count, each product's name
 * and version, and license details. GetLicenseInfo fills the static _activatedProductNames as a
 * side effect, and Add reads that list only after all three lookups. The order therefore matters:
 * the lookups must run before the activated list is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WindowsInstaller;
using System.Runtime.InteropServices;
using MacDrive.UsageApp.Library;

namespace MacDrive.UsageApp.PropertyProviders
{
    static class ProductProperties
    {
        /// <summary>
        /// Static, so entries accumulate for the life of the process. It holds display names whose
        /// license reports no expiration.
        /// </summary>
        static readonly List<string> _activatedProductNames = new List<string>();

        internal const string MacDriveProUpgradeCode = @"{CDBC564A-BC3D-4608-956D-F10B651261A0}";
        internal const string MacDriveStandardUpgradeCode = @"{B6916668-60EA-4EE6-AC3E-DA8989868EC0}";

        internal const string DiskAwareUpgradeCode = @"{194AA4CE-5A97-47B4-98EA-5A6901144BEC}";

        internal static void Add(Dictionary<string, object> properties)
        {
            var productInfo = new Dictionary<string, object>();
            // Added before anything can fail, so "products" is present even when it stays empty.
            // Dictionary.Add throws if the key already exists, so this runs once per dictionary.
            properties.Add("products", productInfo);

            try
            {
                // The Installer is created by ProgID. If that ProgID is missing or creation fails,
                // the outer catch swallows the error and "products" stays empty.
                var installer = (Installer)Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
                try
                {
                    AddProductInfoFromUpgradeCode(installer, "MacDrive Standard", MacDriveStandardUpgradeCode, "macdrive.10.standard", productInfo);
                    AddProductInfoFromUpgradeCode(installer, "MacDrive Pro", MacDriveProUpgradeCode, "macdrive.10.pro", productInfo);
                    AddProductInfoFromUpgradeCode(installer, "Disk Aware", DiskAwareUpgradeCode, "diskaware.1", productInfo);

                    // Only names starting with "MacDrive" count, so "Disk Aware" is never listed.
                    // With both editions activated, the sorted result is "MacDrive Pro, MacDrive
                    // Standard".
                    var activatedMacDriveNames = _activatedProductNames.Where(s => s.StartsWith("MacDrive"));
                    if(activatedMacDriveNames.Any())
                    {
                        productInfo["activatedProducts"] = string.Join(", ", activatedMacDriveNames.OrderBy(s => s));
                    }
                }
                finally
                {
                    // Released in finally, so the COM reference is freed even if a lookup throws.
                    Marshal.ReleaseComObject(installer);
                }
            }
            catch
            {
            }
        }

        static void AddProductInfoFromUpgradeCode(Installer installer, string name, string upgradeCode, string licenseName, Dictionary<string, object> properties)
        {
            try
            {
                // Returns the product codes that share this upgrade code. A count of zero means
                // the family is absent, and nothing is recorded for it.
                var relatedProductCodes = installer.get_RelatedProducts(upgradeCode);

                if (relatedProductCodes.Count > 0)
                {
                    // Keyed by display name. An exception from any lookup skips only this family.
                    properties[name] = new
                    {
                        productCount = relatedProductCodes.Count,
                        packageInfo = GetPackageInfosFromProductCode(installer, relatedProductCodes),
                        licenseInfo = GetLicenseInfo(licenseName, name)
                    };
                }
            }
            catch
            {
            }
        }

        static object GetLicenseInfo(string licenseName, string name)
        {
            var info = new Dictionary<string, object>();
            // A null status leaves the info dictionary empty.
            var licenseStatus = LicenseStatus.FromLicenseName(licenseName);
            if (licenseStatus != null)
            {
                info["state"] = licenseStatus.State.ToString();
                info["expirationType"] = licenseStatus.ExpirationType.ToString();

                // The date, in round-trip "o" format, and the fractional day count are added only
                // for Active licenses of the Timed kind.
                if(licenseStatus.ExpirationType == QueryMacDriveLicense.LICENSE_EXPIRATION.Timed && licenseStatus.State == QueryMacDriveLicense.LICENSE_STATE.Active)
                {
                    info["expirationDate"] = licenseStatus.ExpirationDate.Value.ToString("o");
                    info["daysUntilExpiration"] = (licenseStatus.ExpirationDate.Value - DateTime.UtcNow).TotalDays;
                }
            }

            if (licenseStatus.ExpirationType == QueryMacDriveLicense.LICENSE_EXPIRATION.None)
            {
                // A license with no expiration counts as activated and feeds the list read in Add.
                _activatedProductNames.Add(name);
            }

            return info;
        }

        static object[] GetPackageInfosFromProductCode(Installer installer, StringList productCodes)
        {
            var list = new List<object>();
            // Each product code is read through the ProductInfo indexer for its "ProductName" and
            // "VersionString" attributes.
            foreach (string productCode in productCodes)
            {
                list.Add(new
                {
                    productName = installer[productCode, "ProductName"],
                    versionString = installer[productCode, "VersionString"]
                });
            }

            return list.ToArray();
        }

    }
}
