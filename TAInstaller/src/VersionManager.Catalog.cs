/*
 * Loads the version catalog, downloads the installer packages it lists, tracks grace periods for
 * ring-policy versions and runs the TA install, update or migration flow. TryLoadVersionCatalog
 * wraps LoadVersionCatalog, which fetches a cached catalog and hands its content to
 * ConnectionManager. StartInstallOrUpdate runs the pre-steps, installs CASL, assigns the catalog
 * from a downloader/validator, then updates an MSI install, migrates a non-MSI install or performs
 * a first install, depending on MSI support and the ring policy. Grace state lives in grace files
 * on disk and in flags on the shared PelroraOutputWriteDecision instance, and those flags later
 * decide which telemetry events are raised. Deployer names are added to or removed from the
 * installed application record, which is written to the registry only when the value changes.
 */
using CommonHelperLibrary.Pipe;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Hpsa;
using TAInstaller.Interfaces;
using TAInstaller.Model;
using TAInstaller.Ring;
using TAInstaller.Telemetry;
using TAInstaller.Util;
using VersionCatalogLib;

namespace TAInstaller
{
    public partial class VersionManager
    {
        #region Methods

        /// <summary>
        /// Tries the load version catalog.
        /// </summary>
        /// <returns>true or false</returns>
        private bool TryLoadVersionCatalog()
        {
            // Starts true and is cleared in either catch, so any exception from loading becomes a
            // false return instead of propagating.
            bool loadedSuccessfully = true;
            try
            {
                // Success is decided by the decrypted-content check that follows, not by this call
                // returning, because LoadVersionCatalog can return normally after a Forbidden
                // response.
                LoadVersionCatalog(Manifest.CatalogFileFromArchive, VersionCataLogFilename);
                if (string.IsNullOrEmpty(ConnectionManager.DecryptedVersionCatalog))
                {
                    // Thrown so that an empty catalog lands in the InvalidDataException handler
                    // and is logged as a load error rather than an unexpected one.
                    throw new InvalidDataException("Cannot load version catalog");
                }
            }
            catch (InvalidDataException ex)
            {
                loadedSuccessfully = false;
                Log.Error("Error while loading version-catalog. " + ex.Message);
            }
            catch (Exception ex)
            {
                loadedSuccessfully = false;
                Log.Error("Unexpected error while loading version-catalog. " + ex.Message);
            }

            return loadedSuccessfully;
        }

        /// <summary>
        /// Records which scanning components are present and their versions, then raises one
        /// service-state telemetry event. If the parent process has one of three known names and
        /// reports a file version, that version alone is the event text. Otherwise the SH service
        /// and the driver are probed separately and both versions are combined, with "NA" for any
        /// that is not installed. As a side effect, the static isParentSmarthHealth flag is set
        /// when the parent name matches.
        /// </summary>
        private static void LogSHServiceStatus()
        {
            string parentProcess = ProcessInfo.GetParentProcessName();
            string eventType = string.Empty;
            bool fileInfoLog = false;
            // String == is an ordinal, case-sensitive comparison, so a parent whose name differs
            // only in case falls through to the else branch.
            if ("hptpsmarthealth" == parentProcess || "TPCore" == parentProcess || "hpsvcsscan" == parentProcess)
            {
                isParentSmarthHealth = true;
                Log.Warning("Parent process is " + parentProcess + " :: [TRUE]");
                if (!string.IsNullOrEmpty(ProcessInfo.ParentProcessFileVersion))
                {
                    Log.Info("IXVEVO Services Scan Version is:" + ProcessInfo.ParentProcessFileVersion);
                    eventType = "IXVEVO Services Scan Version is:" + ProcessInfo.ParentProcessFileVersion;
                    fileInfoLog = true;
                }
            }
            else
            {
                Log.Warning("Parent process is IXVEVO Services Scan :: [FALSE]");
            }            
            // Reached when the parent is not a known process, or is one but reported no file
            // version; eventType is then rebuilt from scratch below.
            if (!fileInfoLog)
            {
                string sHVersion = "NA";
                if (ProcessInfo.IsSHServicePresent())
                {
                    // The return value is not used; the version is read from
                    // ParentProcessFileVersion right after, so this call is expected to set that
                    // property.
                    ProcessInfo.GetSmartHealthVersion();
                    sHVersion = ProcessInfo.ParentProcessFileVersion;
                    Log.Info("IXVEVO Services Scan SH Version is: " + sHVersion);
                }
                else
                {
                    Log.Info("IXVEVO Services Scan SH is not installed");
                }
                // Example: SH absent and driver version 1.2 gives "…SH Version is: NA, …Driver
                // Version is: 1.2". A stopped driver service is logged but does not change the
                // text.
                eventType = "IXVEVO Services Scan SH Version is: " + sHVersion;
                string tpCoreVersion = "NA";
                if (ProcessInfo.IsTPCoreInstalled())
                {
                    tpCoreVersion = ProcessInfo.GetTPCoreVersion();
                    Log.Info("IXVEVO Services Scan Driver Version is: " + tpCoreVersion);
                    if (ProcessInfo.IsTPCoreStopped())
                    {
                        Log.Info("IXVEVO Services Scan driver service is not running");
                    }
                }
                else
                {
                    Log.Info("IXVEVO Services Scan Driver is not installed");
                }

                eventType = eventType + ", IXVEVO Services Scan Driver Version is: " + tpCoreVersion;

            }
            // Generate telemetry event for good.
            LogServiceStateEvents(MFDSource.TMService, eventType);
        }

        /// <summary>
        /// Copies the downloader's catalog into the manifest, optionally records its application
        /// version as the TA installing version, and rewrites the catalog paths to the local
        /// version folder.
        /// </summary>
        public void AssignCatalog(bool updateProxyInfo,IMsiBinariesValidator bDownloader=null)
        {
            // The parameter has a default of null, but null is rejected here, so every caller has
            // to pass a downloader.
            if (bDownloader == null)
            {
                throw new ArgumentNullException("parameter 'bDownloader' cannot be Null");
            }

            this.Manifest.Catalog = bDownloader.Catalog;
            // The installing version is recorded only when the downloader asks for it and a
            // catalog was obtained.
            if (bDownloader.SetTacVersion && Manifest.Catalog != null)
            {
                SetTAInstallingVersion(this.Manifest.Catalog.ApplicationVersion);
            }

            // The catalog's paths are pointed at LocalCatalogApplicationVersionPath whether or not
            // the version was recorded above.
            this.Manifest.Catalog.ChangePaths(LocalCatalogApplicationVersionPath);
        }

        /// <summary>
        /// This API returns the initialized instance of TM Catalog Utils
        /// </summary>
        public VersionCatalogUtils GetTMVersionCatalogUtils()
        {
            return _tmCatalogUtils;
        }

        /// <summary>
        /// This API returns the initialized instance of TA Catalog Utils
        /// </summary>
        public VersionCatalogUtils GetTAVersionCatalogUtils()
        {
            // Can be null; StartInstallOrUpdate checks the same field for null before using it.
            return _taCatalogUtils;
        }

        /// <summary>
        /// Verifies whether Touchmonitor, Touchanalytics and Plugin Package version has the Ring policy applied and the grace days period for the matched version is not over
        /// </summary>
        /// <param name="versionSetInPolicy">to check for '--version' set in the ring policy for the apps i.e., Touchmonitor, TA and Plugin Package </param>
        /// <param name="appName">the app name to check in the policy file i.e., TA or Touchmonitor or Plugin Package</param>
        private bool IsTMTAPluginPkgRingPolicyApplied(ref VersionCatalogUtils tmTaPluginPkgCatalogUtils, RingDeployment rd, string versionSetInPolicy, string appName)
        {
            // Each branch needs a non-empty policy version and an exact app name; any other name,
            // or an empty version, falls through to return false. For TM-Client the result is
            // exactly the grace-period answer.
            if (!string.IsNullOrEmpty(versionSetInPolicy) && !string.IsNullOrEmpty(appName) && appName == "TM-Client")
            {
                try
                {
                    if(IsGracePeriodDaysNotOver(ref tmTaPluginPkgCatalogUtils, rd, Constants.TMGraceFilePath, appName))
                    {
                        return true;
                    }
                }
                catch (DeserializeException deserializeEx)
                {
                    // Rebuilding the exception keeps its type, so callers can still catch
                    // DeserializeException specifically.
                    throw new DeserializeException(deserializeEx.Message);
                }
            }
            else if (!string.IsNullOrEmpty(versionSetInPolicy) && !string.IsNullOrEmpty(appName) && appName == "TA-Client") 
            {
                try 
                {
                    // For TA-Client the grace answer only sets RerunTACoreSpecialCase. The return
                    // value depends on whether the catalog utils reference is still non-null after
                    // the call, because the ref parameter lets the grace check replace it.
                    if (IsGracePeriodDaysNotOver(ref tmTaPluginPkgCatalogUtils, rd, Constants.TAGraceFilePath, appName)) 
                    {
                        RerunTACoreSpecialCase = true;
                    }
                    if (tmTaPluginPkgCatalogUtils != null)
                    {
                        return true;
                    }
                }
                catch (DeserializeException deserializeEx)
                {
                    throw new DeserializeException(deserializeEx.Message);
                }
            } 
            else if (!string.IsNullOrEmpty(versionSetInPolicy) && !string.IsNullOrEmpty(appName) && appName == "Plugin-Package")
            {
                try
                {
                    // For Plugin-Package the grace result is discarded. The call is kept for the
                    // grace file and the outputWriteDecision flags it sets, and the return value
                    // again depends on the utils reference still being non-null.
                    IsGracePeriodDaysNotOver(ref tmTaPluginPkgCatalogUtils, rd, Constants.PluginPkgGraceFilePath, appName);
                    if (tmTaPluginPkgCatalogUtils != null)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a cached download of the catalog at downloadUrl combined with "v2" and the file
        /// name, keyed by a content-hash tag, then refreshes it and passes its content to
        /// ConnectionManager.CreateInstance. A Forbidden web response is recorded in
        /// InstallTAIResult and swallowed. Other web errors propagate unchanged. Any other
        /// exception is recorded, registered as a failure and rethrown.
        /// </summary>
        private void LoadVersionCatalog(string downloadUrl, string versionCatalogFile)
        {
            CacheFile file = null;
            try
            {
                // UseMRU is taken from Constants.DownloadVersionCatalog; the CacheFile stores its
                // copy under CACHED_VERSIONFILE_PATH.
                file = new CacheFile(CACHED_VERSIONFILE_PATH, Path.Combine(downloadUrl, "v2", versionCatalogFile), "vc-contenthash-v1") { UseMRU = Constants.DownloadVersionCatalog };
                file.UpdateLoadFile();
                // An unavailable or empty file becomes an exception. The cache's last recorded
                // exception is preferred, so a WebException from the download reaches the
                // WebException handler below.
                if (!file.IsAvailable || string.IsNullOrEmpty(file.Content))
                {
                    throw file.GetLastException ?? new Exception("Version catalog is not available");
                }
            }
            catch (WebException e)
            {
                // Response is null when no HTTP response arrived, as on a connection failure;
                // StatusCode is then null and the exception is rethrown.
                HttpWebResponse response = e?.Response as HttpWebResponse;
                if (response?.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    InstallTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Failed);
                    string prefix = "Forbidden error received during DownloadVersionCatalog";
                    // Messages accumulate: with an existing message "A" the result is "A,
                    // Forbidden error received during DownloadVersionCatalog, <msg>"; with none,
                    // it starts at the prefix.
                    InstallTAIResult.PolicyErrorMsg = string.IsNullOrWhiteSpace(InstallTAIResult.PolicyErrorMsg) ? prefix + ", " + e.Message : InstallTAIResult.PolicyErrorMsg + ", " + prefix + ", " + e.Message;
                }
                else
                {
                    // Thrown from inside a catch, so the general Exception handler below does not
                    // see it, and nothing is recorded in InstallTAIResult for this case.
                    throw e;
                }
            }
            catch (Exception ex)
            {
                InstallTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Failed);
                string prefix = "Exception received during DownloadVersionCatalog";
                InstallTAIResult.PolicyErrorMsg = string.IsNullOrWhiteSpace(InstallTAIResult.PolicyErrorMsg) ? prefix + ", " + ex.Message : InstallTAIResult.PolicyErrorMsg + ", " + prefix + ", " + ex.Message;

                // Registers the failure as VersionCatalogWithoutSignature before the rethrow,
                // whatever the exception type was.
                InitFailureExceptionObject(ex, ErrorCodes.VersionCatalogWithoutSignature, false);
                throw ex;
            }


            // After a swallowed Forbidden error, execution still reaches here with whatever
            // content the cache file holds.
            ConnectionManager.CreateInstance(file?.Content);
            
        }

        /// <summary>
        /// This method verifies whether the user has updated the system time and trying to work around the 60 days grace period policy immediately after the first time installer installation.
        /// Common method for TM and TA
        /// </summary>
        private bool IsGracePeriodDaysNotOver(ref VersionCatalogUtils tmtaCatalogUtils, RingDeployment rd, string graceFilename, string appName)
        {
            try
            {
                // When the policy names a version that the utils found and validated, that version
                // takes precedence over ring info. The method then returns false without touching
                // grace files or flags.
                if (tmtaCatalogUtils.IsPolicyVersionFound() && tmtaCatalogUtils.IsValidVersion) //to have this check: if the ring policy has both version and ring info, first preference should be given to version. i.e., if specific version is given and matches TA will be installed irrespective of ring info in the policy
                {
                    return false;
                }

                bool isGracePolicyApplied = false;
                // Flags set further down go on this shared instance and are read later when
                // deciding which events to create.
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                ApplicationCatalog matchedVersionCatalog = null;
                // Each app name looks up the catalog entry for its currently tracked version; an
                // unknown name leaves matchedVersionCatalog null.
                if (appName == "TM-Client")
                {
                    matchedVersionCatalog = rd.GetValidVersionAppCatalog(ref tmtaCatalogUtils, _currentTMVersion.ToString());
                }
                else if (appName == "TA-Client")
                {
                    matchedVersionCatalog = rd.GetValidVersionAppCatalog(ref tmtaCatalogUtils, _currentTAVersion.ToString());
                }
                else if (appName == "Plugin-Package")
                {
                    matchedVersionCatalog = rd.GetValidVersionAppCatalog(ref tmtaCatalogUtils, _currentPluginPkgVersion.ToString());
                }

                DateTime expiryDateFromCatalogAppVersion;
                // The parse result is ignored. A null or malformed expiry leaves the value at
                // DateTime.MinValue, and AssumeLocal treats a parsed date as local midnight.
                DateTime.TryParseExact(matchedVersionCatalog?.ExpiryDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out expiryDateFromCatalogAppVersion);

                //If grace file is present
                FileInfo graceFileAlreadyPresent = new FileInfo(graceFilename);
                if (graceFileAlreadyPresent.Exists)
                {
                    // The matched entry's own grace period wins; only when no entry matched does
                    // the utils' upgrade grace period apply.
                    int gracePeriodInDays = matchedVersionCatalog?.GracePeriod ?? tmtaCatalogUtils.GetUpgradationGracePeriodInDays();
                    DateTime currentDate = DateTime.Now.Date;

                    // With expiry E and grace G days: a date after E+G sets the expired flag and
                    // returns false; a date after E but within E+G sets the in-grace flag and
                    // returns true; a date on or before E sets nothing and returns false. Example:
                    // with G = 10, E+5 is in grace and E+11 is expired. When no entry matched, E
                    // is MinValue, so any current date is expired.
                    if (currentDate > expiryDateFromCatalogAppVersion.AddDays(gracePeriodInDays))
                    {
                        if (appName == "TM-Client")
                        {
                            outputWriteDecision._isTMGraceExpiredAndInstallingLatest = true;
                        }
                        if (appName == "TA-Client")
                        {
                            outputWriteDecision._isTAGraceExpiredAndInstallingLatest = true;
                        }
                        if (appName == "Plugin-Package")
                        {
                            outputWriteDecision._isPluginPkgGraceExpiredAndInstallingLatest = true;
                        }
                        isGracePolicyApplied = false;
                    }
                    else if (currentDate > expiryDateFromCatalogAppVersion)
                    {
                        isGracePolicyApplied = true;
                        if (appName == "TM-Client")
                        {
                            outputWriteDecision._isTMInGrace = true;
                        }
                        else if (appName == "TA-Client")
                        {
                            outputWriteDecision._isTAInGrace = true;
                        }
                        else if (appName == "Plugin-Package")
                        {
                            outputWriteDecision._isPluginPkgInGrace = true;
                        }
                    }
                }
                else
                {
                    // First run without a grace file: a missing expiry is replaced by today, the
                    // file is written, the grace-started flag is set and true is returned.
                    if (expiryDateFromCatalogAppVersion == DateTime.MinValue)
                    {
                        expiryDateFromCatalogAppVersion = DateTime.Now.Date;
                    }

                    // Stores the day before expiry in yyyyMMdd form; this method only checks
                    // whether the file exists and never reads the stored date back.
                    System.IO.File.WriteAllText(graceFilename, expiryDateFromCatalogAppVersion.AddDays(-1).ToString("yyyyMMdd"));

                    if (appName == "TM-Client")
                    {
                        outputWriteDecision._isTMGraceStarted = true;
                    }
                    else if (appName == "TA-Client")
                    {
                        outputWriteDecision._isTAGraceStarted = true;
                    }
                    else if (appName == "Plugin-Package")
                    {
                        outputWriteDecision._isPluginPkgGraceStarted = true;
                    }
                    isGracePolicyApplied = true;

                }
                return isGracePolicyApplied;
            }
            catch (DeserializeException deserializeEx)
            {
                throw new DeserializeException(deserializeEx.Message);
            }
        }

        
        /// <summary>
        /// Walks the catalog file list looking for the TA MSI. Only that entry is downloaded, and
        /// the loop stops at it. Its local path, with the catalog application version appended to a
        /// fixed folder identifier, is returned through tacmsiName. Every earlier entry only prints
        /// a progress dot.
        /// </summary>
        private void DownloadCatalogFiles(List<CatalogFile> lstFiles,MsiDownloaderViaVersionCatalog validater, string callerMRUIdentity, ref string tacmsiName, bool updateProxyInfo = true)
        {
            // Returns with tacmsiName unchanged, which MigrateTACtoMSI treats as the MSI not being
            // available.
            if (lstFiles == null || lstFiles.Count == 0)
            {
                return;
            }

            try
            {
                string message = "Downloading files from Catalog";
                Log.Info(message);
                foreach (CatalogFile file in lstFiles)
                {
                    if (Constants.EqualsTaMsiInstallerName(file.Name))
                    {
                        tacmsiName = file.LocalSourceFullName;
                        // The returned path and LocalSourceLocation get the same "_<version>"
                        // suffix, so the validator check, the download target and the later
                        // install path all point at one folder. Example: version 5.1 turns
                        // "…\{id}\x.msi" into "…\{id}_5.1\x.msi".
                        tacmsiName = tacmsiName.Replace("{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}", "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}_" + Manifest.Catalog.ApplicationVersion);
                        file.LocalSourceLocation = file.LocalSourceLocation.Replace("{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}", "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}_" + Manifest.Catalog.ApplicationVersion);
                        // When the validator refuses the download, the file is taken to be already
                        // present: the method logs, writes an event entry and stops without
                        // downloading.
                        if (!validater.CanDownload(Path.Combine(file.LocalSourceLocation, Path.GetFileName(file.SourceFullName))))
                        {
                            string reasonText = "MSI binaries was found at download location; Using downloaded file ...," +
                                                "Skip downloading file from " + file.SourceFullName;
                            Log.Info(reasonText);
                            EventLogUtils.WriteEntryInEvents(reasonText, EventLogEntryType.Information, WindowsEventCodes.BinAlreadyDownloaded,
                           "DownloadCatalogFiles", EventLogEntryType.Information, "HPTAClient");
                            break;

                        }
                        Log.Info("Downloading from '" + file.SourceFullName + "'....");
                        DownloadManager.DownloadCompressedFile(file.SourceFullName, file.LocalSourceLocation, callerMRUIdentity, updateProxyInfo);
                        break;
                    }
                    Console.Write(".");
                    // Cleared after the first non-matching entry, so the proxy update flag reaches
                    // the download only when the MSI comes first in the list. Example: MSI third
                    // in the list means the download is called with false.
                    if (updateProxyInfo)
                    {
                        updateProxyInfo = false;
                    }
                }
                Log.Info("All files downloaded.");
            }
            catch (Exception ex)
            {
                Log.Error("Error downloading files. {0}", ex.Message);
                // The failure is registered as DownloadFailure, and the bare throw keeps the
                // original stack.
                InitFailureExceptionObject(ex, ErrorCodes.DownloadFailure, false);
                throw;
            }
        }

        /// <summary>
        /// Same walk as DownloadCatalogFiles, but it matches the dependencies MSI by exact,
        /// case-sensitive name and downloads it into the folder that contains caslInstaller. A
        /// missing entry leaves nothing downloaded and no error raised.
        /// </summary>
        private void DownloadCASLMSI(List<CatalogFile> lstFiles, string callerMRUIdentity, string caslInstaller, bool updateProxyInfo = true)
        {
            if (lstFiles == null || lstFiles.Count == 0)
            {
                return;
            }

            try
            {
                Log.Info("Downloading HPInsightsAnalyticsDependencies.msi file from Catalog");
                foreach (CatalogFile file in lstFiles)
                {
                    if (file.Name.Equals("HPInsightsAnalyticsDependencies.msi")) {
                        DownloadManager.DownloadCompressedFile(file.SourceFullName, Path.GetDirectoryName(caslInstaller), callerMRUIdentity, updateProxyInfo);
                        break;
                    }
                    Console.Write(".");
                    if (updateProxyInfo)
                    {
                        updateProxyInfo = false;
                    }
                }
                Log.Info("All files downloaded.");
            }
            catch (Exception ex)
            {
                Log.Error("Error downloading files. {0}", ex.Message);
                InitFailureExceptionObject(ex, ErrorCodes.DownloadFailure, false);
                throw;
            }
        }

      
        /// <summary>
        /// Removes the deployer from the installed record found by application code. The registry
        /// is written only when the Deployers string actually changed, so removing an absent name
        /// causes no write. Errors are logged and swallowed.
        /// </summary>
        internal void RemoveDeployer(string deployer)
        {
            try
            {
                var installedOrPartiallyInstalled = TAApplication.GetApplicationInstalled(Manifest.ApplicationCode);
                if (installedOrPartiallyInstalled == null)
                {
                    Log.Info("Cannot remove deployer. No application is installed");
                    return;
                }
                var currentValue = installedOrPartiallyInstalled.Deployers;
                installedOrPartiallyInstalled.RemoveDeployer(deployer);
                var newValue = installedOrPartiallyInstalled.Deployers;
                if (!string.Equals(currentValue, newValue))
                {
                    Log.Info("Updating deployer value remove::[" + deployer + "] -> Value::[" + installedOrPartiallyInstalled.Deployers + "]");
                    installedOrPartiallyInstalled.UpdateDeployerInWindowsRegistry();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error removing deployer. " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors RemoveDeployer. When the Deployers string is unchanged after the add, no
        /// registry write happens. No installed record, or any error, leaves the registry untouched
        /// and the caller uninformed.
        /// </summary>
        internal void AddDeployer(string deployer)
        {
            try
            {
                var installedOrPartiallyInstalled = TAApplication.GetApplicationInstalled(Manifest.ApplicationCode);
                if (installedOrPartiallyInstalled == null)
                {
                    Log.Info("Cannot update deployer. No application is installed");
                    return;
                }
                var currentValue = installedOrPartiallyInstalled.Deployers;
                installedOrPartiallyInstalled.AddDeployer(deployer);
                var newValue = installedOrPartiallyInstalled.Deployers;

                if (!string.Equals(currentValue, newValue))
                {
                    Log.Info("Updating deployer value add::[" + deployer + "] -> Value::[" + installedOrPartiallyInstalled.Deployers + "]");
                    installedOrPartiallyInstalled.UpdateDeployerInWindowsRegistry();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error updating deployer. " + ex.Message);
            }
        }
        internal void UpdateDeployerForInstallState()
        {
            // No-op and disabled states leave deployers as they are. Otherwise the state's
            // permission for Components.Deployer decides whether the TPM deployer name is added or
            // removed.
            if(InstallState.CurrentState.IsNoOp|| InstallState.CurrentState.Disabled)
            {
                Log.Info("Not updating deployers");
                return;
            }
            if (InstallState.CurrentState.Allows(Components.Deployer))
            {
                AddDeployer(Constants.DeployerTPMName);
            }
            else
            {
                RemoveDeployer(Constants.DeployerTPMName);
            }
        }

        /// <summary>
        /// Runs two gates in order, elevation and then the single-instance check. A failure is
        /// registered as ExecutingPreStepsFailure and rethrown to the caller.
        /// </summary>
        public void ExecutePreSteps()
        {
            try
            {
                //Verify elevated privileges
                if (!ElevatedProcessVerifier.IsProcessElevated(Process.GetCurrentProcess()))
                {
                    throw new Exception("Installer is not running with elevated privileges.");
                }

                if (IsRunningInstaller())
                {
                    throw new Exception("Installer is already running.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem executing preparation steps. {0}", ex.Message);
                InitFailureExceptionObject(ex, ErrorCodes.ExecutingPreStepsFailure, false);
                throw;
            }

        }

        public void StartInstallOrUpdate(string deployerName, bool reRunApplication, string arguments, string caslArg, bool updateProxyInfo, out string errorMsg, out bool appInstalledorUpdate, out bool ignorePolicyResult)
        {
            // All outputs are set up front so the early return below still leaves them defined.
            errorMsg = string.Empty;
            appInstalledorUpdate = false;
            ignorePolicyResult = false; //Based on InstallerFrameworK decision, this property value will be overwritten in HandleRunApplication API flow.

            try
            {
                ExecutePreSteps();
            }
            catch (Exception ex)
            {
                // A pre-step failure ends the call quietly: it is logged as information, written
                // to the event log and marked ignorePolicyResult, and no exception reaches the
                // caller.
                string reasonText = "Not able to StartInstallOrUpdate; Reason: " + ex.Message;
                Log.Info(reasonText);
                EventLogUtils.WriteEntryInEvents(reasonText, EventLogEntryType.Information, WindowsEventCodes.PreStepFailure,
                           "StartInstallOrUpdate", EventLogEntryType.Information, "HPTADiag");
                ignorePolicyResult = true;
                return;
            }

            try
            {
                // A CASL install failure is appended to errorMsg, for example giving ";
                // <message>", but does not stop the TA flow.
                InstallOrUpdateCASL(deployerName, caslArg);
            }
            catch (Exception ex)
            {
                errorMsg = errorMsg + "; " + ex.Message;
                Log.Error("Error installing CASL. " + ex.Message);
            }
            try
            {

                Log.Info(string.Format("[{0}] is first time install :: [{1}]", "HpTouchpointAnalyticsService", IsTACFirstInstallation));
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                
                // A TA service marked for deletion sets the initial, failure and completion event
                // flags before throwing. The outer catch appends the message again and rethrows,
                // and the finally block still runs.
                if (ServiceStatus.GetMFDStatusTA)
                {
                    Log.Info("TA Service is in Mark for deletion. Installation was cancelled");
                    outputWriteDecision._isToCreateTAInitialEvent = true;
                    outputWriteDecision._isTAInstallationFailed = true;
                    outputWriteDecision._isToCreateTAComSucFailedEvent = true;
                    errorMsg = errorMsg + "TA Service is in Mark for deletion.";
                    throw new Exception("TA Service is in Mark for deletion. ");
                }
                Log.Info("Assigning Catalog...");
                MsiDownloaderViaVersionCatalog validater = null;
                TAApplication applicationInstalled;                                

                try
                {
                
                     // The cast assumes the factory returns this concrete type; the same validator
                     // is reused later for download and signature checks.
                     validater = (MsiDownloaderViaVersionCatalog)MsiBinariesDownloaderFactoryHelper.CreateMsiBinariesDownloaderInstance(rd, _taCatalogUtils, MFDSource.TAService);                     


                    AssignCatalog(updateProxyInfo, validater);
                }
                catch (Exception ex)
                {
                    Log.Info("Problem assigning Catalog. Installation was cancelled.");
                    errorMsg = errorMsg + "Problem assigning Catalog. Installation was cancelled.";
                    // Error details are filled in only where still empty, so an earlier policy
                    // error is kept. The generic branch overwrites both code and message, and
                    // ArgumentException is rethrown before the installation-failed flag is set.
                    if (this.TAIProxyResult.PolicyErrorMsg == null)
                    {
                        this.TAIProxyResult.PolicyErrorMsg = ex.Message;
                    }
                    if (ex is InvalidDataException)
                    {
                        if (!this.TAIProxyResult.PolicyErrorCode.HasValue)
                        {
                            this.TAIProxyResult.PolicyErrorCode = Convert.ToInt32(ErrorCodes.DecompressContentError);
                        }
                    }
                    else if (ex is WebException)
                    {
                        if (!this.TAIProxyResult.PolicyErrorCode.HasValue)
                        {
                            this.TAIProxyResult.PolicyErrorCode = Convert.ToInt32(ErrorCodes.WebException);
                        }
                    }
                    else if (ex is ArgumentException)
                    {
                        throw;
                    }
                    else
                    {
                        this.TAIProxyResult.PolicyErrorCode = ex.HResult;
                        this.TAIProxyResult.PolicyErrorMsg = ex.Message;
                    }
                    outputWriteDecision._isTAInstallationFailed = true;
                    throw;
                }

                Log.Info("Catalog version {0} assigned sucessfully.", Manifest.Catalog.ApplicationVersion);

                Log.Info("Checking for existing versions installed.");
                applicationInstalled = null;

                // The TA catalog utils must exist from here on; a null raises ArgumentException,
                // which the outer catch rethrows after appending its message.
                if(_taCatalogUtils== null)
                {
                     throw new ArgumentException("No valid ta-app-catalog was found");
                }

                // The MSI path runs when the matched TA app catalog supports MSI, or when ring
                // policy is not enabled (zero or below). Otherwise only an error is logged and
                // nothing is installed.
                if (_taCatalogUtils.GetValidApplicationCatalog()?.IsMSISupported == true || rd.IsRingPolicyEnabled() <= 0)
                {
                    // Three routes: already migrated to MSI means update; an existing non-MSI
                    // install means migrate; a first installation means install, which requires a
                    // deployer name.
                    if (CheckTacMigratedToMsi(out _))
                    {
                        //TAC MSI is already reg path with upgrade code. Try to update 
                        Log.Info("A current application installed was found.");
                        applicationInstalled = TAApplication.GetMSIApplicationInstalled(_taprodcode);
                        bool ignorePolicyResult_UpdateCurrentVersion;
                        // errorMsg is replaced by the callee's output here, so text gathered
                        // earlier, such as a CASL error, is not kept.
                        appInstalledorUpdate = UpdateCurrentVersion(deployerName, out errorMsg, out ignorePolicyResult, out ignorePolicyResult_UpdateCurrentVersion, reRunApplication, arguments, caslArg, validater);
                        // A true from the callee's ignorePolicyResult is kept; only when it is
                        // false does the second output decide.
                        if (!ignorePolicyResult)
                        {
                            //Ignore 'ignorePolicyResult' is  marked True earlier in the API flow when reached. Applying gracePeriod policy should not be affected.
                            ignorePolicyResult = ignorePolicyResult_UpdateCurrentVersion;
                        }
                    }
                    else
                    {
                        if (!IsTACFirstInstallation)
                        {
                            Log.Info("A current application installed was found. Trying to Migrate to TAC MSI");

                            applicationInstalled = TAApplication.GetApplicationInstalled(Manifest.ApplicationCode);
                            appInstalledorUpdate = MigrateTACtoMSI(applicationInstalled, validater, out errorMsg, deployerName, arguments, caslArg);
                        }
                        else
                        {
                            EventType = EventType.INSTALL;

                            // A first install without a deployer name is refused with an
                            // exception.
                            if (string.IsNullOrEmpty(deployerName))
                            {
                                Log.Error("No application installed found. Please use --install --deployer <name>.");
                                throw new Exception("No application installed found for updating.");
                            }

                            applicationInstalled = null;
                             
                            appInstalledorUpdate = InstallFirstVersionorUpdate(deployerName, out errorMsg, out ignorePolicyResult, caslArg, true, validater);
                        }
                    }
                }
                else
                {
                    #region Non MSI upgrade flow
                    string msg = "Non MSI upgrade is not supported for 'TA-Client'.";
                    Log.Error(msg);
                    EventLogUtils.LogEventInBoth(msg, "StartInstallOrUpdate", WindowsEventCodes.Non_MSI_Not_Supported);
                    #endregion
                }

                try
                {
                    //Hpsa
                    if (HpsaActiveHealthIntegration.HasHpsaActiveHealthInstalled && HasDeployerHPSA(applicationInstalled, deployerName))
                    {
                        UpdateHPSAActiveHealth();
                    }
                    else
                    {
                        Log.Info("No action need for HPSA and legacy Active Health.");
                    }
                    //EndHpsa
                }
                catch (Exception ex)
                {
                    //Hpsa should not prevent TP install
                    Log.Error("Problem updating HPSA and legacy ActiveHealth. " + ex.Message);
                    InitWarningExceptionObject(ex, ErrorCodes.UpdateHPSAandLegacyActiveHealth, true);
                }
                #region Reset the grace file or create tac grace if missing
                // After a successful TA install with ring policy not negative, the TA grace file
                // is deleted so the next grace check starts over. The policy TA version is then
                // reset to the installed one when the policy version expired, or when ring policy
                // is on but holds no TA version.
                if (outputWriteDecision._isTAInstallationSuccess && rd.IsRingPolicyEnabled() >= 0)
                {
                    FileInfo graceFile = new FileInfo(Constants.TAGraceFilePath);
                    graceFile.Refresh();
                    if (graceFile.Exists)
                    {
                        graceFile.Delete();
                    }

                    string currentinstallingTAVersion = GetCurrentTAVersion().ToString();
                    string ringPolicyTAVersion = rd.getRingPolicyTAVersion();
                    if (IsPolicyVerExpiredAndInstalledVerActive("TA-Client", ringPolicyTAVersion) ||
                        (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyTAVersion())))
                    {
                        ringPolicyTAVersion = currentinstallingTAVersion;
                        rd.SetRingPolicyTAVersion(currentinstallingTAVersion);
                    }

                    if (_taCatalogUtils != null)
                    {
                        ApplicationInstallResult nextTAInstallResult = InstallTAResult;
                        // Builds the TA install result from the installed and policy versions; the
                        // ref utils may be replaced by the call.
                        nextTAInstallResult = rd.CreateApplicationInstallObject("TA-Client", ref _taCatalogUtils, currentinstallingTAVersion, ringPolicyTAVersion, ref nextTAInstallResult, false);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                errorMsg = errorMsg + "; " + ex.Message;
                throw;
            }
            finally
            {
                // When ring policy is on, holds no TA version and the install failed, the
                // installing version is recorded as the policy value so the result still carries
                // one.
                if (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyTAVersion()) && InstallTAResult.ActionStatus == ActionStatusEnum.Failure)
                {
                    //Upgradation is happening first time -no grace policy previously applied
                    //Added this to capture PolicyVersion in TA.1 in GaGal Telemetry Event in an upgradation scneario for the first time where there is no previous rimgring policy is applied 
                    InstallTAResult.PolicyValue = GetTAInstallingVersion();
                }

                // With ring policy off, the initial non-version policy events are raised only when
                // a device policy exists and NonVersionPolicy.cache is present in the temp log
                // folder; each event has its own flag.
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    #region Initial condition Pass Due to NonVersionPolicy
                    CommonHelperLibrary.Utils.FileSystemUtils policyCacheFile = new CommonHelperLibrary.Utils.FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "NonVersionPolicy.cache"));
                    if (_devicePolicy != null && policyCacheFile.FileInfo.Exists)
                    {
                        if (outputWriteDecision._isToCreateTAInitialEvent)
                        {
                            _devicePolicy.GenerateInitialNonVerTAPolicyEvent();
                        }

                        if (outputWriteDecision._isToCreateTMInitialEvent)
                        {
                            _devicePolicy.GenerateInitialNonVerTMPolicyEvent();
                        }
                    }
                    #endregion
                }
            }
        }

        internal static string GetProductcodefromUpgradecode(string upgradeCode)
        {
            // Looks up the product code registered for the given MSI upgrade code through
            // MSIProductCode.
            return new MSIProductCode().GetProductcodeFromUpgradecode(upgradeCode);
            }
        /// <summary>
        /// Pre-Conditions: The existing TA installation should be non MSI. Only VersionCatalog supporting MSI versions will trigger this code. 
        /// MSI only supporting app-catalog has highest priority for Non-MSI update flow.
        /// </summary>
        private bool MigrateTACtoMSI(TAApplication applicationInstalled, MsiDownloaderViaVersionCatalog validater, out string errorMsg, string deployerName, string arguments = "", string caslArg = null)
        {
            bool retValue = false;
            errorMsg = string.Empty;
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
            string tacmsiName = string.Empty;

            // In offline mode nothing is downloaded, so tacmsiName stays empty and the
            // not-available branch below runs, returning false.
            if (!OffLineInstall)
            {
                Log.Info("Starting download Catalog Files...");
                DownloadCatalogFiles(this.Manifest.Catalog.Files, validater, Constants.InstallFirstVersionManifestCatalogFiles,ref tacmsiName);                
                Log.Info("Catalog downloaded.");
            }

            Log.Info("Installing version {0}.", Manifest.Catalog.ApplicationVersion);

            if (!string.IsNullOrEmpty(tacmsiName))
            {

                string reasonforinvalidsigning;
                // The signature is checked before anything is uninstalled. An unsigned MSI is
                // deleted and the method returns false with the old install untouched.
                bool IsMSISigned = VerifySignViaHashAndCert(tacmsiName, out reasonforinvalidsigning, validater);

                if (IsMSISigned)
                {

                    // Order matters: the old client is removed first, then a repair of the
                    // installed MSI for the application code is attempted (a failure is only
                    // logged), then the new MSI is installed.
                    UninstallOldTAC();
                    #region Repair
                    try
                    {
                        bool repairedHPTA = RepairInstalledMSI(Manifest.ApplicationCode);
                        Log.Info("MSI repair " + (repairedHPTA ? "Success" : "Failed"));
                    }
                    catch (Exception ex)
                    {
                        Log.Info("Failed to repair: " + ex.Message);
                    }
                    #endregion

                    // Returns true whenever the MSI install itself succeeded, even when the
                    // follow-up steps failed and a revert to the old client ran.
                    if (InstallTACMSI(tacmsiName, out errorMsg))
                    {
                        try
                        {
                                CheckTAClientSignature(Path.Combine(GetTACInstallingLocation(), "TouchpointAnalyticsClient.exe"), false);
                            InfMigration = InfUtils.DoNullDriverInstallation();
                            DataPayload.Create(this.Manifest, deployerName, EventType, EventResult.SUCCESS, "Application installed").Upload();

                            MigrateDeployersandTarOriContent(applicationInstalled, deployerName);
                            RemoveProgramFilesFolder(GetOldTACProgramfiles());
                            RemoveRegistryEntries(applicationInstalled);
                            applicationInstalled?.RemoveFromWindowsRegistry32();
                            // The product code is looked up again because migration changes the
                            // application type and version under the same upgrade code.
                            _newtaprodcode = GetProductcodefromUpgradecode(Manifest.ApplicationCode); // as part of migration - different app type string and appliaction version	
                            InstallTAResult.Action = ActionEnum.Completed;
                            InstallTAResult.ActionStatus = ActionStatusEnum.Success;
                            outputWriteDecision._isToCreateTAInitialEvent= true;
                            outputWriteDecision._isTAInstallationSuccess = true;
                            outputWriteDecision._isTADevicesAlreadyInRing = false;
                        }
                        catch (Exception ex)
                        {
                            errorMsg = errorMsg + "Migration to TAC MSI is failed. Reverting back to old installed TAClient, Error :: " + ex.Message;
                            Log.Info("Migration to TAC MSI is failed. Reverting back to old installed TAClient, Error :: " + ex.Message);
                            RevertBacktoOldTAC(applicationInstalled, deployerName, arguments, caslArg);
                        }

                        retValue = true;
                    }
                    else
                    {
                        Log.Info(errorMsg);
                        Log.Info("Migration to TAC MSI is failed. Reverting back to old installed TAClient");
                        RevertBacktoOldTAC(applicationInstalled, deployerName, arguments, caslArg);
                    }
                    // The completion event flag is set after both a successful and a failed MSI
                    // install, but not when the signature check failed.
                    outputWriteDecision._isToCreateTAComSucFailedEvent = true;

                }
                else
                {
                    Log.Error("TA MSI is not signed; found Invalid sign; deleting, " + reasonforinvalidsigning);
                    CommonHelperLibrary.Utils.FileSystemUtils.DeleteFile(tacmsiName);
                }

            }
            else
            {
                Log.Info("Unable to download TouchpointAnalyticsClient.msi from S3 or it is not available on S3");
                outputWriteDecision._isToCreateTAComSucFailedEvent = true;
            }
            return retValue;
        }
        #endregion Methods
    }
}
