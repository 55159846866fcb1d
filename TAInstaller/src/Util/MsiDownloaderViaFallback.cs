/*
 * Supplies installer download details from the fallback catalog that UpgradeHelper returns: the
 * download URL, the expected SHA-256 hash, and the local path for the installer. CanDownload
 * compares the local file's SHA-256 with the catalog hash to decide whether a fresh download is
 * needed. The catalog used for the local path is fetched once per instance and kept in
 * _appCatalog.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TAInstaller.Helpers;
using TAInstaller.Interfaces;
using TAInstaller.Model;

namespace TAInstaller.Util
{
    internal class MsiDownloaderViaFallback : IMsiDownloadAndValidator
    {
        private VersionCatalogLib.ApplicationCatalog _appCatalog;

        public MsiDownloaderViaFallback()
        {
            Log.Info("Init " + Constants.GetTmMsiInstallerName() + " install from fallback mechanism");
        }

        public Catalog Catalog { get; set; }
        public bool SetTacVersion => false;

        public string GetBinariesLocalSourcePath()
        {
            VersionCatalogLib.ApplicationCatalog validApp = GetValidApplicationCatalog(out string res);
            Log.Info(res ?? "");
            // The folder is DaaSSetupLocalPath plus an underscore and the app version, e.g.
            // version 1.2.3 gives a folder ending in _1.2.3. With no catalog the version is null
            // and the folder ends in a bare underscore.
            return Path.Combine(Constants.DaaSSetupLocalPath + "_" + validApp?.AppVersion, Constants.GetTmMsiInstallerName(validApp?.AppVersion));
        }

        /// <summary>
        /// Returns false only when the file exists and its hash equals the catalog hash; a missing
        /// file, a hash mismatch, a null catalog hash or any exception returns true.
        /// </summary>
        public bool CanDownload(string filepath)
        {
            try
            {
                FileInfo localinfo = new FileInfo(filepath);

                if (!localinfo.Exists)
                {
                    Log.Info($"'{localinfo}' is not present locally..!!");
                    return true;
                }

                string localhash = CommonHelperLibrary.Utils.CryptoUtils.HashWithSha256(filepath);
                string cloudHash = GetSha256Hash();

                if (localhash == cloudHash) return false;

                Log.Warning("'" + filepath + "' sha256-Hash is not matched, '"
                    + localhash + "/" + cloudHash);

                Log.Info("Requesting to download latest binaries.");
            }
            catch (Exception ex)
            {
                Log.Warning("Error while checking download required. Exception :: " + ex.Message);
                Log.Info("Requesting to download latest binaries.");
            }

            return true;
        }

        public string GetBinariesDownloadUrl()
        {
            return UpgradeHelper.LatestURL;
        }

        /// <summary>
        /// Calls UpgradeHelper each time rather than going through the _appCatalog cache.
        /// </summary>
        public string GetSha256Hash() => UpgradeHelper.GetFallbackCatalog()?.Sha256Hash;

        public VersionCatalogLib.ApplicationCatalog GetValidApplicationCatalog(out string res)
        {
            res = string.Empty;
            VersionCatalogLib.ApplicationCatalog fallbackCatalog = null;
            try
            {
                //In Case of upgrade the App-catalog must be received always through fallback catalog,
                //This lazy caching will create complication if One Session caches Cloud-Catalog and another fallback.
                if (this._appCatalog != null)
                {
                    fallbackCatalog = this._appCatalog;
                }
                else
                {
                    // A failed fetch leaves the cache null, so the next call tries again; the
                    // exception message is passed back through res.
                    fallbackCatalog = UpgradeHelper.GetFallbackCatalog();
                    this._appCatalog = fallbackCatalog;
                }
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }

            return fallbackCatalog;
        }
    }
}
