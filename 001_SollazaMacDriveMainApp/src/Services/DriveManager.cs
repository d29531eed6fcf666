/*
 * Keeps a live set of the machine's logical drives and raises events as drives appear, disappear
 * or change. The constructor, reached through Start, fills the set from GetLogicalDriveStrings and
 * registers change notifications for each root path. A device-change event re-reads the drive
 * list, diffs it against the set, and raises DriveRemoved and DriveAdded through the dispatcher. A
 * path-change event refreshes the matching drive's cached properties and raises DriveChanged.
 * Dispose releases the notifier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Sollaza.MacDrive.MainApp.Services
{
	internal class DriveManager : IDisposable
	{
		/// <summary>
		/// Owned by this instance and released in Dispose; it raises the two events handled below.
		/// </summary>
		private DeviceChangeNotifier _deviceChangeNotifier          = null;
		/// <summary>
		/// Set membership uses Drive's Equals and GetHashCode, so the added and removed diff
		/// depends on them.
		/// </summary>
		private HashSet<Drive>       _drives;
		private static readonly IntPtr INVALID_HANDLE_VALUE         = new IntPtr(-1);

		public event EventHandler<DriveEventArgs> DriveAdded;
		public event EventHandler<DriveEventArgs> DriveRemoved;
		public event EventHandler<DriveEventArgs> DriveChanged;

		[DllImport("kernel32.dll")]
		private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr FindFirstVolume([Out] StringBuilder lpszVolumeName, uint cchBufferLength);

		[DllImport("kernel32.dll")]
		private static extern bool FindNextVolume(IntPtr hFindVolume, [Out] StringBuilder lpszVolumeName, uint cchBufferLength);

		[DllImport("kernel32.dll")]
		private static extern bool FindVolumeClose(IntPtr hFindVolume);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern int GetLogicalDriveStrings(int bufferLength, [Out] char[] buffer);

		[DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool GetVolumeNameForVolumeMountPoint(String volumeName, StringBuilder uniqueVolumeName,
			int uniqueNameBufferCapacity);

		/// <summary>
		/// Private, so instances come only from Start. The set is filled before the handlers attach
		/// and before paths register, so callbacks always find it populated.
		/// </summary>
		private DriveManager()
		{
			_drives = new HashSet<Drive>(DriveManager.GetDrives());
            
			_deviceChangeNotifier = new DeviceChangeNotifier();
			_deviceChangeNotifier.DeviceChange += _deviceChangeNotifier_DeviceChange;
			_deviceChangeNotifier.DevicePathChange += _deviceChangeNotifier_DevicePathChange;

			// Drives without a root path are not watched.
			foreach (string watchPath in _drives.Select(volume => volume.RootPath).Where(path => path != null))
				_deviceChangeNotifier.RegisterChangeNotifications(watchPath);
		}

		private void _deviceChangeNotifier_DevicePathChange(object sender, DevicePathEventArgs e)
		{
			// The comparison ignores case, so a notified "c:\" matches a stored "C:\".
			Drive driveChanged = _drives.FirstOrDefault(d => string.Equals(d.RootPath, e.DevicePath, StringComparison.InvariantCultureIgnoreCase));
			if (driveChanged != null)
			{
				driveChanged.UpdateCachedProperties();
				if (DriveChanged != null)
					DriveChanged(this, new DriveEventArgs(driveChanged));
			}
		}

		private void _deviceChangeNotifier_DeviceChange(object sender, EventArgs e)
		{
			LookForAddedOrRemovedVolumes();
		}

		public static DriveManager Start()
		{
			return new DriveManager();
		}

		~DriveManager()
		{
			Dispose(false);
		}

		private void LookForAddedOrRemovedVolumes()
		{
			IEnumerable<Drive> newVolumes = DriveManager.GetDrives();

			// ToList takes a snapshot first, because removing from the set while enumerating it
			// would throw InvalidOperationException. Removals are handled before additions.
			foreach (Drive drive in _drives.Where(v => !newVolumes.Contains(v)).ToList())
			{
				_drives.Remove(drive);
				OnVolumeRemoved(drive);
			}

			foreach (Drive drive in newVolumes.Where(v => !_drives.Contains(v)).ToList())
			{
				_drives.Add(drive);
				OnVolumeAdded(drive);
			}
		}

		private void OnVolumeAdded(Drive drive)
		{
			Trace.WriteLine(string.Format("Added drive \"{0}\"", drive));

			string path = drive.RootPath;
            if (path != null)
			    _deviceChangeNotifier.RegisterChangeNotifications(path);

			// The event is queued on the calling thread's dispatcher, so handlers run when that
			// thread processes its queue, after the diff loop has finished.
			Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
			{
				if(DriveAdded != null)
					DriveAdded(this, new DriveEventArgs(drive));
			}));
		}

		private void OnVolumeRemoved(Drive drive)
		{
			Trace.WriteLine(string.Format("Removed drive \"{0}\"", drive));

			string path = drive.RootPath;
			if (path != null)
				_deviceChangeNotifier.UnregisterChangeNotifications(path);

            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
			{
				if(DriveRemoved != null)
					DriveRemoved(this, new DriveEventArgs(drive));
			}));
		}

		/// <summary>
		/// The buffer holds null-separated names, and the returned length excludes the final
		/// terminator: for "C:\", "D:\" the length is 8, and each '\0' ends one name, giving two
		/// drives. Because this is an iterator, every enumeration calls the API again.
		/// </summary>
		internal static IEnumerable<Drive> GetDrives()
		{
			// I believe that the drive strings won't exceed this size.
			const int bufferSize = 2048;
			var driveStringsBuffer = new char[bufferSize];

			int length = GetLogicalDriveStrings(driveStringsBuffer.Length, driveStringsBuffer);

			var logicalDriveString = new StringBuilder();
			for (int stringOffset = 0; stringOffset < length; stringOffset++)
			{
				if (driveStringsBuffer[stringOffset] == '\0')
				{
					// A drive whose GetDriveInfo returns null is skipped.
					Drive d = new Drive(logicalDriveString.ToString());
					if (d.GetDriveInfo() != null)
						yield return d;
					logicalDriveString.Clear();
				}
				else
					logicalDriveString.Append(driveStringsBuffer[stringOffset]);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			Disposer.Dispose(ref _deviceChangeNotifier);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Returns the live set, not a copy, so its contents change as drives come and go.
		/// </summary>
		public IEnumerable<Drive> Volumes
		{
			get { return _drives; }
		}

		public IEnumerable<Drive> MacDriveVolumes
		{
			// The filter is lazy and reflects the set at the time of enumeration.
			get { return _drives.Where(v => v.IsMacDriveVolume || v.IsApfsVolume); }
		}

		internal Drive FindVolumeFromKernelName(string kernelName)
		{
			foreach (Drive volume in Volumes)
			{
				string rootPath = volume.RootPath;

				StringBuilder sb = new StringBuilder(1024);
				// The trailing backslash is trimmed so "C:\" becomes the device name "C:". A zero
				// result means failure, and the target path must match kernelName exactly,
				// including case.
				uint result = QueryDosDevice(rootPath.TrimEnd('\\'), sb, sb.Capacity);
				if (result != 0 && sb.ToString() == kernelName)
					return volume;
			}

			return null;
		}

		/// <summary>
		/// Lets callers force the same diff that a device-change event triggers.
		/// </summary>
		internal void RefreshVolumes()
		{
			LookForAddedOrRemovedVolumes();
		}
	}
}
