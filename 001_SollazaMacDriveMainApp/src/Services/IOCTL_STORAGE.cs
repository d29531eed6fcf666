namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Control codes, IOCTL_STORAGE_...
	/// </summary>
	internal enum IOCTL_STORAGE : uint
	{
		/// <summary>
		/// Must equal the ntddstor.h control codes exactly.
		/// </summary>
		QUERY_PROPERTY                 = 0x002D1400,
		GET_DEVICE_NUMBER              = 0x002D1080,
	};
}
