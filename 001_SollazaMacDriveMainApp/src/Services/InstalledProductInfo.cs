extern alias UsageApp;

using System;
using System.Runtime.InteropServices;
using WindowsInstaller;
using ProductProperties = UsageApp::MacDrive.UsageApp.PropertyProviders.ProductProperties;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// An installed product as Windows Installer knows it, found by its upgrade code. Each lookup
	/// runs once, on first use.
	/// </summary>
	internal class InstalledProductInfo
	{
		static readonly Lazy<InstalledProductInfo> _macDrivePro = new Lazy<InstalledProductInfo>(() => FromUpgradeCode(ProductProperties.MacDriveProUpgradeCode));
		static readonly Lazy<InstalledProductInfo> _macDriveStandard = new Lazy<InstalledProductInfo>(() => FromUpgradeCode(ProductProperties.MacDriveStandardUpgradeCode));
		static readonly Lazy<InstalledProductInfo> _diskAware = new Lazy<InstalledProductInfo>(() => FromUpgradeCode(ProductProperties.DiskAwareUpgradeCode));

		private InstalledProductInfo(string productName, string upgradeCode, string productCode)
		{
			ProductName = productName;
			UpgradeCode = upgradeCode;
			ProductCode = productCode;
		}

		public string ProductName { get; private set; }
		public string UpgradeCode { get; private set; }
		public string ProductCode { get; private set; }

		/// <summary>
		/// Null when MacDrive Pro is not installed.
		/// </summary>
		public static InstalledProductInfo MacDriveProProductInfo
		{
			get { return _macDrivePro.Value; }
		}

		/// <summary>
		/// Null when MacDrive Standard is not installed.
		/// </summary>
		public static InstalledProductInfo MacDriveStandardProductInfo
		{
			get { return _macDriveStandard.Value; }
		}

		public static bool IsDiskAwareInstalled
		{
			get { return _diskAware.Value != null; }
		}

		/// <summary>
		/// The first product installed under the upgrade code, or null when there is none or
		/// Windows Installer can't be reached.
		/// </summary>
		static InstalledProductInfo FromUpgradeCode(string upgradeCode)
		{
			var installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
			if (installerType == null)
				return null;

			try
			{
				var installer = (Installer)Activator.CreateInstance(installerType);
				try
				{
					var productCodes = installer.get_RelatedProducts(upgradeCode);
					if (productCodes.Count == 0)
						return null;

					var productCode = productCodes[0];
					return new InstalledProductInfo(installer[productCode, "ProductName"], upgradeCode, productCode);
				}
				finally
				{
					Marshal.ReleaseComObject(installer);
				}
			}
			catch (COMException)
			{
				return null;
			}
		}
	}
}
