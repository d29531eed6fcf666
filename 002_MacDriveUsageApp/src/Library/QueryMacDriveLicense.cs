/*
 * Declares the COM class and interface that LicenseStatus uses. Constructing QueryMacDriveLicense
 * creates the class registered under its GUID, and casting it to IQueryMacDriveLicense queries
 * that IUnknown-based interface. The enums mirror the native numeric values for state and
 * expiration kind.
 */
using System;
using System.Runtime.InteropServices;

namespace MacDrive.UsageApp.Library
{
    [ComImport, Guid("FC804F09-2B49-44D9-8A91-A379864E1952")]
    class QueryMacDriveLicense
    {
        public enum LICENSE_STATE
    {
        Expired = -2,
        Invalid = -1,
        Active = 0
    }

    public enum LICENSE_EXPIRATION
    {
        Unknown = -1,
        None = 0,
        Usage = 1,
        /// <summary>
        /// Timed is the only kind for which LicenseStatus turns the out time into a date.
        /// </summary>
        Timed = 2
    }
}

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("376E91BF-8EE7-46C0-95CB-452AC68659FE")]
interface IQueryMacDriveLicense
{
    [return: MarshalAs(UnmanagedType.VariantBool)]
    void GetStatus(string licenseName, out QueryMacDriveLicense.LICENSE_STATE state, out QueryMacDriveLicense.LICENSE_EXPIRATION expirationType, out Int64 expirationDate);
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetSerialNumber(string licenseName);
}
}
