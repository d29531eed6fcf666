/*
 * Declares the parts of the Windows Installer automation interfaces that ProductProperties calls,
 * as IDispatch interfaces bound by GUID and dispatch ID. Installer exposes ProductInfo as a
 * two-key indexer taking a product code and an attribute name. It also exposes RelatedProducts,
 * which takes an upgrade code. The StringList results enumerate through a custom marshaler that
 * turns the COM enumerator into an IEnumerator, which is what lets foreach walk product codes.
 */
namespace WindowsInstaller
{
  using System;
  using System.Collections;
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  
  [Guid("000C1090-0000-0000-C000-000000000046"), TypeIdentifier]
  [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Installer
  {
    /// <summary>
    /// Dispatch ID 18 binds this indexer to ProductInfo. Both keys are passed as BSTRs, for example
    /// a product code and "ProductName".
    /// </summary>
    [IndexerName("ProductInfo")]
    [DispId(18)]
    string this[[In, MarshalAs(UnmanagedType.BStr)] string Product, [In, MarshalAs(UnmanagedType.BStr)] string Attribute]
    {
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(18)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
    }

    [DispId(40), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), SpecialName]
    [return: MarshalAs(UnmanagedType.Interface)]
    StringList get_RelatedProducts([In, MarshalAs(UnmanagedType.BStr)] string UpgradeCode);
  }

  [DefaultMember("Item"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier, Guid("000C1095-0000-0000-C000-000000000046")]
  [ComImport]
  public interface StringList : IEnumerable
  {
    /// <summary>
    /// Dispatch ID -4 is the standard new-enumerator member that the marshaler wraps as an
    /// IEnumerator.
    /// </summary>
    [DispId(-4), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    new IEnumerator GetEnumerator();

    /// <summary>
    /// ProductProperties uses Count both to skip families with no products and as the reported
    /// productCount.
    /// </summary>
    [DispId(1)]
    int Count
    {
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1)]
      get;
    }
  }
}
