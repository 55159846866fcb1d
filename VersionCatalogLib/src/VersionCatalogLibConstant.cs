using System.Collections.Generic;
namespace VersionCatalogLib
{
    public enum VersionCatalogStateEnum
    {
        /// <summary>
        /// VersionCatalogUtils provide default state
        /// </summary>
        Default = -1,
        /// <summary>
        ///  VersionCatalogUtils provide Valid application-catlog with respect to appname and appversion.
        /// </summary>
        RequestVersionFound = 100,
        /// <summary>
        /// VersionCatalogUtils provide InValid application-catlog even if request-version was found.
        /// </summary>
        RequestVersionNotFound,
        /// <summary>
        /// VersionCatalogUtils provide Expired application-catlog.
        /// </summary>
        RequestVersionExpired,
        /// <summary>
        /// VersionCatalogUtils provide Stable application-catlog or current latest VersionCatalogInfo.
        /// </summary>
        FallbackToLatest
    }

    public static class VersionCatalogLibConstant
    {
        public const string TAClient = "TA-Client";

        public const string TMClient = "TM-Client";

        public const string PluginPkgID = "Plugin-Package";

        /// <summary>
        /// Never ExpireDate be use as ExpireDate for latest version
        /// </summary>
        public const string NeverExpired = "-";
        /// <summary>
        /// Placeholder returned when no eligible version can be offered.
        /// </summary>
        public const string VersionNotFound = "0.0.0.0";
        public const string VersionCatFileName = "VersionCatalog.json";
        /// <summary>
        /// The canonical spellings that GetValidReleaseType maps input onto; only "Regular" allows
        /// fallback to the latest version.
        /// </summary>
        public static readonly IEnumerable<string> ReleaseTypes = new List<string>() { "Regular", "Fast", "Hotfix" };
        /// <summary>
        /// Order matters to no one, since ParseExact tries each pattern; "yyyyMMdd" is also the
        /// form dates are written back in.
        /// </summary>
        public static readonly string[] DateTimePatterns = new string[] { "dd-MM-yyyy", "dd/MM/yyyy", "yyyyMMdd" };
    }
}
