namespace VersionCatalogLib
{
    /// <summary>
    /// Holds the version-catalog text shared by every VersionCatalogUtils.
    /// </summary>
    public static class ConnectionManager
    {
        public static bool IsConnectionCreated { get; private set; }

        /// <summary>
        /// The catalog JSON, already decrypted and without its signature.
        /// </summary>
        public static string DecryptedVersionCatalog { get; private set; }

        /// <summary>
        /// Keeps the given catalog as it is, even when null or empty (VersionCatalogUtils then raises DeserializeException).
        /// </summary>
        /// <param name="versionCatalog">decrypted version-catalog JSON</param>
        public static void CreateInstance(string versionCatalog)
        {
            DecryptedVersionCatalog = versionCatalog;
            IsConnectionCreated = true;
        }
    }
}
