namespace TAInstaller.Interfaces
{
    /// <summary>
    /// Marks the classes that can tell the installed version of this program
    /// (AppInfoExtension.GetInstalledVersion).
    /// </summary>
    public interface IAppInformationHelper
    {
    }
}
