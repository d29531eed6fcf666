using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// The update component. ComImport with a Guid makes this a coclass, so "new" creates the COM
	/// object of this CLSID, which implements IM4ProductUpdateWatcher.
	/// </summary>
	[ComImport()]
	[Guid("E9F72856-6154-4EB5-925F-A36A9DB2580D")]
	internal class M4ProductUpdateWatcher
	{
	}

	/// <summary>
	/// IUnknown-based COM interface. The vtable follows member order, so members must not be
	/// reordered or inserted.
	/// </summary>
	[Guid("03D55A28-F559-4C95-AA9B-9AF60652C6B6")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IM4ProductUpdate
	{
		string CurrentProductCode { get; }
		string CurrentProductDisplayName { get; }
		string CurrentProductVersion { get; }
		string UpdateProductDisplayName { get; }
		string UpdateUrl { get; }
		bool IsFree { get; }
	}

	[Guid("81CC3A9C-D145-4D6D-BBB5-BA6383EC0AB2")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal
	interface IM4ProductUpdateWatcher
	{
		/// <summary>
		/// Returned as a raw IUnknown. Results come back through the callback passed in.
		/// </summary>
		[return: MarshalAs(UnmanagedType.IUnknown)]
		object StartAsync(string upgradeCode, IM4ProductUpdateWatcherCallback watcherCallback);

		IM4ProductUpdate CheckSync(string upgradeCode);
	}

	[Guid("A25E8324-5CFF-4C4B-B5FE-6EF496D00391")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public
	interface IM4ProductUpdateWatcherCallback
	{
		void OnProductUpdateFound(IM4ProductUpdate productUpdate);

		void OnProductUpdateNotFound();
	}
}
