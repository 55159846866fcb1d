/*
 * Strategy that cancels install or update when the current OS is not supported for the installed
 * version and source. It writes the reason to the Windows event log and to the app log.
 */
using TAInstaller.Helpers;
using TAInstaller.Util;

public class UnsupportedOSStrategy : IInstallOrUpdateStrategy
{
    public bool CanHandle(InstallOrUpdateContext context)
    {
        // A new helper is built from the shared config on each call; the strategy applies when
        // CanUpgrade returns false.
        return !new OsSupportedApplicationHelper(TAIConfig.GetInstance()).CanUpgrade(context.InstalledVersion, context.Source);
    }

    public ExitCodes Handle(InstallOrUpdateContext context)
    {
        string message = $"Current OS '{OsSupportedApplicationHelper.OsVersion}' is not supported for '{context.Source}' Install or Update process.";
        EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.OS_Not_Supported, "PelroRaUpdater", System.Diagnostics.EventLogEntryType.Information, "HPTADiag");
        Log.Warning(message);

        // Cancelled marks a deliberate stop.
        return ExitCodes.Cancelled;
    }
}
