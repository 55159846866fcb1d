namespace WindowsInstaller
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Windows Installer automation object (ProgID "WindowsInstaller.Installer"), with only
    /// the members the code calls; DispIds select the COM members.
    /// </summary>
    [ComImport, Guid("000C1090-0000-0000-C000-000000000046"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Installer
    {
        [DispId(6)]
        MsiUILevel UILevel { [DispId(6)] get; [DispId(6)] [param: In] set; }

        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Database OpenDatabase([In, MarshalAs(UnmanagedType.BStr)] string DatabasePath, [In, MarshalAs(UnmanagedType.Struct)] object OpenMode);

        [DispId(7)]
        void EnableLog([In, MarshalAs(UnmanagedType.BStr)] string LogMode, [In, MarshalAs(UnmanagedType.BStr)] string LogFile);

        [DispId(8)]
        void InstallProduct([In, MarshalAs(UnmanagedType.BStr)] string PackagePath, [In, MarshalAs(UnmanagedType.BStr)] string PropertyValues = "0");

        [DispId(19)]
        void ConfigureProduct([In, MarshalAs(UnmanagedType.BStr)] string Product, [In] int InstallLevel, [In] MsiInstallState InstallState);
    }

    [ComImport, Guid("000C109D-0000-0000-C000-000000000046"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Database
    {
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        View OpenView([In, MarshalAs(UnmanagedType.BStr)] string Sql);
    }
}
