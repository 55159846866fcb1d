using System.Collections.Generic;

namespace VersionCatalogLib
{
    /// <summary>
    /// The whole of VersionCatalog.json: latest versions and download details per application, and the list of released versions.
    /// </summary>
    public class VersionCatalogInfo
    {
        public string TAClientLatestVersion { get; set; }

        public string TAClientMsiDownloadUrl { get; set; }

        public string TMClientLatestVersion { get; set; }

        public string TMClientDownloadUrl { get; set; }

        public string TMClientUpgradeCode { get; set; }

        public int TMClientRetryCount { get; set; }

        public string PluginPackageLatestVersion { get; set; }

        public string PluginPackageDownloadUrl { get; set; }

        public int UpgradationGracePeriodInDays { get; set; }

        public int VersionLifeTimeInDays { get; set; }

        public IList<ApplicationCatalog> VersionCatalogs { get; set; }
    }
}
