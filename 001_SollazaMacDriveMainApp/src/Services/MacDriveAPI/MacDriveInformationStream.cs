/*
 * Describes a byte-packed 521-byte record: a 512-byte volume header, a one-byte folder flag, then
 * two 32-bit counts of files and folders.
 */
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services.MacDriveAPI
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct MacDriveInformationStream
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
		public byte[] VolumeHeader;
		[MarshalAs(UnmanagedType.U1)]
		public bool IsFolder;
		public uint FilesOnDisk;
		public uint FoldersOnDisk;
	}
}
