/*
 * Plugin-package part of VersionManager: it checks prerequisites and ring state and drives
 * download and bookkeeping of the plugin package. StartPluginPkgInstallUpdate builds a downloader
 * for _pluginPkgCatalogUtils, fetches the binary when CanDownload asks for it, records the catalog
 * version being installed and, under a ring policy, updates the policy version and creates the
 * install object through rd. Its finally block runs whenever the main try is entered and raises
 * initial non-version policy events when no ring policy is enabled. The installing version and
 * InstallPluginPkgResult carry state between these steps.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using VersionCatalogLib;
using CommonHelperLibrary.Utils;
using TAInstaller.Helpers;
using TAInstaller.Util;
using TAInstaller.Model;
using TAInstaller.Ring;
using TAInstaller.Enums;
using TAInstaller.CustomException;
using TAInstaller.Interfaces;

namespace TAInstaller
{
    public partial class VersionManager
    {
        private bool CheckIfNeedVCRedistInstall()
        {
            // Starts at true, so a missing product, an unreadable version or any exception means
            // an install is needed.
            bool needVcInstall = true;
            try
            {
                MSIProductCode productcode = new MSIProductCode();
                string value;
                productcode.GetProductInfo("{65E5BD06-6392-3027-8C26-853107D3CF1A}", "VersionString", out value, true);

                // Compared component by component: "14.0.24215.1" is at or above the baseline and
                // skips the install, while "14.0.23026.0" is below it.
                System.Version vcIntalledVersion = new System.Version(value);
                System.Version baselineVersion = new System.Version("14.0.24211.0");

                if (vcIntalledVersion.CompareTo(baselineVersion) >= 0)
                {
                    needVcInstall = false;
                    Log.Info("VCRedist Minumum version already present on the system");
                }

            }
            catch (Exception e) { Log.Error("Exception in CheckIfNeedVCRedistInstall" + e.Message); }
            return needVcInstall;
        }

        /// <summary>
        /// a. kill the TAIInstallerUI process when update triggered
        /// b. UI process have to be killed before updating core binaries
        /// </summary>
        internal static void KillTaiUIProcess()
        {
            Process[] processes = Process.GetProcessesByName("TAIInstallerUI");
            if (processes.Length > 0)
            {
                // Only the first process found with this name is killed; any further instances
                // keep running.
                processes[0].Kill();
                Log.Info("TAIInstallerUI process killed");
            }
        }

        public VersionCatalogUtils GetPluginPkgVersionCatalogUtils()
        {
            return _pluginPkgCatalogUtils;
        }

        public System.Version GetCurrentPluginPkgVersion()
        {
            return GetCurrentVersion(MFDSource.PluginPkgInstaller);
        }

        public string GetPluginPkgInstallingVersion()
        {
            return _pluginPkgInstallingVer;
        }

        public void SetPluginPkgInstallingVersion(string pluginPkgversion)
        {
            _pluginPkgInstallingVer = pluginPkgversion;
        }

        private void IsPluginPkgAlreadyInRing()
        {
            try
            {
                var bridelinRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\IXVEVO\IXVEVO Touchpoint Manager", true);
                string result = string.Empty;
                if (bridelinRegKey != null)
                {
                    result = bridelinRegKey.GetValue("IsPluginPkgInRing", "").ToString();
                }
                // The stored "1" caches a positive result so later runs skip the ring check; if
                // the policy key is missing, the check still runs but nothing is stored.
                if (result != "1")
                {
                    outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                    // The flag is set only when catalog utils exist and
                    // IsCurInstalledVersionExpired returns false for Plugin-Package.
                    if (_pluginPkgCatalogUtils != null && !rd.IsCurInstalledVersionExpired("Plugin-Package", _pluginPkgCatalogUtils, true))
                    {
                        outputWriteDecision._isPluginPkgAlreadyInRing = true;
                        bridelinRegKey?.SetValue("IsPluginPkgInRing", "1", RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("IsPluginPkgAlreadyInRing() - Error occurred. " + ex.ToString());
            }

        }

        public void StartPluginPkgInstallUpdate()
        {
            // The shared manifest catalog is cleared first, even when the method returns at once
            // below.
            Manifest.Catalog = null;

            // This return comes before the try, so the finally block does not run for it.
            if (_pluginPkgCatalogUtils == null)
            {
                return;
            }

            try
            {
                Log.Info("Assigning Catalog for Plugins Package...");
                IMsiDownloadAndValidator pluginPkgDownloader = null;
                try
                {
                    if (_pluginPkgCatalogUtils != null)
                    {
                        pluginPkgDownloader = MsiBinariesDownloaderFactoryHelper.CreateMsiBinariesDownloaderInstance(rd, _pluginPkgCatalogUtils, MFDSource.PluginPkgInstaller);
                    }

                    string localFilePath = pluginPkgDownloader.GetBinariesLocalSourcePath();
                    // A download happens only when the downloader reports one is needed, and the
                    // target folder is created first so the file has somewhere to go.
                    if (pluginPkgDownloader?.CanDownload(localFilePath) ?? false)
                    {
                        var file = new FileSystemUtils(localFilePath);
                        string folder = file.FileInfo.DirectoryName;
                        if (!(FileSystemUtils.DirectoryExist(folder)))
                            FileSystemUtils.CreateDirectory(folder);
                        DownloadManager.DownloadBinaryFile(pluginPkgDownloader.GetBinariesDownloadUrl(), file, Constants.VersionManager, true, out localFilePath);
                    }
                    else
                    {
                        var message = "ppv.json was found at download location; trying to use the downloaded file ...";
                        Log.Info(message);

                        EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.BinAlreadyDownloaded, "PluginPkgInstallUpdate", EventLogEntryType.Information, "HPTAClient");
                    }
                    // Completed and Success are set after either branch; an exception in this
                    // block is only logged, leaving the result as it was.
                    InstallPluginPkgResult.Action = ActionEnum.Completed;
                    InstallPluginPkgResult.ActionStatus = ActionStatusEnum.Success;
                }
                catch (Exception ex)
                {
                    Log.Error("StartPluginPkgInstallUpdate() - Problem in assigning catalog. Installation is cancelled. " + ex.ToString());
                }
                // Without a valid catalog the ArgumentException goes to the outer catch, which
                // logs it; the finally block still runs.
                if (_pluginPkgCatalogUtils?.GetValidApplicationCatalog() == null)
                {
                    throw new ArgumentException("No valid pluginpkg-app-catalog was found");
                }
                var validCatalog = _pluginPkgCatalogUtils.GetValidApplicationCatalog();
                Log.Info("StartPluginPkgInstallUpdate() - Catalog version {0} assigned sucessfully.", validCatalog.AppVersion);
                try
                {
                    // The catalog's version text is passed through System.Version, so a malformed
                    // value is logged and the installing version stays unchanged.
                    System.Version newAppVersion = new System.Version(pluginPkgDownloader.GetValidApplicationCatalog(out _).AppVersion);
                    SetPluginPkgInstallingVersion(newAppVersion.ToString());
                }
                catch (Exception ex)
                {
                    Log.Error("StartPluginPkgInstallUpdate() - Error occurred in SetPluginPkgInstallingVersion. " + ex.ToString());
                }
                if (InstallPluginPkgResult != null)
                {
                    outputWriteDecision._isPluginPkgInstallationSuccess = true;
                }
                // Ring handling runs when IsRingPolicyEnabled returns zero or more; the grace file
                // is deleted before the policy version is compared.
                if ((outputWriteDecision._isPluginPkgInstallationSuccess) && (rd.IsRingPolicyEnabled() >= 0))
                {
                    var graceFile = new FileInfo(Constants.PluginPkgGraceFilePath);
                    graceFile.Refresh();
                    if (graceFile.Exists)
                    {
                        graceFile.Delete();
                    }
                    string currentVersion = GetCurrentPluginPkgVersion().ToString();
                    string latestPolicyPluginPkgVersion = rd.getRingPolicyPluginPkgVersion();
                    // The policy version is pinned to the installed version when the policy
                    // version has expired while the installed one is active, or when ring policy
                    // is enabled above zero with no policy version yet.
                    if ((IsPolicyVerExpiredAndInstalledVerActive("Plugin-Package", latestPolicyPluginPkgVersion)) ||
                        ((rd.IsRingPolicyEnabled() > 0) && (string.IsNullOrEmpty(latestPolicyPluginPkgVersion))))
                    {
                        latestPolicyPluginPkgVersion = currentVersion;
                        rd.SetRingPolicyPluginPkgVersion(currentVersion);
                    }
                    if (_pluginPkgCatalogUtils != null)
                    {
                        var installResult = InstallPluginPkgResult;
                        // _pluginPkgCatalogUtils goes by ref and can be replaced; installResult is
                        // a local copy of the reference, so reassigning it does not change
                        // InstallPluginPkgResult.
                        rd.CreateApplicationInstallObject("Plugin-Package",
                        ref _pluginPkgCatalogUtils, currentVersion, latestPolicyPluginPkgVersion, ref installResult, false);
                    }
                }
                return;
            }
            catch (Exception ex1)
            {
                Log.Error("StartPluginPkgInstallUpdate() - Error occurred. " + ex1.ToString());
                return;
            }
            finally
            {
                // For a failed action under an enabled ring policy with no policy version, the
                // version being installed is reported as the policy value.
                if ((rd.IsRingPolicyEnabled() > 0) && (string.IsNullOrEmpty(rd.getRingPolicyPluginPkgVersion())))
                {
                    if (InstallPluginPkgResult.ActionStatus == ActionStatusEnum.Failure)
                    {
                        InstallPluginPkgResult.PolicyValue = GetPluginPkgInstallingVersion();
                    }
                }
                // Initial non-version policy events are raised only without ring policy, when
                // _devicePolicy exists and NonVersionPolicy.cache is present in the temporary log
                // folder; each event has its own flag.
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    string non_ver_cache = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "NonVersionPolicy.cache");
                    var non_ver_cache_file = new FileSystemUtils(non_ver_cache);
                    if (_devicePolicy != null && non_ver_cache_file.FileInfo.Exists)
                    {
                        if (outputWriteDecision._isToCreateTAInitialEvent == true)
                        {
                            _devicePolicy.GenerateInitialNonVerTAPolicyEvent();
                        }
                        if (outputWriteDecision._isToCreateTMInitialEvent == true)
                        {
                            _devicePolicy.GenerateInitialNonVerTMPolicyEvent();
                        }
                        if (outputWriteDecision._isToCreatePluginPkgInitialEvent == true)
                        {
                            _devicePolicy.GenerateInitialNonVerPluginPkgPolicyEvent();
                        }
                    }
                }
            }
        }
    }
}
