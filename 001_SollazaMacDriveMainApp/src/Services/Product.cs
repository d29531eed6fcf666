using System;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// A MacDrive product: whether it is installed, and its licence as the licence component that
	/// LicenseCallbacks holds reports it under the product's licence name.
	/// </summary>
	internal class Product
	{
		public static readonly Product MacDrivePro = new Product("macdrive.10.pro", () => InstalledProductInfo.MacDriveProProductInfo);
		public static readonly Product MacDriveStandard = new Product("macdrive.10.standard", () => InstalledProductInfo.MacDriveStandardProductInfo);

		readonly string _licenseName;
		readonly Func<InstalledProductInfo> _installedProductInfo;

		private Product(string licenseName, Func<InstalledProductInfo> installedProductInfo)
		{
			_licenseName = licenseName;
			_installedProductInfo = installedProductInfo;
		}

		public bool IsInstalled
		{
			get { return _installedProductInfo() != null; }
		}

		/// <summary>
		/// Read from the component on every access. Without the component, or when a query throws,
		/// the licence is Invalid with an Unknown expiration. Only timed licences carry a date.
		/// </summary>
		public (QueryMacDriveLicense.LICENSE_STATE State, QueryMacDriveLicense.LICENSE_EXPIRATION ExpirationType, DateTime? ExpirationDate) License
		{
			get
			{
				var license = LicenseCallbacks.License;
				if (license == null)
					return (QueryMacDriveLicense.LICENSE_STATE.Invalid, QueryMacDriveLicense.LICENSE_EXPIRATION.Unknown, null);

				try
				{
					license.GetStatus(_licenseName, out var state, out var expirationType, out var expirationDate);
					return (state, expirationType, expirationType == QueryMacDriveLicense.LICENSE_EXPIRATION.Timed ? DateTime.FromFileTime(expirationDate) : (DateTime?)null);
				}
				catch (COMException)
				{
					return (QueryMacDriveLicense.LICENSE_STATE.Invalid, QueryMacDriveLicense.LICENSE_EXPIRATION.Unknown, null);
				}
			}
		}
	}
}
