/*
 * Declares a COM class that carries the license enums, and an IUnknown interface that reports a
 * named license's state, expiration kind, expiration value and serial number.
 */
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
	[ComImport()]
	[Guid("FC804F09-2B49-44D9-8A91-A379864E1952")]
	internal class QueryMacDriveLicense
	{
		public enum LICENSE_STATE
		{
			Expired = -2,
			Invalid = -1,
			Active = 0
		}

		public enum LICENSE_EXPIRATION
		{
			Unknown = -1,
			None = 0,
			Usage = 1,
			Timed = 2
		}
	}

	[Guid("376E91BF-8EE7-46C0-95CB-452AC68659FE")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IQueryMacDriveLicense
	{
		/// <summary>
		/// Results come back only through the out parameters; the expiration arrives as a raw
		/// 64-bit integer.
		/// </summary>
		[return : MarshalAs(UnmanagedType.VariantBool)]
		void GetStatus(
			[MarshalAs(UnmanagedType.BStr)] string licenseName,
			out QueryMacDriveLicense.LICENSE_STATE state,
			out QueryMacDriveLicense.LICENSE_EXPIRATION expirationType,
			out long expirationDate);

		/// <summary>
		/// Both the name and the result cross as BSTRs, so the interop layer allocates and frees
		/// the native strings.
		/// </summary>
		[return : MarshalAs(UnmanagedType.BStr)]
		string GetSerialNumber([MarshalAs(UnmanagedType.BStr)] string licenseName);
	}
}
