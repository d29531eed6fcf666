using System;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Creates the update component and asks it for updates; Dispose releases it. Creating it
	/// throws COMException where the component is missing.
	/// </summary>
	internal class ProductUpdateManager : IDisposable
	{
		IM4ProductUpdateWatcher _watcher = (IM4ProductUpdateWatcher)new M4ProductUpdateWatcher();

		/// <summary>
		/// Blocks until the component has checked; null when there is no update.
		/// </summary>
		public IM4ProductUpdate CheckSync(string upgradeCode)
		{
			return _watcher.CheckSync(upgradeCode);
		}

		public void Dispose()
		{
			if (_watcher != null)
			{
				Marshal.ReleaseComObject(_watcher);
				_watcher = null;
			}
		}
	}
}
