/*
 * Joins the MSI downloader and validator contracts and adds a local source path.
 */
namespace TAInstaller.Interfaces
{
    public interface IMsiDownloadAndValidator : IMsiBinariesDownloader, IMsiBinariesValidator
    {
        string GetBinariesLocalSourcePath();
    }
}
