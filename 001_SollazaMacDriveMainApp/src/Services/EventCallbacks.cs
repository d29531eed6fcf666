using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Sollaza.MacDrive.MainApp.UI;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Has the update component watch every installed product while the window is open, and hands
	/// an update it finds to the main window.
	/// </summary>
	[ComVisible(true)]
	public sealed class EventCallbacks : IM4ProductUpdateWatcherCallback
	{
		static readonly EventCallbacks _callback = new EventCallbacks();
		static readonly List<object> _watches = new List<object>();
		static IM4ProductUpdateWatcher _watcher;

		private EventCallbacks()
		{
		}

		/// <summary>
		/// A missing component is only traced, so the window still opens.
		/// </summary>
		internal static void Start()
		{
			try
			{
				_watcher = (IM4ProductUpdateWatcher)new M4ProductUpdateWatcher();
				var installedProducts = new[] { InstalledProductInfo.MacDriveProProductInfo, InstalledProductInfo.MacDriveStandardProductInfo }.Where(info => info != null);
				foreach (var productInfo in installedProducts)
					_watches.Add(_watcher.StartAsync(productInfo.UpgradeCode, _callback));
			}
			catch (COMException exception)
			{
				Trace.WriteLine(string.Format("The update component is not available: {0}", exception.Message));
			}
		}

		internal static void Dispose()
		{
			foreach (var watch in _watches.Where(watch => watch != null))
				Marshal.ReleaseComObject(watch);
			_watches.Clear();

			if (_watcher != null)
			{
				Marshal.ReleaseComObject(_watcher);
				_watcher = null;
			}
		}

		/// <summary>
		/// Called on the component's thread; the main window posts the dialog to its own.
		/// </summary>
		public void OnProductUpdateFound(IM4ProductUpdate productUpdate)
		{
			var application = Application.Current;
			if (application != null)
				application.Dispatcher.BeginInvoke(new Action(() => (application.MainWindow as MainWindow)?.ShowUpdate(productUpdate)));
		}

		public void OnProductUpdateNotFound()
		{
			Trace.WriteLine("No product update found");
		}
	}
}
