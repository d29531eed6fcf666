using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Listens for WM_DEVICECHANGE on a hidden top-level window of its own, so its events are raised
	/// on the thread that made it. DeviceChange tells that a volume arrived or went; DevicePathChange
	/// tells that a volume registered by RegisterChangeNotifications reported a change.
	/// </summary>
	internal class DeviceChangeNotifier : IDisposable
	{
		const int WM_DEVICECHANGE = 0x0219;
		const int DBT_DEVICEARRIVAL = 0x8000;
		const int DBT_DEVICEQUERYREMOVE = 0x8001;
		const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
		const int DBT_DEVTYP_VOLUME = 0x00000002;
		const int DBT_DEVTYP_HANDLE = 0x00000006;
		const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

		[StructLayout(LayoutKind.Sequential)]
		struct DEV_BROADCAST_HDR
		{
			public int dbch_size;
			public int dbch_devicetype;
			public int dbch_reserved;
		}

		[StructLayout(LayoutKind.Sequential)]
		struct DEV_BROADCAST_HANDLE
		{
			public int dbch_size;
			public int dbch_devicetype;
			public int dbch_reserved;
			public IntPtr dbch_handle;
			public IntPtr dbch_hdevnotify;
			public Guid dbch_eventguid;
			public int dbch_nameoffset;
			public byte dbch_data;
		}

		[DllImport("user32.dll", SetLastError = true)]
		static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

		[DllImport("user32.dll", SetLastError = true)]
		static extern bool UnregisterDeviceNotification(IntPtr handle);

		/// <summary>
		/// The open handle to a watched volume and the notification registered on it.
		/// </summary>
		class Registration
		{
			public NativeFile File;
			public IntPtr Notification;
		}

		readonly Dictionary<string, Registration> _registrations = new Dictionary<string, Registration>(StringComparer.InvariantCultureIgnoreCase);
		HwndSource _window;

		public event EventHandler<EventArgs> DeviceChange;
		public event EventHandler<DevicePathEventArgs> DevicePathChange;

		public DeviceChangeNotifier()
		{
			// Style 0 makes an invisible top-level window; message-only windows get no broadcasts.
			_window = new HwndSource(new HwndSourceParameters("DeviceChangeNotifier") { WindowStyle = 0, Width = 0, Height = 0 });
			_window.AddHook(WndProc);
		}

		/// <summary>
		/// Watches the volume at the path through a handle to its root folder. A path already
		/// watched, or one that can't be opened, is left as it is.
		/// </summary>
		public void RegisterChangeNotifications(string path)
		{
			if (_registrations.ContainsKey(path))
				return;

			var file = NativeFile.TryCreate(path, NativeFile.EFileAccess.FILE_LIST_DIRECTORY, NativeFile.EFileShare.Read | NativeFile.EFileShare.Write | NativeFile.EFileShare.Delete, NativeFile.ECreationDisposition.OpenExisting, NativeFile.EFileAttributes.BackupSemantics);
			if (file == null)
				return;

			var filter = new DEV_BROADCAST_HANDLE
			{
				dbch_size = Marshal.SizeOf(typeof(DEV_BROADCAST_HANDLE)),
				dbch_devicetype = DBT_DEVTYP_HANDLE,
				dbch_handle = file.Handle.DangerousGetHandle()
			};
			using (var buffer = HGlobal.Alloc(filter.dbch_size))
			{
				Marshal.StructureToPtr(filter, buffer.Handle, false);
				var notification = RegisterDeviceNotification(_window.Handle, buffer.Handle, DEVICE_NOTIFY_WINDOW_HANDLE);
				if (notification == IntPtr.Zero)
				{
					file.Dispose();
					return;
				}
				_registrations[path] = new Registration { File = file, Notification = notification };
			}
		}

		public void UnregisterChangeNotifications(string path)
		{
			Registration registration;
			if (!_registrations.TryGetValue(path, out registration))
				return;

			_registrations.Remove(path);
			UnregisterDeviceNotification(registration.Notification);
			registration.File.Dispose();
		}

		IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg != WM_DEVICECHANGE || lParam == IntPtr.Zero)
				return IntPtr.Zero;

			var header = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR));
			var eventType = wParam.ToInt32();

			if (header.dbch_devicetype == DBT_DEVTYP_VOLUME && (eventType == DBT_DEVICEARRIVAL || eventType == DBT_DEVICEREMOVECOMPLETE))
			{
				DeviceChange?.Invoke(this, EventArgs.Empty);
			}
			else if (header.dbch_devicetype == DBT_DEVTYP_HANDLE)
			{
				var broadcast = (DEV_BROADCAST_HANDLE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HANDLE));
				foreach (var entry in _registrations)
				{
					if (entry.Value.Notification != broadcast.dbch_hdevnotify)
						continue;

					// The open handle would veto the removal, so it is closed when one is asked for.
					if (eventType == DBT_DEVICEQUERYREMOVE)
						entry.Value.File.Dispose();

					DevicePathChange?.Invoke(this, new DevicePathEventArgs(entry.Key));
					break;
				}
			}
			return IntPtr.Zero;
		}

		public void Dispose()
		{
			foreach (var path in new List<string>(_registrations.Keys))
				UnregisterChangeNotifications(path);
			Disposer.Dispose(ref _window);
		}
	}
}
