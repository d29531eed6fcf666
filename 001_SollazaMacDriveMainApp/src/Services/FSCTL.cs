/*
 * Windows file-system and storage control codes, passed to DeviceIoControl, for locking, unlocking
 * and dismounting volumes and for controlling media removal and ejection.
 */
namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Control codes, FSCTL_...
	/// </summary>
	internal enum FSCTL : int
	{
		LOCK_VOLUME                    = 0x00090018,
		UNLOCK_VOLUME                  = 0x0009001C,
		DISMOUNT_VOLUME                = 0x00090020,
		// From ntddstor.h
		STORAGE_MEDIA_REMOVAL          = 0x002D4804,
		STORAGE_EJECT_MEDIA            = 0x002D4808
	};
}
