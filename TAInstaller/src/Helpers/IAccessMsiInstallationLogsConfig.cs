namespace TAInstaller.Helpers
{
    /// <summary>
    /// Marks the classes that may read the MSI installation logs config
    /// (MsiInstallationLogsConfig.GetMsiInstallerConfiguration).
    /// </summary>
    public interface IAccessMsiInstallationLogsConfig
    {
    }
}
