/*
 * GetValidApplicationCatalog returns a catalog and also a string through res; CanDownload checks a
 * file path.
 */
using VersionCatalogLib;
namespace TAInstaller.Interfaces
{
    public interface IMsiBinariesDownloader
    {
        ApplicationCatalog GetValidApplicationCatalog(out string res);
        string GetBinariesDownloadUrl();
        bool CanDownload(string filepath);
    }
}
