namespace WUApiLib
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Windows Update Automatic Updates object (IAutomaticUpdates), with only the members the
    /// code reads; DispIds select the COM members.
    /// </summary>
    [ComImport, Guid("673425BF-C082-4C7C-BDFD-569464B8E0CE"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface AutomaticUpdates
    {
        [DispId(0x60020005)]
        IAutomaticUpdatesSettings Settings { [DispId(0x60020005)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0x60020006)]
        bool ServiceEnabled { [DispId(0x60020006)] get; }
    }

    [ComImport, Guid("2EE48F22-AF3C-405F-8970-F71BE12EE9A2"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAutomaticUpdatesSettings
    {
        [DispId(0x60020001)]
        AutomaticUpdatesNotificationLevel NotificationLevel { [DispId(0x60020001)] get; }
    }
}
