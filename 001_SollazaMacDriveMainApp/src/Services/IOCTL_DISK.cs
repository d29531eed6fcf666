namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Control codes, IOCTL_DISK_...
	/// </summary>
	internal enum IOCTL_DISK : uint
	{
		//from ntddisk.h
		GET_PARTITION_INFO_EX          = 0x00070048
	};
}
