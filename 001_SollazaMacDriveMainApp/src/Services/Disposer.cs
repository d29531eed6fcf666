using System;

namespace Sollaza.MacDrive.MainApp.Services
{
	internal static class Disposer
	{
		/// <summary>
		/// Disposes the object when it is IDisposable; anything else, null included, is left alone.
		/// </summary>
		public static void Dispose(object obj)
		{
			var disposable = obj as IDisposable;
			if (disposable != null)
				disposable.Dispose();
		}

		/// <summary>
		/// Disposes what the field holds and sets the field to null.
		/// </summary>
		public static void Dispose<T>(ref T field) where T : class
		{
			Dispose((object)field);
			field = null;
		}
	}
}
