using System;
using System.Runtime.InteropServices;
using System.Text;
using Sollaza.MacDrive.MainApp.Services.APFS;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// The volume mounted at a drive root such as "E:\". Its volume name is resolved from the root
	/// path, so two drives are equal when they stand for the same volume.
	/// </summary>
	internal class Drive : Volume
	{
		bool? _isApfsVolume;

		internal Drive(string rootPath)
			: base(GetVolumeName(rootPath))
		{
			RootPath = rootPath;
		}

		/// <summary>
		/// A root path that names no volume, such as a network drive, keeps the root path as its
		/// name; it then has no path names and no drive info.
		/// </summary>
		static string GetVolumeName(string rootPath)
		{
			var volumeName = new StringBuilder(1024);
			return DriveManager.GetVolumeNameForVolumeMountPoint(rootPath, volumeName, volumeName.Capacity) ? volumeName.ToString() : rootPath;
		}

		public string RootPath { get; private set; }

		/// <summary>
		/// Asks the volume whether MacDrive mounted it as APFS. A volume that fails the call is not
		/// one. The answer is cached until UpdateCachedProperties.
		/// </summary>
		internal bool IsApfsVolume
		{
			get { return (_isApfsVolume ?? (_isApfsVolume = GetIsApfsVolume())).Value; }
		}

		bool GetIsApfsVolume()
		{
			var deviceName = string.Format(@"\\.\{0}", RootPath.TrimEnd('\\'));
			using (var volume = NativeFile.TryCreate(deviceName, NativeFile.EFileAccess.None, NativeFile.EFileShare.Read | NativeFile.EFileShare.Write, NativeFile.ECreationDisposition.OpenExisting, NativeFile.EFileAttributes.Normal))
			{
				if (volume == null)
					return false;

				using (var outBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(IsApfsVolumeMountedByMacDrive))))
				{
					try
					{
						volume.DeviceIoControl((uint)IOCTL_UNKNOWN.IS_APFS_VOLUME_MOUNTED_BY_MACDRIVE, null, outBuffer);
					}
					catch (Exception)
					{
						return false;
					}
					var answer = (IsApfsVolumeMountedByMacDrive)Marshal.PtrToStructure(outBuffer.Handle, typeof(IsApfsVolumeMountedByMacDrive));
					return answer.IsMountedByMacDrive;
				}
			}
		}

		/// <summary>
		/// Drops what this drive and its volume cache, so it is read again.
		/// </summary>
		internal void UpdateCachedProperties()
		{
			ClearCachedProperties();
			_isApfsVolume = null;
		}
	}
}
