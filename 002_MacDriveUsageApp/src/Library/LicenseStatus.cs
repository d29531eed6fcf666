/*
 * Reads one license's state, expiration kind, expiration time and serial number through a COM
 * object and keeps them in a read-only snapshot. FromLicenseName is the only way to build one. It
 * creates the COM class, casts it to IQueryMacDriveLicense, then calls GetSerialNumber and
 * GetStatus. When creation or either call throws a handled exception, it returns an
 * Invalid/Unknown status with no date or serial instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace MacDrive.UsageApp.Library
{
    class LicenseStatus
    {
        private LicenseStatus(QueryMacDriveLicense.LICENSE_STATE state, QueryMacDriveLicense.LICENSE_EXPIRATION expirationType, DateTime? expirationDate, string serialNumber)
        {
            this.State = state;
            this.ExpirationType = expirationType;
            this.ExpirationDate = expirationDate;
            // An empty serial is stored as null, so callers test only for null.
            this.SerialNumber = string.IsNullOrEmpty(serialNumber) ? null : serialNumber;
        }

        public QueryMacDriveLicense.LICENSE_STATE State { get; private set; }
        public QueryMacDriveLicense.LICENSE_EXPIRATION ExpirationType { get; private set; }
        public DateTime? ExpirationDate { get; private set; }
        public string SerialNumber { get; private set; }

        public static LicenseStatus FromLicenseName(string licenseName)
        {
            try
            {
                var license = new QueryMacDriveLicense();
                if (license != null)
                {
                    var iface = (IQueryMacDriveLicense)license;
                    if (iface != null)
                    {
                        try
                        {
                            QueryMacDriveLicense.LICENSE_STATE state;
                            QueryMacDriveLicense.LICENSE_EXPIRATION expirationType;
                            long expirationTime;
                            var serialNumber = iface.GetSerialNumber(licenseName);
                            iface.GetStatus(licenseName, out state, out expirationType, out expirationTime);
                            // The out time is a Windows FILETIME that DateTime.FromFileTime turns
                            // into local time. Only Timed licenses get a date; every other kind
                            // stores null.
                            return new LicenseStatus(state, expirationType, expirationType == QueryMacDriveLicense.LICENSE_EXPIRATION.Timed ? DateTime.FromFileTime(expirationTime) : (DateTime?)null, serialNumber);
                        }
                        catch
                        {
                            // Any exception from GetSerialNumber or GetStatus, such as one for a
                            // license name the component does not know, gives the same
                            // Invalid/Unknown result.
                            return new LicenseStatus(QueryMacDriveLicense.LICENSE_STATE.Invalid, QueryMacDriveLicense.LICENSE_EXPIRATION.Unknown, null, null);
                        }
                    }
                }
            }
            catch(BadImageFormatException)
            {
                // Raised while creating the COM object, for example when the registered component
                // and this process differ in bitness.
                return new LicenseStatus(QueryMacDriveLicense.LICENSE_STATE.Invalid, QueryMacDriveLicense.LICENSE_EXPIRATION.Unknown, null, null);
            }
            catch (COMException) //COMException could mean that the component isn't installed either
            {
                return new LicenseStatus(QueryMacDriveLicense.LICENSE_STATE.Invalid, QueryMacDriveLicense.LICENSE_EXPIRATION.Unknown, null, null);
            }

            // Reached only if the object or its interface comes back null, so callers must be
            // ready for a null status.
            return null;
        }
    }
}
