/*
 * Strategy that cancels install or update when the current .NET Framework is not supported for the
 * installed version and source. It writes the reason to the Windows event log and to the app log.
 */
using TAInstaller.Helpers;
using TAInstaller.Util;

public class UnsupportedDotNetStrategy : IInstallOrUpdateStrategy
{
    public bool CanHandle(InstallOrUpdateContext context)
    {
        // A fresh helper is built from the shared config on every call; this is true when
        // CanUpgrade rejects the pair.
        return !new DotNetSupportAppHelper(TAIConfig.GetInstance()).CanUpgrade(context.InstalledVersion, context.Source);
    }

    public ExitCodes Handle(InstallOrUpdateContext context)
    {
        string message = $"Current Dot Net Framework '{DotNetSupportAppHelper.DotNetVersion}' is not supported for '{context.Source}' Install or Update process.";
        EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.Dot_Net_Version_Not_Supported, "PelroRaUpdater", System.Diagnostics.EventLogEntryType.Information, "HPTADiag");
        Log.Warning(message);

        // Cancelled marks a deliberate stop.
        return ExitCodes.Cancelled;
    }
}
