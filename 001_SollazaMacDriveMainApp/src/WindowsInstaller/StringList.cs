/*
 * Declares late-bound dispatch interfaces for the Windows Installer automation object. The
 * installer interface reads one product property, given a product code and an attribute name, and
 * lists the related products of an upgrade code. The list comes back as a string collection with a
 * count, an indexer and enumeration.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
	// All definitions are taken from the corresponding files in the Windows Installer SDK.
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier()]
	[Guid("000C1090-0000-0000-C000-000000000046")]
	public interface Installer
	{
		/// <summary>
		/// Calls go through IDispatch by these DispIds, so they must match the installer's dispatch
		/// numbers; in C# the property appears as an indexer named ProductInfo.
		/// </summary>
		[DispId(18)]
		[IndexerName("ProductInfo")]
		[return : MarshalAs(UnmanagedType.BStr)]
		string this[[In, MarshalAs(UnmanagedType.BStr)] string Product, [In, MarshalAs(UnmanagedType.BStr)] string Attribute] { [DispId(18)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return : MarshalAs(UnmanagedType.BStr)] get;  }

		[DispId(40)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[return : MarshalAs(UnmanagedType.Interface)]
		StringList get_RelatedProducts([In, MarshalAs(UnmanagedType.BStr)] string UpgradeCode);
	}

	/// <summary>
	/// TypeIdentifier allows type equivalence with other declarations that share this GUID, and
	/// IEnumerable lets foreach walk the list.
	/// </summary>
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("000C1095-0000-0000-C000-000000000046")]
	[TypeIdentifier()]
	public interface StringList : IEnumerable
	{
		[DispId(1)]
		int Count { [DispId(1)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

		[DispId(0)]
		[return : MarshalAs(UnmanagedType.BStr)]
		string this[int Index] { [DispId(0)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return : MarshalAs(UnmanagedType.BStr)] get;  }
	}
}
