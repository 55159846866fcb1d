/*
 * Strategy contract: CanHandle tests an InstallOrUpdateContext, and Handle processes it and
 * returns ExitCodes.
 */
using TAInstaller.Util;

public interface IInstallOrUpdateStrategy
{
    bool CanHandle(InstallOrUpdateContext context);
    ExitCodes Handle(InstallOrUpdateContext context);
}
