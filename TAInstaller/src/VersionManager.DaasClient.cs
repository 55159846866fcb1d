/*
 * Downloads, verifies and installs the TM client MSI for VersionManager, and records the outcome
 * both through _updatePolicy on InstallTMResult and through flags on the shared
 * PelroraOutputWriteDecision singleton. DownloadAndInstallDaasClient stops early when the TM or
 * watchdog service is marked for deletion or AutoUpdate is off. Otherwise it builds a downloader
 * from the version catalog, restores the installed version, downloads the MSI unless it is already
 * present, and checks its signature. It then runs the MSI with the enroll config file moved aside.
 * On success it writes registry entries and removes backups; on failure it restarts dependent
 * services. The file also keeps the TA and TM installing versions and loads the manifest from a
 * local file or the embedded copy.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Interfaces;
using TAInstaller.Model;
using TAInstaller.Ring;
using TAInstaller.Util;
using VersionCatalogLib;
using ThreadState = System.Threading.ThreadState;

namespace TAInstaller
{
    public partial class VersionManager
    {
        #region Private Methods

        #region InstallationMethods
        /// <summary>
        /// Downloads and install DaaS Client from cloud using command line MsiExec.exe
        /// </summary>
        void DownloadAndInstallDaasClient(ref int iRetryAttempts, string callerMRUIdentity, VersionCatalogLib.VersionCatalogUtils tmCatalogUtils, bool is_firstVersion, bool ShowUI)
        {
            // Caches the singleton in the outputWriteDecision field; the rest of this method still
            // reaches the same instance by calling GetPelroraOutputWriteDecisionInstance each
            // time.
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
            string currentInstalledTmVer = GetCurrentTMVersion().ToString();
            // If the installed version string cannot be parsed, the version falls back to new
            // Version(), which prints as "0.0". It is used here only in the restore-failure
            // messages.
            bool isParse = Version.TryParse(currentInstalledTmVer, out Version currentInstalledVersion);
            if (!isParse)
            {
                currentInstalledVersion = new Version();
            }
            string downloadLocation;
            IMsiDownloadAndValidator binariesDownloaderInstance;

            // When both services are marked for deletion, the watchdog message is the one
            // reported, because it is tested first.
            if (ServiceStatus.GetMFDStatusTM || ServiceStatus.GetMFDStatusWD)
            {
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMInitialEvent = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMComSucFailedEvent = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationFailed = true;
               
                if (ServiceStatus.GetMFDStatusWD)
                {
                    _updatePolicy(InstallTMResult, policyErrorMsg: ", Watchdog service is in mark for deletion. Installation was cancelled. ");
                    TAInstaller.Util.Log.Info("Problem executing TM Install: WatchDog Service is in Mark for deletion. Installation is Failed.");
                }
                else
                {
                    _updatePolicy(InstallTMResult, policyErrorMsg: "TM service is in mark for deletion. Installation was cancelled. ");
                    TAInstaller.Util.Log.Info("Problem executing TM Install: TM Service is in Mark for deletion. Installation is Failed.");
                }
                // The first _updatePolicy call only adds the error text. This second call marks
                // the action Completed with a Failure status and the InstallFailure code.
                _updatePolicy(InstallTMResult,
                    actionEnum: TAInstaller.Enums.ActionEnum.Completed,
                    actionStatusEnum: TAInstaller.Enums.ActionStatusEnum.Failure,
                    policyErrorCode: Convert.ToInt64(ErrorCodes.InstallFailure));
                return;
            }

            //To check that setInstaller is Enabled or not
            if (!AutoUpdate)
            {
                // This path returns without setting any output flags or updating the policy.
                TAInstaller.Util.Log.Info(string.Format("Skipping TM Install. Auto Update flag set to value - {0}", AutoUpdate));
                return;
            }

            TAInstaller.Util.Log.Info("Checking for download and installing DaaS Client from cloud");
            string outputResult;
            try
            {
                // A catalog-based downloader is created when tmCatalogUtils is supplied; otherwise
                // the factory overload without a catalog is used.
                binariesDownloaderInstance = tmCatalogUtils != null ?
                    TAInstaller.Helpers.MsiBinariesDownloaderFactoryHelper.CreateMsiBinariesDownloaderInstance(rd, tmCatalogUtils, MFDSource.TMService) :
                TAInstaller.Helpers.MsiBinariesDownloaderFactoryHelper.CreateMsiBinariesDownloaderInstance(rd, MFDSource.TMService);

                string validationResult = string.Empty;
                if (binariesDownloaderInstance != null)
                {
                    // Only the validation text is used here, and only for logging. The catalog
                    // itself is fetched again further down to build the installer file name.
                    binariesDownloaderInstance.GetValidApplicationCatalog(out validationResult);
                }
                if (!string.IsNullOrWhiteSpace(validationResult))
                {
                    TAInstaller.Util.Log.Info(validationResult);
                }
                // At this point downloadLocation is the local directory; the MSI file name is
                // appended after the download step.
                downloadLocation = binariesDownloaderInstance.GetBinariesLocalSourcePath();

                //Restore the TM version to with it's msi
                bool isSuccessfullyRestored = true;
                string backuprollbackOutput = string.Empty;
                var serviceInstallerType = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TMService);
                // Installer types other than Msi and NonMsi skip restoring and leave
                // isSuccessfullyRestored true.
                if (serviceInstallerType == InstallerType.Msi)
                {
                    isSuccessfullyRestored = MsiUtils.RestoreInstalledMsi(ClientType.TMClient, binariesDownloaderInstance as TAInstaller.Util.MsiDownloaderViaVersionCatalog, out backuprollbackOutput);
                }
                else if (serviceInstallerType == InstallerType.NonMsi)
                {
                    isSuccessfullyRestored = MsiUtils.RestoreInstalledLHAgentMSI(Constants.InstallFirstVersionManifestCatalogFiles);
                }

                TAInstaller.Util.Log.Info(string.Format("Restore process is done :: '{0}'", isSuccessfullyRestored));

                if (!isSuccessfullyRestored)
                {
                    PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMInitialEvent = true;
                    PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMComSucFailedEvent = true;
                    PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationFailed = true;
                    TAInstaller.Util.Log.Info(string.Format("Failed to restore for {0}-v{1}", serviceInstallerType, currentInstalledVersion));
                    _updatePolicy(InstallTMResult,
                                 actionEnum: TAInstaller.Enums.ActionEnum.Completed,
                                 actionStatusEnum: TAInstaller.Enums.ActionStatusEnum.Failure,
                                 policyErrorCode: Convert.ToInt64(ErrorCodes.InstallFailure),
                                 policyErrorMsg: string.Format("Failed to restore for {0}-v{1}. Additional Info: {2}", serviceInstallerType, currentInstalledVersion, backuprollbackOutput)
                    );
                    return;
                }

                //Begin Download
                if (binariesDownloaderInstance.CanDownload(downloadLocation))
                {
                    // The file is downloaded only when CanDownload reports the location as usable.
                    // Otherwise the file already there is reused, and an informational event
                    // records that choice.
                    DownloadManager.DownloadBinaryFile(binariesDownloaderInstance.GetBinariesDownloadUrl(), downloadLocation, callerMRUIdentity);
                }
                else
                {
                    string msg = "MSI binaries was found at download location; trying to use the downloaded file ...";
                    Log.Info(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.BinAlreadyDownloaded, "DownloadAndInstallDaasClient", EventLogEntryType.Information, "HPTAClient");
                }
                //End Downloading
            }
            catch (Exception ex)
            {
                // Download or setup errors set the failure flags and are rethrown without a policy
                // update, so the caller has to handle reporting.
                Log.Info("Setup File not downloaded! Error: " + ex.Message);
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationFailed = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMComSucFailedEvent = true;
                throw ex;
            }

            bool isSuccessfulSign = false;
            string output = string.Empty;
            // Builds the full MSI path from the directory and an installer name derived from the
            // catalog's AppVersion. For example, a catalog version of 2.0.1 gives
            // GetTmMsiInstallerName("2.0.1") under the download directory.
            downloadLocation = Path.Combine(downloadLocation,
                (Constants.GetTmMsiInstallerName(binariesDownloaderInstance.GetValidApplicationCatalog(out outputResult).AppVersion)));

            try
            {
                // An exception from the signature check marks the install failed, appends the
                // exception message to the policy and is rethrown.
                isSuccessfulSign = VerifySignViaHashAndCert(downloadLocation, out output, binariesDownloaderInstance);
            }
            catch (Exception ex)
            {
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationFailed = true;
                _updatePolicy(InstallTMResult, policyErrorMsg: ", " + ex.Message);
                throw ex;
            }

            // An invalid signature removes the whole directory holding the MSI, recursively, so it
            // is downloaded again next time. A failed delete is only logged.
            if (!isSuccessfulSign)
            {
                TAInstaller.Util.Log.Info(Constants.GetTmMsiInstallerName(currentInstalledTmVer) + " sign error. Exiting installation");
                try
                {
                    TAInstaller.Util.Log.Info("Deleting downloaded binaries as sign is not valid");
                    Directory.Delete(Path.GetDirectoryName(downloadLocation), true);
                }
                catch (Exception ex)
                {
                    TAInstaller.Util.Log.Info("Failed to delete binaries: " + ex.Message);
                }

                // The policy update and the failure flags happen only when InstallTMResult exists;
                // the early return happens in either case.
                if (InstallTMResult != null)
                {
                    _updatePolicy(InstallTMResult,
                                  policyErrorCode: (int)ExitCodes.Cancelled,
                                  policyErrorMsg: ", TM Sign Error: " + output + ", " + ExceptionSerializerUtils.GetEnumDescription(ExitCodes.Cancelled)
                    );
                    PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationFailed = true;
                    PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMComSucFailedEvent = true;
                }
                return;
            }
            bool is_installer_successful;
            string ret_status;
            //Start Installing process            
            try
            {
                // The enroll config is moved to the temporary name before the MSI runs and moved
                // back afterwards. The move back runs only if StartDaasClientMSIInstallation
                // returns; if it throws, the catch below runs with the file still at the temporary
                // location.
                if (IsTMUpgradeReady(currentInstalledTmVer))
                {
                    RenameIniEnrollConfig(iniEnrollConfigPath, tempEnrollConfigFile);
                    is_installer_successful = StartDaasClientMSIInstallation(downloadLocation, ref iRetryAttempts, out ret_status, ShowUI);
                    RenameIniEnrollConfig(tempEnrollConfigFile, iniEnrollConfigPath);
                }
                else
                {
                    // When the upgrade precheck fails, this status text becomes the failure detail
                    // in the policy message below.
                    is_installer_successful = false;
                    ret_status = ", TM Installation was cancelled; Critical files found missing";
                    TAInstaller.Util.Log.Info("Msg");
                }
                if (is_installer_successful)
                {
                    // Stores the product code of the newly installed TM, looked up from its fixed
                    // upgrade code, in _newtmprodcode.
                    _newtmprodcode = GetProductcodefromUpgradecode("{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}");
                    TAInstaller.Util.Log.Info("Sending jwt security token to [TM].");
                    // The null-conditional call skips sending the token when no helper instance is
                    // available.
                    JwtSecurityTokenHelper.GetIntance()?.SendToProcesses(ArgsSendToHelper.TmOnly());
                    SetTMSoftwareUpdateRegistryEntry();
                    SetTMSAutoUpdateRegistryEntry();

                    TAInstaller.Util.Log.Info("TM Update registry Entry successful");
                    // The policy operation is Added for a first version and Updated
                    // otherwise.
                    Operation operation = is_firstVersion ? Operation.Added : Operation.Updated;
                    // The success policy carries ExitCodes.Success and appends the installer's
                    // status text.
                    _updatePolicy(InstallTMResult,
                        operation: operation,
                        actionEnum: TAInstaller.Enums.ActionEnum.Completed,
                        actionStatusEnum: TAInstaller.Enums.ActionStatusEnum.Success,
                        policyErrorCode: (int)ExitCodes.Success,
                        policyErrorMsg: ", " + ret_status
                    );
                }
                else
                {
                    // Covers both a failed MSI run and a failed precheck; both report
                    // ExitCodes.Failed with ret_status as the detail.
                    PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMInitialEvent = true;
                    PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMComSucFailedEvent = true;
                    PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationFailed = true;
                    TAInstaller.Util.Log.Error("TM Update registry Entry Failed");
                    _updatePolicy(InstallTMResult,
                                 actionEnum: TAInstaller.Enums.ActionEnum.Completed,
                                 actionStatusEnum: TAInstaller.Enums.ActionStatusEnum.Failure,
                                 policyErrorCode: (int)ExitCodes.Failed,
                                 policyErrorMsg: ", " + ret_status

                    );
                }
            }
            catch (Exception ex)
            {
                // Installation exceptions set the failure flags and are rethrown; the cleanup and
                // service-restart steps below do not run.
                TAInstaller.Util.Log.Info("Error in Executing of TM: " + ex.Message);
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationFailed = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMComSucFailedEvent = true;
                throw ex;
            }
            //End Installing process

            //Delete the downloaded package
            if (is_installer_successful && InstallTMResult != null)
            {
                // Success cleanup runs only when InstallTMResult is present. A successful install
                // with no InstallTMResult falls through both branches, so nothing is cleaned up
                // and no flags change.
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMComSucFailedEvent = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMInitialEvent = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationSuccess = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMDevicesAlreadyInRing = false;

                DeleteTMGraceFile();

                RemoveBackUPProgramdataMSI(Constants.DaaSSetupLocalPath, false);
                RemoveBackUPProgramdataMSI(Constants.DaaSSetupLocalPath + "_" + currentInstalledTmVer, true);
            }
            else if (!is_installer_successful)
            {
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMInitialEvent = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMComSucFailedEvent = true;
                PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isTMInstallationFailed = true;
                // After a failed install, dependent services are started again so the machine
                // keeps running on the previous version.
                OperateOnDependentServices(StartService: true);
            }
        }

        // When updating TM, the WinHP progs that access enroll_config have a lock on it
        // TM has been coded to delete the file when renamed
        // We need to move existing file out of the WinHP process folder and rename it after updating TM
        private static void RenameIniEnrollConfig(string iniEnrollConfigPath, string tempEnrollConfigFile)
        {
            // Errors are logged and swallowed so that the installation continues. File.Move throws
            // when the destination already exists, and that case ends up here too.
            try
            {
                // A missing source file is not an error; the method then does nothing.
                if (File.Exists(iniEnrollConfigPath))
                {
                    File.Move(iniEnrollConfigPath, tempEnrollConfigFile);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error renaming enroll_config file. {0}", ex.Message);
            }
        }
        #endregion

        #region Version Methods


        /// <summary>
        /// Get the installing version of TM ring/non-ring install
        /// </summary>
        /// <returns></returns>
        public string GetRingNonRingTMInstallingVer(VersionCatalogLib.VersionCatalogUtils tmCatalogUtils)
        {
            string _tminstallingver = string.Empty;
            // Returns an empty string when no catalog is supplied.
            if (tmCatalogUtils != null)
            {
                // When the ring policy value is zero or negative, the version stored through
                // SetTMInstallingVersion is used; otherwise the catalog's AppVersion is used.
                if (rd.IsRingPolicyEnabled() <= 0)//Disabling, Ring Policy disabled
                {
                    _tminstallingver = GetTMInstallingVersion();
                }
                else
                {
                    _tminstallingver = tmCatalogUtils.GetValidApplicationCatalog().AppVersion;
                }
            }
            return _tminstallingver;
        }

        /// <summary>
        /// Sets up TAInstaller Installing Version
        /// </summary>
        /// <param name="taversion"></param>
        public void SetTAInstallingVersion(string taversion)
        {
            // Stored exactly as given, with no validation; GetTAInstallingVersion returns the same
            // value.
            _taInstallingVer = taversion;
        }

        /// <summary>
        /// Gets TAInstaller Installing Version
        /// </summary>
        /// <returns></returns>
        public string GetTAInstallingVersion()
        {
            return _taInstallingVer;
        }

        /// <summary>
        /// Sets up TM Installing Version
        /// </summary>
        /// <param name="tmversion"></param>
        public void SetTMInstallingVersion(string tmversion)
        {
            // Stored as given; GetRingNonRingTMInstallingVer returns this value when the ring
            // policy is disabled.
            _tmInstallingVer = tmversion;
        }

        /// <summary>
        /// Gets TM Installing Version
        /// </summary>
        /// <returns></returns>
        public string GetTMInstallingVersion()
        {
            return _tmInstallingVer;
        }
        #endregion Version Methods

        private void AssignManifest()
        {
            var currentDirectory = Path.GetDirectoryName(Constants.TAInstallerExecutingFullName);
            var manifestPath = Constants.MANIFEST_LOCAL_FILE_FULLNAME;
            // Refreshes the cached singleton reference before the manifest is loaded.
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();

            // A manifest file on disk takes precedence over the embedded manifest.
            if (File.Exists(manifestPath))
            {
                TAInstaller.Util.Log.Info("USING LOCAL FILE MANIFEST!");
                Manifest = Manifest.GetManifestFromFile(manifestPath);
            }
            else
            {
                Manifest = Manifest.GetEmbeddedManifest();
            }

            // ChangePaths is applied to whichever manifest was loaded, so both sources go through
            // the same path adjustment.
            Manifest.ChangePaths();
        }
        #endregion Private Methods
    }
}
