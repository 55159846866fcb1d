/*
 * Supplies the download URL, expected SHA-256 hash and version of the latest CASL installer from
 * configuration, and decides whether the local installer must be fetched.
 */
using System;
using CommonHelperLibrary.Utils;
using TAInstaller.Interfaces;

namespace TAInstaller.Util
{
    public class CaslMsiDownloaderViaVersionCatalog : IMsiBinariesValidator
    {
        private readonly TAIConfig _config;
        private readonly string _latestVerPath = string.Empty;
        private readonly string _latestVer = string.Empty;

        public CaslMsiDownloaderViaVersionCatalog()
        {
            _config = TAIConfig.GetInstance();
            _latestVer = _config.ReadString("caslDependency.latestVer");
            // Path into the binaries table for that version; with latestVer "1.2.3" the hash is
            // read from "caslDependency.binaries.['1.2.3'].sha256Hash".
            _latestVerPath = $"caslDependency.binaries.['{_latestVer}']";
        }

        public Model.Catalog Catalog { get; set; }
        public bool SetTacVersion => false;

        internal string GetBinariesDownloadUrl()
        {
            return _config.ReadString($"{_latestVerPath}.downloadUrl");
        }

        public string GetSha256Hash()
        {
            return _config.ReadString($"{_latestVerPath}.sha256Hash");
        }

        internal string Version()
        {
            // Version text is trimmed, and a null config value yields an empty string.
            return _latestVer?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Returns false only when the local file exists and its hash equals the configured one; a
        /// missing file, a mismatch or any error asks for a download.
        /// </summary>
        public bool CanDownload(string caslInstaller)
        {
            try
            {
                var caslInstallerFile = new System.IO.FileInfo(caslInstaller);
                if (!caslInstallerFile.Exists)
                {
                    Log.Info($"'{caslInstallerFile}' is not present locally..!!");
                    return true;
                }

                string caslInstallerShaHash = CryptoUtils.HashWithSha256(caslInstaller);
                string caslConfigShaHash = GetSha256Hash();

                // Ordinal string comparison, so the configured hash must use the same letter case
                // that CryptoUtils.HashWithSha256 produces.
                if (caslInstallerShaHash == caslConfigShaHash)
                    return false;

                Log.Warning($"'{caslInstaller}' sha256-Hash is not matched with config latest casl version '{_latestVer}' sha256-Hash, '{caslInstallerShaHash}/{caslConfigShaHash}");
                Log.Info($"Requesting to download latest casl ver '{_latestVer}' avail in config file.");
            }
            catch (Exception e)
            {
                Log.Warning($"Error while checking casl dependency download required. Exception :: {e.Message}");
                Log.Info($"Downloading latest casl ver '{_latestVer}' avail in config file.");
            }
            return true;
        }
    }
}
