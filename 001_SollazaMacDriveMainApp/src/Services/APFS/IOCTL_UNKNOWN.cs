/*
 * Declares a custom device control code and a packed single-flag structure.
 */
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services.APFS
{
	internal enum IOCTL_UNKNOWN : uint
	{
		// CTL_CODE(FILE_DEVICE_UNKNOWN, 0x84C, METHOD_BUFFERED, FILE_ANY_ACCESS)
		IS_APFS_VOLUME_MOUNTED_BY_MACDRIVE = 0x00222130
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct IsApfsVolumeMountedByMacDrive
	{
		/// <summary>
		/// Without a MarshalAs attribute, this bool marshals as a four-byte Win32 BOOL, not one
		/// byte.
		/// </summary>
		public bool IsMountedByMacDrive;
	}
}
