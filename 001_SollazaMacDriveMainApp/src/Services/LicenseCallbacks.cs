using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Holds the licence component that Product's licence queries go through while the window is
	/// open.
	/// </summary>
	internal static class LicenseCallbacks
	{
		/// <summary>
		/// Null before Start, after Dispose, and where the component is missing.
		/// </summary>
		internal static IQueryMacDriveLicense License { get; private set; }

		/// <summary>
		/// A missing component is only traced, so the window still opens.
		/// </summary>
		internal static void Start()
		{
			try
			{
				License = (IQueryMacDriveLicense)new QueryMacDriveLicense();
			}
			catch (COMException exception)
			{
				Trace.WriteLine(string.Format("The licence component is not available: {0}", exception.Message));
			}
		}

		internal static void Dispose()
		{
			if (License != null)
			{
				Marshal.ReleaseComObject(License);
				License = null;
			}
		}
	}
}
