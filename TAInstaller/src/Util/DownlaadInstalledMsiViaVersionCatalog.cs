/*
 * Finds the version-catalog entry that matches the currently installed TA or TM client. It uses
 * that entry to build the MSI download URL, supply the expected SHA-256 hash and decide whether a
 * local copy must be downloaded again. GetValidApplicationCatalog is the shared lookup that each
 * other member calls, and its first non-null result is cached in _appCatalog for the object's
 * lifetime. Only TAService and TMService are handled; other types throw.
 */
using System;
using System.IO;
using CommonHelperLibrary.Utils;
using TAInstaller.Enums;
using TAInstaller.Interfaces;
using TAInstaller.Model;
using VersionCatalogLib;

namespace TAInstaller.Util
{
    /// <summary>
    /// Download Installed Msi Via Version Catalog
    /// </summary>
    public sealed class DownlaadInstalledMsiViaVersionCatalog : IMsiDownloadAndValidator, IMsiBinariesDownloader, IMsiBinariesValidator
    {
        readonly VersionCatalogUtils _catalogUtils;
        readonly MFDSource _appType;

        internal DownlaadInstalledMsiViaVersionCatalog(VersionCatalogUtils catalogUtils, MFDSource appType)
        {
            _catalogUtils = catalogUtils;
            _appType = appType;
        }

        /// <summary>
        /// Cached catalog entry. A null lookup result is not cached, so the next call queries the
        /// catalog again.
        /// </summary>
        private ApplicationCatalog _appCatalog;

        public Catalog Catalog { get; set; }

        public bool SetTacVersion => _appType == MFDSource.TAService;

        public ApplicationCatalog GetValidApplicationCatalog(out string res)
        {
            res = string.Empty;
            if (_appCatalog != null)
            {
                res = $"'{_appCatalog.AppName}' :: '{_appCatalog.AppVersion}' App-Catalog found.";
                return _appCatalog;
            }

            Version appVersion;
            InstallerType installerType;
            string appName;

            if (_appType == MFDSource.TAService)
            {
                // When no installed version is found, the lookup uses new Version(), whose string
                // form is '0.0'.
                if (!ServiceFactoryImpl.GetInstalledVersion(MFDSource.TAService, out appVersion, out installerType))
                {
                    appVersion = new Version();
                }
                appName = "TA-Client";
            }
            else if (_appType == MFDSource.TMService)
            {
                if (!ServiceFactoryImpl.GetInstalledVersion(MFDSource.TMService, out appVersion, out installerType))
                {
                    appVersion = new Version();
                }
                appName = "TM-Client";
            }
            else
            {
                throw new NotSupportedException($"{_appType} not supported");
            }
            _appCatalog = _catalogUtils.GetApplicationCatalogFromVer(appName, appVersion.ToString());

            return _appCatalog;
        }

        public string GetBinariesDownloadUrl()
        {
            #region SetTAC
            ApplicationCatalog catalog = GetValidApplicationCatalog(out string errMsg);
            #endregion

            if (catalog == null)
            {
                Log.Warning($"App-Catalog not found for '{_appType}'.");
                return string.Empty;
            }

            if (_appType == MFDSource.TAService)
            {
                // Example: a base of 'root/ta//' trims to 'root/ta', and version 1.2.3 gives
                // 'root/ta/Archive/1.2.3/<msi name>/1.2.3'. The TM form below is base/version/msi
                // name.
                string baseUrl = FormatUrl(_catalogUtils.GetTAClientMsiDownloadUrl());
                string msiName = Constants.GetTaMsiInstallerName(catalog.AppVersion);
                return $"{baseUrl}/Archive/{catalog.AppVersion}/{msiName}/{catalog.AppVersion}";
            }
            if (_appType == MFDSource.TMService)
            {
                string baseUrl = FormatUrl(_catalogUtils.GetTMClientDownloadUrl());
                string msiName = Constants.GetTmMsiInstallerName(catalog.AppVersion);
                return $"{baseUrl}/{catalog.AppVersion}/{msiName}";
            }
            throw new NotImplementedException($"Not supported for '{_appType}'");
        }

        public string GetSha256Hash()
        {
            ApplicationCatalog catalog = GetValidApplicationCatalog(out string errMsg);
            // errMsg holds the 'found' text on a cache hit and is empty after a fresh lookup.
            Log.Info(errMsg);

            if (catalog != null)
            {
                return catalog.Sha256Hash;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns false only when the file exists and its SHA-256 equals the catalog hash by
        /// exact, case-sensitive string comparison. A missing file, a blank catalog hash, a
        /// mismatch or any exception all request a download.
        /// </summary>
        public bool CanDownload(string filePath)
        {
            ApplicationCatalog catalog = null;
            try
            {
                var file = new FileInfo(filePath);
                if (!file.Exists)
                {
                    Log.Info($"'{file}' is not present locally..!!");
                    return true;
                }

                string hash = CryptoUtils.HashWithSha256(filePath);
                catalog = GetValidApplicationCatalog(out string errMsg);
                if (string.IsNullOrWhiteSpace(catalog?.Sha256Hash))
                {
                    return true;
                }

                if (hash == catalog?.Sha256Hash)
                {
                    Log.Info($"'{filePath}' file hash & version catalog file hash for version '{ catalog?.AppVersion}' is same avoid re-download");
                    return false;
                }
                Log.Warning($"'{filePath}' sha256-Hash is not matched with app-catalog sha256-hash of version '{ catalog?.AppVersion}', '{hash}/{ catalog?.Sha256Hash}");
                Log.Info($"Requesting to download ver '{catalog?.AppVersion}' avail in version catalog.");
            }
            catch (Exception e)
            {
                // The catalog can still be null here if the failure came before the lookup, which
                // is why these messages use ?. .
                Log.Warning($"Error while checking '{catalog?.AppName}' :: '{catalog?.AppVersion}'. Exception :: {e.Message}");
                Log.Info($"Downloading ver '{catalog?.AppVersion}' avail in config file.");
            }
            return true;
        }

        public string GetBinariesLocalSourcePath()
        {
            // Only TMService has a local source path: the MSI name inside a folder named
            // DaaSSetupLocalPath plus '_' plus the version.
            if (_appType == MFDSource.TMService)
            {
                var catalog = GetValidApplicationCatalog(out string errMsg);
                Log.Info(errMsg ?? "");
                return Path.Combine($"{Constants.DaaSSetupLocalPath}_{catalog?.AppVersion}", Constants.GetTmMsiInstallerName(catalog?.AppVersion));
            }

            throw new NotSupportedException();
        }

        string FormatUrl(string downloadUrl)
        {
            string baseUrl = downloadUrl ?? string.Empty;
            // Removes every trailing slash, so 'a/b//' becomes 'a/b', and null becomes empty; the
            // URL templates then add exactly one separator.
            while (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Remove(baseUrl.Length - 1, 1);
            }
            return baseUrl;
        }
    }
}
