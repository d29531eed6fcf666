/*
 * Event data carrying the Volume an event concerns, set once at construction.
 */
using System;

namespace Sollaza.MacDrive.MainApp.Services
{
	class VolumeEventArgs : EventArgs
	{
		internal VolumeEventArgs(Volume volume)
		{
			Volume = volume;
		}

		public Volume Volume { get; private set; }
	}
}
