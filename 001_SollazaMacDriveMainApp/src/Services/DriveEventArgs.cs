using System;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Carries the drive an event concerns, set once at construction.
	/// </summary>
	class DriveEventArgs : EventArgs
	{
		internal DriveEventArgs(Drive drive)
		{
			Drive = drive;
		}

		public Drive Drive { get; private set; }
	}
}
