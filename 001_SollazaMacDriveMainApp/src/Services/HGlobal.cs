using System;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Owns one block of unmanaged memory from Marshal.AllocHGlobal; Dispose frees it once.
	/// </summary>
	internal sealed class HGlobal : IDisposable
	{
		private HGlobal(int size)
		{
			Handle = Marshal.AllocHGlobal(size);
			Size = size;
		}

		public static HGlobal Alloc(int size)
		{
			return new HGlobal(size);
		}

		public IntPtr Handle { get; private set; }

		public int Size { get; private set; }

		~HGlobal()
		{
			Dispose();
		}

		public void Dispose()
		{
			if (Handle != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(Handle);
				Handle = IntPtr.Zero;
				Size = 0;
			}
			GC.SuppressFinalize(this);
		}
	}
}
