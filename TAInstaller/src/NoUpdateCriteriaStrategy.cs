/*
 * Strategy that ends the run when the context says no update criteria were met.
 */
using TAInstaller.Util;

public class NoUpdateCriteriaStrategy : IInstallOrUpdateStrategy
{
    public bool CanHandle(InstallOrUpdateContext context)
    {
        return !context.UpdateCriteria;
    }

    public ExitCodes Handle(InstallOrUpdateContext context)
    {
        Log.Info("Exiting TAInstaller since no one update criteria was attended. IsFirstinstallation or ForceLatest or Autoupdate ");
        // Success, not Cancelled, so skipping counts as a normal outcome.
        return ExitCodes.Success;
    }
}
