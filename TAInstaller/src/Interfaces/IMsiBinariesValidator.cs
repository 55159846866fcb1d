/*
 * Exposes a settable Catalog, a read-only SetTacVersion flag and a GetSha256Hash string.
 */
using TAInstaller.Model;
using VersionCatalogLib;
namespace TAInstaller.Interfaces
{
    public interface IMsiBinariesValidator
    {
        Catalog Catalog { get; set; }
        bool SetTacVersion { get;  }
        string GetSha256Hash();
    }
}
