using System;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Carries the path whose device reported a change, set once at construction.
	/// </summary>
	class DevicePathEventArgs : EventArgs
	{
		internal DevicePathEventArgs(string devicePath)
		{
			DevicePath = devicePath;
		}

		public string DevicePath { get; private set; }
	}
}
