/*
 * Chooses which TA client, TM client or plugin package version to install from the version
 * catalog. It exposes that version's download URL, expected SHA-256 hash and local path, plus a
 * check for whether to download again. GetValidApplicationCatalog picks an entry by the ring or
 * non-ring path, then may replace it with the minimum version the OS helper or the .NET helper
 * allows, and throws NotValidAppCatalogException when no acceptable entry exists. The result is
 * cached only after both checks pass, so every member that calls it sees the same validated entry.
 */
using System;
using System.IO;
using CommonHelperLibrary.Utils;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Interfaces;
using TAInstaller.Model;
using TAInstaller.Ring;
using VersionCatalogLib;

namespace TAInstaller.Util
{
    public sealed class MsiDownloaderViaVersionCatalog : IMsiDownloadAndValidator, IMsiBinariesDownloader, IMsiBinariesValidator
    {
        internal readonly VersionCatalogUtils _catalogUtils;
        internal readonly MFDSource _appType;
        /// <summary>
        /// Its IsRingPolicyEnabled result decides between the ring and non-ring catalog lookups.
        /// </summary>
        internal readonly RingDeployment _rDeployment;

        internal MsiDownloaderViaVersionCatalog(RingDeployment rDeployment, VersionCatalogUtils catalogUtils, MFDSource appType)
        {
            _catalogUtils = catalogUtils;
            _appType = appType;
            _rDeployment = rDeployment;
        }

        private ApplicationCatalog _appCatalog;
        /// <summary>
        /// Set only at the end of a full validation. Until then every call recomputes, even if an
        /// earlier call stored an entry and then threw.
        /// </summary>
        private bool _appCatalogValidated;
        public Catalog Catalog { get; set; }
        public bool SetTacVersion => _appType == MFDSource.TAService;

        public ApplicationCatalog GetValidApplicationCatalog(out string res)
        {
            string msg = string.Empty;
            res = string.Empty;
            if (_appCatalog != null && _appCatalogValidated)
            {
                res = $"'{_appCatalog.AppName}' :: '{_appCatalog.AppVersion}' App-Catalog found.";
                return _appCatalog;
            }


            // A result of zero or less takes the non-ring path, chosen per app type. Any positive
            // value uses the catalog's own valid-entry lookup for all app types.
            if (_rDeployment.IsRingPolicyEnabled() <= 0)
            {
                if (_appType == MFDSource.TAService)
                {
                    _appCatalog = _catalogUtils?.GetTaNonRingApplicationCatalog();
                }
                else if (_appType == MFDSource.TMService)
                {
                    // The TM lookup also fills res with its own message.
                    _appCatalog = _catalogUtils?.GetTmNonRingApplicationCatalog(out res);
                }
                else if (_appType == MFDSource.PluginPkgInstaller)
                {
                    _appCatalog = _catalogUtils?.GetPluginPkgNonRingApplicationCatalog();
                }
                else
                {
                    throw new NotImplementedException($"{_appType} is not implemented");
                }
            }
            else
            {
                _appCatalog = _catalogUtils?.GetValidApplicationCatalog();
            }

            // A null entry is returned with a message and is not cached.
            if (_appCatalog == null)
            {
                msg = "Not able to find valid app catalog for current installation";
                res = msg;
                return _appCatalog;
            }

            var osSupportedHelper = new OsSupportedApplicationHelper(TAIConfig.GetInstance());
            // If the OS helper rejects the version and nothing is installed, the request is
            // refused by exception. If the app is installed, the entry is replaced by the
            // catalog's minimum-supported version for this OS, and a missing minimum entry also
            // throws.
            if (!osSupportedHelper.CanUpgrade(_appCatalog.AppVersion, _appType))
            {
                if (!CheckApplicationIsInstalled())
                {
                    throw new NotValidAppCatalogException($"Request version to install '{_appCatalog.AppName}' :: '{_appCatalog.AppVersion}', " +
                            $"Min supported version '{(_appType == MFDSource.TAService ? osSupportedHelper.MinTaSupportedVersionForWin78 : osSupportedHelper.MinTmSupportedVersionForWin78)}' " +
                            $"for windows {(osSupportedHelper.GetOsSupported(out msg) ? msg : msg)} is not allowed");
                }

                // throwException is false here, so a missing minimum entry comes back as false and
                // is turned into the exception below with a fuller message.
                if (!CanUpdateToMinVersion(osSupportedHelper, out ApplicationCatalog minSupportedVerCatalog, false))
                {
                    throw new NotValidAppCatalogException($"Request version to upgrade '{_appCatalog.AppName}' :: '{_appCatalog.AppVersion}', " +
                            $"Min supported version '{(_appType == MFDSource.TAService ? osSupportedHelper.MinTaSupportedVersionForWin78 : osSupportedHelper.MinTmSupportedVersionForWin78)}' " +
                            $"for windows {(osSupportedHelper.GetOsSupported(out msg) ? msg : msg)} is not allowed");
                }
                _appCatalog = minSupportedVerCatalog;
            }

            var dotNetSupportedHelper = new DotNetSupportAppHelper(TAIConfig.GetInstance());
            // Runs on the entry left by the OS step. For TA and TM, a rejected version is replaced
            // by the catalog entry for the helper's minimum .NET-compatible version, or the call
            // throws when no such entry exists. PluginPkgInstaller entries pass through unchanged.
            if (!dotNetSupportedHelper.CanUpgrade(_appCatalog.AppVersion, _appType))
            {
                if (_appType == MFDSource.TAService)
                {
                    var minSupportedCatalog = _catalogUtils.GetApplicationCatalogFromVer(_appCatalog.AppName, dotNetSupportedHelper.MinTaSupportedDotNetVersion?.ToString());
                    if (minSupportedCatalog == null)
                    {
                        throw new NotValidAppCatalogException($"Request version to upgrade '{_appCatalog.AppName}' :: '{_appCatalog.AppVersion}', " +
                            $"Min DotNetFramework supported version ' {dotNetSupportedHelper.MinTaSupportedDotNetVersion}' is not allowed");
                    }
                    _appCatalog = minSupportedCatalog;
                }

                if (_appType == MFDSource.TMService)
                {
                    var minSupportedCatalog = _catalogUtils.GetApplicationCatalogFromVer(_appCatalog.AppName, dotNetSupportedHelper.MinTMSupportedDotNetVersion?.ToString());
                    if (minSupportedCatalog == null)
                    {
                        throw new NotValidAppCatalogException($"Request version to upgrade '{_appCatalog.AppName}' :: '{_appCatalog.AppVersion}', " +
                            $"Min DotNetFramework supported version ' {dotNetSupportedHelper.MinTMSupportedDotNetVersion}' is not allowed");
                    }
                    _appCatalog = minSupportedCatalog;
                }
            }
            _appCatalogValidated = true;
            return _appCatalog;

        }

        public string GetBinariesDownloadUrl()
        {
            ApplicationCatalog catalog = GetValidApplicationCatalog(out string errMsg);
            if (_appType == MFDSource.TAService)
            {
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
            if (_appType == MFDSource.PluginPkgInstaller)
            {
                string baseUrl = FormatUrl(_catalogUtils.GetPluginPkgDownloadUrl());
                return $"{baseUrl}/{catalog.AppVersion}/{Constants.PluginPkgVersionFilename}";
            }
            throw new NotImplementedException($"Not supported for '{_appType}'");
        }

        public string GetSha256Hash()
        {
            ApplicationCatalog catalog = GetValidApplicationCatalog(out string errMsg);
            // On a cache hit errMsg is the 'found' text; otherwise it is empty or the message set
            // by the lookup.
            Log.Info(errMsg);

            if (catalog != null)
            {
                return catalog.Sha256Hash;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns false only when the file exists and its SHA-256 string equals the catalog hash
        /// exactly. A missing file, a blank catalog hash, a mismatch or any exception returns true,
        /// including a NotValidAppCatalogException from validation.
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
                Log.Warning($"Error while checking '{catalog?.AppName}' :: '{catalog?.AppVersion}'. Exception :: {e.Message}");
                Log.Info($"Downloading ver '{catalog?.AppVersion}' avail in config file.");
            }
            return true;
        }
        public string GetBinariesLocalSourcePath()
        {
            if (_appType == MFDSource.TMService)
            {
                var catalog = GetValidApplicationCatalog(out string errMsg);
                Log.Info(errMsg ?? "");
                return Path.Combine($"{Constants.DaaSSetupLocalPath}_{catalog?.AppVersion}", Constants.GetTmMsiInstallerName(catalog?.AppVersion));
            }
            // The plugin package always uses one fixed cached path, whatever the catalog version
            // is.
            if (_appType == MFDSource.PluginPkgInstaller)
            {
                return Constants.CACHED_PPV_PATH;
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Looks up the catalog entry for the OS helper's minimum TA or TM version; a null minimum
        /// version is passed on as null. Returns true only when that entry exists, and hands it
        /// back through the out value.
        /// </summary>
        private bool CanUpdateToMinVersion(OsSupportedApplicationHelper osSupportedHelper, out ApplicationCatalog minSupportedVerCatalog, bool throwException)
        {
            minSupportedVerCatalog = default(ApplicationCatalog);

            if (_appType == MFDSource.TAService)
            {
                Log.Info($"Min version supported in Win7/8.0 Os for 'TA-Client' is '{osSupportedHelper.MinTaSupportedVersionForWin78}'");
                minSupportedVerCatalog = _catalogUtils.GetTaApplicationCatalogFromVer(osSupportedHelper.MinTaSupportedVersionForWin78?.ToString());
            }
            else if (_appType == MFDSource.TMService)
            {
                Log.Info($"Min version supported in Win7/8.0 Os for 'TM-Client' is '{osSupportedHelper.MinTmSupportedVersionForWin78}'");
                minSupportedVerCatalog = _catalogUtils.GetTmApplicationCatalogFromVer(osSupportedHelper.MinTmSupportedVersionForWin78?.ToString(), out string message);
            }
            else
            {
                throw new NotSupportedException($"{_appType} is not supported");
            }

            if (minSupportedVerCatalog == null)
            {
                if (throwException) throw new NotValidAppCatalogException($"No Valid min supported version found in version catalog.");
                else return false;
            }
            return true;
        }

        /// <summary>
        /// Treats the app as installed only when a version other than 0.0 is found. A failed lookup
        /// falls back to new Version(), which is 0.0, and so counts as not installed; an installed
        /// TM at 2.5.1 returns true.
        /// </summary>
        private bool CheckApplicationIsInstalled()
        {
            Version installedVersion = default(Version);
            InstallerType installerType;
            if (_appType == MFDSource.TMService)
            {
                if (!ServiceFactoryImpl.GetInstalledVersion(MFDSource.TMService, out installedVersion, out installerType))
                {
                    installedVersion = new Version();
                }
            }
            else if (_appType == MFDSource.TAService)
            {
                if (!ServiceFactoryImpl.GetInstalledVersion(MFDSource.TAService, out installedVersion, out installerType))
                {
                    installedVersion = new Version();
                }
            }
            else
            {
                throw new NotSupportedException($"'{_appType}' is not supported");
            }

            if (installedVersion != default(Version) && installedVersion != new Version())
            {
                Log.Info($"'{_appType}' installed version '{installedVersion}'");
                return true;
            }

            return false;
        }

        string FormatUrl(string downloadUrl)
        {
            string baseUrl = downloadUrl ?? string.Empty;
            // Strips every trailing slash, so 'root/ta//' becomes 'root/ta' and the URL templates
            // add exactly one separator.
            while (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Remove(baseUrl.Length - 1, 1);
            }
            return baseUrl;
        }
    }
}
