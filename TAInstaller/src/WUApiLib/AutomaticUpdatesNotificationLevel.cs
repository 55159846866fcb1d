/*
 * Declares the Windows Update automatic-update notification settings as integer values 0 to 4.
 */
namespace WUApiLib{
    using System.Runtime.InteropServices;
    using WindowsInstaller;

    /// <summary>
    /// The GUID and type name let this local copy count as the same type as other embedded copies.
    /// </summary>
    [TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.AutomaticUpdatesNotificationLevel")]
    public enum AutomaticUpdatesNotificationLevel
    {
        aunlNotConfigured = 0,
        aunlDisabled = 1,
        aunlNotifyBeforeDownload = 2,
        aunlNotifyBeforeInstallation = 3,
        aunlScheduledInstallation = 4
    }
}
