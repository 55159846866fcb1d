/*
 * Declares the Windows Installer automation interfaces for a query view and its records.
 */
namespace WindowsInstaller
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Calls go through IDispatch, so each member is reached by its DispId and not by its position.
    /// </summary>
    [ComImport, Guid("000C1093-0000-0000-C000-000000000046"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Record
    {
        /// <summary>
        /// One DispId 1 handles both reading and writing. Other languages see this indexer as
        /// StringData, while C# uses record[field].
        /// </summary>
        [DispId(1), IndexerName("StringData")]
        string this[[In] int Field] { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// This stands for four members that are not declared here, so the members after it keep
        /// their order.
        /// </summary>
        [SpecialName]
        void _VtblGap1_4();

        [DispId(0)]
        int FieldCount { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0)] get; }
    }

    [ComImport, Guid("000C109C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface View
    {
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1)]
        void Execute([MarshalAs(UnmanagedType.Interface), In] Record Params = null);
        [DispId(2), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)]
        Record Fetch();
    }
}
