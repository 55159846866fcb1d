namespace VersionCatalogLib
{
    /// <summary>
    /// One entry of VersionCatalogs in VersionCatalog.json: a released version of TA-Client, TM-Client or Plugin-Package.
    /// </summary>
    public class ApplicationCatalog
    {
        public int Index { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        /// <summary>
        /// Regular, Fast or Hotfix.
        /// </summary>
        public string ReleaseType { get; set; }

        public string ReleaseDate { get; set; }

        /// <summary>
        /// yyyyMMdd, or "-" for never expired.
        /// </summary>
        public string ExpiryDate { get; set; }

        public int? GracePeriod { get; set; }

        public int? PreExpDays { get; set; }

        public int? DaysToStableVersion { get; set; }

        public bool? IsMSISupported { get; set; }

        public string Sha256Hash { get; set; }
    }
}
