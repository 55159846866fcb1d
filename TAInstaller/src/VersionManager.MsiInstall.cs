/*
 * Installs, updates, repairs and uninstalls the client MSI, and carries deployer and salt settings
 * from an older installation into the new one. UpdateCurrentVersion is the entry point for
 * updates. It restores the install source, compares the installed and catalog versions, and calls
 * InstallFirstVersionorUpdate. That method downloads the package, checks its hash and certificate,
 * runs it through InstallTACMSI and ExecuteTACMSI, and then migrates registry data. Several steps
 * depend on shared instance state: _taprodcode, _newtaprodcode, InfMigration, InstallTAResult and
 * outputWriteDecision. For example, _newtaprodcode is only set after a successful install, and
 * UpdateCurrentVersion reads it right after that call. Most methods log their failures and return
 * a status, but UpdateCurrentVersion and ExecutePostInstallationCommands rethrow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Management;
using TAInstaller.Interfaces;
using TAInstaller.Model;
using TAInstaller.Enums;
using TAInstaller.Ring;
using TAInstaller.Telemetry;
using TAInstaller.Util;
using CommonHelperLibrary.Utils;
using System.ServiceProcess;
using Newtonsoft.Json;
using System.Net;
using Microsoft.Win32;
using TAInstaller.Util.Recovery;
using TAInstaller.Helpers;

namespace TAInstaller
{
    /// <summary>
    /// This class might be renamed, for now it manages the updating and installing of versions.
    /// </summary>
    public partial class VersionManager
    {
        /// <summary>
        /// Copies origin and target content from the INF-based installation into the current
        /// application record and removes the fusion deployer. It acts only when InfMigration is
        /// already true, so callers must set that flag before calling it, as
        /// InstallFirstVersionorUpdate does.
        /// </summary>
        public void MigrateInfSalt(string appCode, bool isMsiInstall)
        {   //Migrating from inf installation
            if (InfMigration)
            {
                Log.Info("Migrating salt from Inf installation...");
                try
                {
                    // Both salt parts are required. If either target or origin content is empty,
                    // the method returns before touching the installed application's record.
                    TAApplication fusionSalt = TAInstaller.Util.InfUtils.GetFusionSalt();
                    if (string.IsNullOrEmpty(fusionSalt.TargetContent) || string.IsNullOrEmpty(fusionSalt.OriginContent))
                    {
                        Log.Info("Inf salt migration failed. Couldn't find old salt in inf installation");
                        return;
                    }

                    // For MSI installs, appCode is treated as an upgrade code and first resolved
                    // to a product code. Otherwise it is passed straight to the non-MSI lookup.
                    var applicationInstalled = isMsiInstall ? TAApplication.GetMSIApplicationInstalled(GetProductcodefromUpgradecode(appCode)) : TAApplication.GetApplicationInstalled(appCode);
                    applicationInstalled.SetOriginContent(fusionSalt.OriginContent);
                    applicationInstalled.SetTargetContent(fusionSalt.TargetContent);
                    // The fusion deployer is removed only after its salt has been copied, so the
                    // salt survives in the record that is written back below.
                    applicationInstalled.RemoveDeployer(Constants.DeployerFusionName);
                    // The MSI record is written with the Registry32 variant, which matches how the
                    // rest of this file stores MSI deployers.
                    if (isMsiInstall)
                        applicationInstalled.UpdateDeployerInWindowsRegistry32();
                    else
                        applicationInstalled.UpdateDeployerInWindowsRegistry();
                    Log.Info("Sucessfully migrated salt from inf installation");
                }
                catch (Exception ex)
                {
                    // Any failure, including a null application returned by either lookup, ends up
                    // here and is only logged, so migration never stops the caller.
                    Log.Error("Exception while Migrating deployers: " + ex.Message);
                }
            }
            else
                Log.Info("Inf migration flag not set; skipping migration");
        }

        //MSI to MSI Migration
        private void MigrateDeployersandTarOriContent(TAApplication applicationInstalled, string curDeployer)
        {
            // A null previous application means there is nothing to migrate. In that case the new
            // product's record is left unchanged.
            if (applicationInstalled == null)
            {
                Log.Info("MigrateDeployersandSalt::No application found");
                return;
            }

            try
            {
                //Fetching the deployers from older version
                string olddeployers = applicationInstalled.Deployers;
                string originContent = applicationInstalled.OriginContent;
                string target = applicationInstalled.TargetContent;

                // Resolves the new product from the manifest's upgrade code and stores it in
                // _taprodcode, which UpdateCurrentVersion later uses to look up the installed
                // application.
                _taprodcode = GetProductcodefromUpgradecode(Manifest.ApplicationCode);
                TAApplication newapplication = TAApplication.GetMSIApplicationInstalled(_taprodcode);
                //Adding the new deployer with the older deployer
                if (!string.IsNullOrEmpty(olddeployers))
                {
                    // Merges the current deployer into the old comma-separated list instead of
                    // replacing it, so earlier deployers stay registered on the new product.
                    olddeployers = AddDeployer(olddeployers, curDeployer);
                    newapplication.SetDeployers(olddeployers);
                }
                else
                {
                    // With no earlier deployers, the list becomes just the current deployer; an
                    // empty curDeployer is stored as is.
                    newapplication.SetDeployers(curDeployer);
                }

                //Migrate oritin and target content
                newapplication.SetOriginContent(originContent);
                newapplication.SetTargetContent(target);

                //writing into taprograf, new deployer
                newapplication.UpdateDeployerInWindowsRegistry32();
            }
            catch (Exception ex)
            {
                // Exceptions, including a null newapplication from the lookup, are logged and
                // swallowed, so a failed migration leaves the new product installed with whatever
                // was already written.
                Log.Error("Exception while Migrating deployers: " + ex.Message);
            }
        }

        //Adding new one to the old
        private String AddDeployer(string olddeployers, string curDeployer)
        {
            // Treats the list as comma-separated values and compares entries exactly, with no
            // trimming and case-sensitive matching. For example, "A,B" plus "C" gives "A,B,C", and
            // "A,B" plus "B" stays "A,B". But "A, B" plus "B" gives "A, B,B", because the split
            // entry is " B".
            try
            {
                if (string.IsNullOrEmpty(curDeployer))
                {
                    // An empty or null current deployer returns the old list unchanged, even if
                    // that list is null.
                    return olddeployers;
                }
                else
                {
                    var deployers = olddeployers.Split(',').ToList();
                    if (!deployers.Contains(curDeployer))
                    {
                        deployers.Add(curDeployer);
                    }
                    // Rejoins the list with "," and no spaces. Entries that came in with spaces
                    // keep them.
                    olddeployers = string.Join(",", deployers);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception while adding new deployer with old while migrating TAC MSI: " + ex.Message);
            }
            // On an exception, such as a null olddeployers being split, the original string is
            // returned unchanged.
            return olddeployers;
        }

        //Revert back the old TAC if new installation fails
        private void RevertBacktoOldTAC(TAApplication applicationInstalled, string deployerName, string arguments = "", string caslArg = null)
        {
            // Copies the backup folder (see GetOldTACProgramfiles) back into the install location,
            // runs the restored client's --install command, and then removes temporary installer
            // files. ExecutePostInstallationCommands rethrows on failure, so a failed restart
            // skips the cleanup and the success log.
            BackupProgramFilesFolder(GetOldTACProgramfiles(), Manifest.InstallLocation);
            ExecutePostInstallationCommands(arguments);
            DeleteInstallerTemporaryFiles();
            Log.Info("Reverted back to old installed TAClient Successfully");
        }
        private string GetOldTACProgramfiles()
        {
            // Drops the last character of the install location, normally a trailing separator, and
            // appends "_backup". For example, "C:\Apps\TA\" becomes "C:\Apps\TA_backup".
            return Manifest.InstallLocation.Remove(Manifest.InstallLocation.Length - 1, 1) + "_backup";
        }

        //Check if older version is one click or MSI
        private bool CheckTacMigratedToMsi(out string productCode)
        {
            // Looks up the product code registered under a fixed upgrade code. RepairInstalledMSI
            // maps this same code to the TA service.
            productCode = new MSIProductCode().GetProductcodeFromUpgradecode("{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}");
            // A null, empty or whitespace product code is treated as no MSI installation present.
            if (string.IsNullOrWhiteSpace(productCode))
            {
                return false;
            }
            return true;
        }

        //Version specific installation using catalog from S3, applicable for msi
        private bool InstallFirstVersionorUpdate(string deployerName, out string errorMsg, out bool ignorePolicyResult, string caslArg = null, bool is_firstversion = false, MsiDownloaderViaVersionCatalog validater = null)
        {
            // The out values and install_ret start as failure, so every early exit and every
            // caught exception reports false unless the full success path below is reached.
            ignorePolicyResult = false;
            errorMsg = "";
            bool install_ret = false;
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
            // The version captured here is the one installed before this run. It is used below to
            // name the versioned backup folder that gets deleted after success.
            string currver = GetCurrentTAVersion().ToString();
            string tacMsiFilePath = string.Empty;
            try
            {
                if (!OffLineInstall)
                {
                    Log.Info("Start downloading Touchpoint Analytics Client MSI");
                    // tacMsiFilePath is filled only by this download call through its ref
                    // argument. When OffLineInstall is set, the call is skipped and the path stays
                    // empty, which leads to the download-failure branch further down.
                    DownloadCatalogFiles(Manifest.Catalog.Files, validater, Constants.InstallFirstVersionManifestCatalogFiles, ref tacMsiFilePath, true);
                    Log.Info("TAC MSI downloaded.");
                }

                if (is_firstversion)
                {
                    Log.Info("Installing version {0}.", Manifest.Catalog.ApplicationVersion);
                }
                else
                {
                    // For an update, as opposed to a first install, the GPU client info process is
                    // stopped before msiexec runs.
                    KillGpuClientInfo();
                    Log.Info("Updating current version {0}.", Manifest.Catalog.ApplicationVersion);
                }

                if (!string.IsNullOrEmpty(tacMsiFilePath))
                {
                    string devicePolicyMsg;
                    // The package is installed only if both the SHA-256 hash from the validator
                    // and the certificate check pass. When validater is null there is no expected
                    // hash, so verification fails.
                    if (VerifySignViaHashAndCert(tacMsiFilePath, out devicePolicyMsg, validater))
                    {
                        if (InstallTACMSI(tacMsiFilePath, out errorMsg))
                        {
                            // _newtaprodcode must be set here. UpdateCurrentVersion reads it right
                            // after this method returns true to find the new product's registry
                            // record.
                            _newtaprodcode = GetProductcodefromUpgradecode(Manifest.ApplicationCode);
                            if (is_firstversion)
                            {
                                TAApplication newapplication = TAApplication.GetMSIApplicationInstalled(_newtaprodcode);
                                if (newapplication != null)
                                {
                                    Log.Info("Adding new deployer");
                                    // On a first install, no older record exists to migrate
                                    // deployers from, so the current deployer is registered
                                    // directly on the new product.
                                    newapplication.AddDeployer(deployerName);
                                    newapplication.UpdateDeployerInWindowsRegistry32();
                                    Log.Info("Deployer {0} added with success.", deployerName);
                                }
                            }
                            CheckTAClientSignature(Path.Combine(GetTACInstallingLocation(), "TouchpointAnalyticsClient.exe"), false);
                            DataPayload.Create(Manifest, deployerName, EventType, EventResult.SUCCESS, "Application installed").Upload();
                            // Deletes the "<LocalCatalogApplicationPath>_backup" folder (is_new
                            // false appends the suffix). The next call deletes "<path>_<previous
                            // version>", where is_new true means the path is used as given.
                            RemoveBackUPProgramdataMSI(Manifest.LocalCatalogApplicationPath.TrimEnd('\\'));
                            RemoveBackUPProgramdataMSI(Manifest.LocalCatalogApplicationPath.TrimEnd('\\') + "_" + currver, true);
                            // InfMigration has to be set before MigrateInfSalt runs, because that
                            // method does nothing unless this flag is true.
                            InfMigration = InfUtils.DoNullDriverInstallation();
                            InstallTAResult.Action = ActionEnum.Completed;
                            InstallTAResult.ActionStatus = ActionStatusEnum.Success;
                            outputWriteDecision._isTAInstallationSuccess = true;
                            install_ret = true;
                            // The same fixed upgrade code used elsewhere in this file is passed
                            // with isMsiInstall true, so it is resolved to a product code before
                            // the salt is written.
                            MigrateInfSalt("{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}", true);
                        }
                        else
                        {
                            Log.Info("Failed to install TA MSI");
                        }
                    }
                    else
                    {
                        // The verification message is appended to any earlier error text and then
                        // logged as an error.
                        errorMsg += "; " + devicePolicyMsg + "; Touchpoint Analytics Client is not signed by IXVEVO. Deleting and exitinginstalling ...";
                        Log.Error(errorMsg);
                        // Reads the keepFile value under HKLM\SOFTWARE\Policies. The rejected
                        // package is deleted unless that value equals "True", compared
                        // case-insensitively.
                        if (!string.Equals(RegistryUtils.ReadValue<string>(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\Policies\IXVEVO\IXVEVO Analytics"), "keepFile"), bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
                        {
                            FileSystemUtils.DeleteFile(tacMsiFilePath);
                        }
                        else
                        {
                            Log.Info("Caution: Only for debugging. Not deleting as registry set");
                        }
                    }
                }
                else
                {
                    errorMsg += "; Unable to download TouchpointAnalyticsClient.msi from S3 or it is not available on S3";
                    Log.Info(errorMsg);
                }
            }
            catch (WebException ex)
            {
                // Only network failures set ignorePolicyResult. Any other exception is recorded in
                // errorMsg but leaves it false.
                ignorePolicyResult = true;
                errorMsg += "; Exception in installing or updating TAC MSI: " + ex.Message;
                Log.Error(errorMsg);
            }
            catch (Exception ex)
            {
                errorMsg += "; Exception in installing or updating TAC MSI: " + ex.Message;
                Log.Error(errorMsg);
            }
            // These event flags are set after every outcome, success or failure, so the caller
            // always emits the initial and success/failure events.
            outputWriteDecision._isToCreateTAInitialEvent = true;
            outputWriteDecision._isToCreateTAComSucFailedEvent = true;
            outputWriteDecision._isTADevicesAlreadyInRing = false;
            return install_ret;
        }
        /// <summary>
        /// Recursively deletes the given directory if it exists. Any error, such as a locked file,
        /// is logged and not rethrown.
        /// </summary>
        private void DeleteDownloadedMSI(string src)
        {
            Log.Info("Deleting current downloaded msi as installatio is failed...");
            try
            {
                if (Directory.Exists(src))
                {
                    Log.Info("Directory Delete " + src);
                    Directory.Delete(src, true);
                    Log.Info("Temporary files deleted.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem deleting temporary files. {0}", ex.Message);
            }
        }
        /// <summary>
        /// With is_new false, the target folder is src plus "_backup", for example "C:\Data\TA"
        /// becomes "C:\Data\TA_backup". With is_new true, src itself is deleted. Missing folders
        /// are skipped without logging, and delete errors are only logged.
        /// </summary>
        private void RemoveBackUPProgramdataMSI(string src, bool is_new = false)
        {
            Log.Info("Deleting backed up temporary files.");
            try
            {
                string file = src;
                if (!is_new) { file = src + "_backup"; }
                if (Directory.Exists(file))
                {
                    Log.Info("Directory Delete " + file);
                    Directory.Delete(file, true);
                    Log.Info("Backed up Temporary files deleted.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem deleting temporary files. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Method verifies signature of file against both hash along with IXVEVO cert.
        /// </summary>
        /// <param name="filePath">File path to verify hashed signature.</param>
        /// <param name="devicePolicyMsg">Log message to the console.</param>
        /// <param name="catalog">It will provide the sha hash and signature</param>
        /// <returns>Boolean.</returns>
        private bool VerifySignViaHashAndCert(string filePath, out string devicePolicyMsg, IMsiBinariesValidator catalog = null)
        {
            // devicePolicyMsg stays empty on success and on exceptions. It is filled only when one
            // of the two checks fails.
            devicePolicyMsg = string.Empty;

            bool isHashVerified = false;
            try
            {
                FileInfo fileDetail = new FileInfo(filePath);
                Log.Info("Verifying signature via hash '" + fileDetail.Name + "'.");

                // A null catalog leads to a null hash, which takes the "No hash found" branch and
                // leaves isHashVerified false.
                string hashContent = catalog?.GetSha256Hash();
                if (!string.IsNullOrWhiteSpace(hashContent))
                {
                    string fileHash = (fileDetail.Exists) ? CryptoUtils.HashWithSha256(fileDetail.FullName) : string.Empty;
                    if (!string.IsNullOrWhiteSpace(fileHash))
                    {
                        // Hashes are compared as exact, case-sensitive strings, so the catalog
                        // value must use the same text form that CryptoUtils.HashWithSha256
                        // produces.
                        if (hashContent == fileHash)
                        {
                            Log.Info("Hash validated for '" + fileDetail.Name + "'");
                            isHashVerified = true;
                        }
                        else
                            Log.Info(string.Format("Hash not matched for '{0}', {1}/{2}, for '{3}'", fileDetail.Name, fileHash, hashContent, fileDetail));
                    }
                }
                else
                {
                    Log.Warning(string.Format("No hash found for '{0}', path '{1}'.", fileDetail.Name, fileDetail));
                }

                Log.Info("Verifying signature via cert '" + fileDetail.Name + "'.");
                // The certificate check runs even when the hash has already failed, so the message
                // below can report which of the two checks failed, or both.
                bool isCertVerified = SecurityUtils.VerifyFileSignature(fileDetail, "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw==");
                if (isHashVerified && isCertVerified)
                {
                    Log.Info("'" + fileDetail.Name + "' has valid signature & sha256-Hash");
                    return true;
                }
                else
                {
                    devicePolicyMsg = devicePolicyMsg.Trim();
                    devicePolicyMsg = devicePolicyMsg + " '" + fileDetail.Name + "'";
                    // Picks one of three suffixes. For example, with a valid certificate and a
                    // mismatched hash, the message is "'<name>' has invalid sha256-Hash".
                    if (!isCertVerified && !isHashVerified)
                    {
                        devicePolicyMsg += " has invalid signature & sha256-Hash";
                    }
                    else if (!isCertVerified)
                    {
                        devicePolicyMsg += " has invalid signature";
                    }
                    else if (!isHashVerified)
                    {
                        devicePolicyMsg += " has invalid sha256-Hash";
                    }
                    devicePolicyMsg = devicePolicyMsg.Trim();
                    Log.Warning(devicePolicyMsg);

                    // The same failure text is written to two event log sources.
                    EventLogUtils.WriteEntryInEvents(devicePolicyMsg, EventLogEntryType.Information, WindowsEventCodes.Invalid_Sha256Hash_Signature, _name, EventLogEntryType.Error, "HPTADiag");
                    EventLogUtils.WriteEntryInEvents(devicePolicyMsg, EventLogEntryType.Information, WindowsEventCodes.Invalid_Sha256Hash_Signature, _name, EventLogEntryType.Error, "BRIDELINDiag");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an invalid path passed to FileInfo, makes verification
                // fail with false.
                Log.Error("Touchpoint Analytics Client is not signed by IXVEVO. Not installing existing..." + ex.Message);
            }
            return false;
        }

        private bool InstallTACMSI(string msiPath, out string msg)
        {
            // The do/while runs at most six times: count takes the values 5, 4, 3, 2, 1 and 0
            // before reaching -1. It stops early on the first success exit code.
            int count = 5;
            int msiExitCode = -1;
            bool status = false;
            msg = string.Empty;
            string logFileCmd = null;
            MsiInstallationLogsHelper logInstance = null;
            try
            {
                try
                {
                    do
                    {
                        if (count == 5)
                        {
                            // The logs helper and the msiexec logging switch are fetched on the
                            // first pass only. logFileCmd keeps that value, so later retries pass
                            // the same log switch.
                            logInstance = MsiInstallationLogsHelper.Instance;
                            logFileCmd = count == 5 ? logInstance.GetMsiInstallationLogsCmd(MsiAppType.TacClient) : string.Empty;
                        }

                        // Each attempt runs a "/i" install and waits up to 5 retries for another
                        // msiexec session to finish before giving up with CancelledRunning.
                        msiExitCode = ExecuteTACMSI(msiPath, 1, 5, logFileCmd);
                        if (msiExitCode == Convert.ToInt32(ExitCodes.Success))
                            break;

                        count--;

                    } while (count >= 0);
                }
                catch (Exception ex)
                {
                    // The null-conditional on ex only guards string building. The event records
                    // the file path and whether the file exists, to help diagnose failures.
                    string exMsg = "Error in InstallTACMSI , Exception: " + ex?.ToString() + ", Installer file path: " + msiPath + ", File Exist: " + File.Exists(msiPath);
                    EventLogUtils.WriteEntryInEvents(exMsg, EventLogEntryType.Information, WindowsEventCodes.InstallTACMSI, "InstallTACMSI", EventLogEntryType.Information, "HPTADiag");
                    Log.Error(exMsg);
                }

                // The last exit code decides the outcome: success ends here, CancelledRunning is
                // reported without any repair attempt, and any other code goes to repair.
                if (msiExitCode == Convert.ToInt32(ExitCodes.Success))
                {
                    msg = msg + "Touchpoint Analytics Client MSI installed successfully";
                    Log.Info(msg);
                    status = true;
                }
                else if (msiExitCode == Convert.ToInt32(ExitCodes.CancelledRunning))
                {
                    msg = msg + "Another installation was found running";
                }
                else
                {
                    msg = msg + string.Format("TA-MSI Installation failed with errorcode: #{0}; ", msiExitCode);
                    if (Manifest != null)
                    {
                        // Tries the service-level force repair first. Only if that returns false
                        // does it run msiexec "/f" on the same package, with 2 waits for a busy
                        // msiexec.
                        if (!RepairInstalledMSI(Manifest.ApplicationCode))
                        {
                            int repairExitCode = ExecuteTACMSI(msiPath, 2, 2);
                            if (repairExitCode == Convert.ToInt32(ExitCodes.Success))
                            {
                                // This format includes the current msg again as {0}, so the
                                // success text repeats the earlier failure text before the repair
                                // return code.
                                msg = msg + string.Format("{0}; Repaired successfully ReturnCode: #{1}; ", msg, repairExitCode);
                                status = true;
                            }
                            else
                            {
                                msg = msg + string.Format("Repair failed with errorcode: #{0}; ", repairExitCode);
                            }
                        }
                        else
                        {
                            msg = msg + "MSI has been repaired successfully;";
                            status = true;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(msg))
                {
                    Log.Info(msg);
                    // Only failures are written to the event log. On success, msg has already been
                    // logged above.
                    if (!status)
                    {
                        EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.RepairMSI, "InstallTACMSI", EventLogEntryType.Information, "HPTADiag");
                    }
                }
            }
            finally
            {
                // The installation log result is always reported with the last install exit code,
                // whether the method returns or throws. logInstance is null only if the loop never
                // started.
                if (logInstance != null)
                    logInstance.AddInEventViewer(msiExitCode, MsiAppType.TacClient);
            }
            return status;
        }
        private static int ExecuteTACMSI(string installerFilePath, int installorrepair = 1, int retrycount = 5, string logfileCmd = null)
        {
            int exitCode = -1;
            // If msiexec is still busy after the given number of retries, the package is not
            // started and CancelledRunning is returned instead of -1.
            if (!MsiUtils.WaitForMsiExec(retrycount))
            {
                Log.Info("Another installation found running");
                return (int)ExitCodes.CancelledRunning;
            }
            try
            {
                string param = "/i ";
                // installorrepair 2 switches to "/f", which repairs. Any other value installs with
                // "/i".
                if (installorrepair == 2)
                {
                    param = "/f ";
                }
                installerFilePath = installerFilePath.Replace("/", "\\");
                // Builds, for example, /i "C:\dl\a.msi" /q ALLOWUPGRADE=1 REBOOT=ReallySuppress,
                // with forward slashes turned into backslashes first. An optional log switch is
                // appended at the end.
                string installArgs = param + "\"" + installerFilePath + "\"" + " /q ALLOWUPGRADE=1 REBOOT=ReallySuppress";
                if (!string.IsNullOrWhiteSpace(logfileCmd))
                {
                    installArgs += " " + logfileCmd;
                }
                Log.Info("TacClient msi cmd :: '" + installArgs + "'");

                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = installArgs,
                    UseShellExecute = false,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                const int msiExecWaitMinDefault = 15;
                // The wait limit comes from the "msiExecWaitMin.TAC" config value and defaults to
                // 15 minutes, which is 900000 ms.
                int msiExecWaitMin = TAIConfig.GetInstance().ReadInt("msiExecWaitMin.TAC") ?? msiExecWaitMinDefault;
                if (process.WaitForExit((int)TimeSpan.FromMinutes(msiExecWaitMin).TotalMilliseconds))
                {
                    exitCode = process.ExitCode;
                }
                else
                {
                    // On timeout the process is left running, exitCode stays -1, and the thrown
                    // exception is only logged by the catch below.
                    throw new Exception(string.Format("execute step({0}) is taking more than {1} minutes", param, msiExecWaitMin));
                }

                if (exitCode != (int)ExitCodes.Success)
                {
                    // A non-success exit is thrown only to reach the diagnostic logging in the
                    // catch. exitCode already holds the real code, and that code is what the
                    // caller receives.
                    throw new Exception(string.Format("execute step({0}) failed with #{1}", param, exitCode));
                }
            }
            catch (Exception ex)
            {
                var info = "Error executing TA MSI, Exception: " + ex + ", Installer file path: " + installerFilePath + ", File Exist: " + File.Exists(installerFilePath);
                // Every failure records the TA service state along with the exception, the file
                // path and whether the file exists.
                LogServiceStateEvents(MFDSource.TAService, info);
            }
            return exitCode;
        }

        public static void LogServiceStateEvents(MFDSource service, string info)
        {
            ServiceConstants serConstants = ServiceFactoryImpl.GetServiceContants(service);
            // If the status query throws, the status stays at its enum default of 0, which is not
            // a named ServiceControllerStatus value, so the message shows "0".
            var serviceControllerStatus = default(ServiceControllerStatus);
            try
            {
                serviceControllerStatus = ServiceStatus.GetServiceStatus(serConstants.ServiceName);
            }
            catch (Exception)
            {
                Log.Info("unable to determine service status - recording invalid state");
            }

            // A process counts as running if any process matches the service executable's name
            // without its extension. The message then reads "running" or "not running".
            bool serviceProcessRunning = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(serConstants.ServiceExeName))?.Length > 0;
            string detail = string.Format("{0} is in {1} state with process {2} running. info: {3}", serConstants.ServiceName, serviceControllerStatus, serviceProcessRunning ? "" : "not", info);
            // The same detail is written under two event sources and also logged as an error.
            EventLogUtils.WriteEntryInEvents(detail, EventLogEntryType.Information, WindowsEventCodes.ExeCuteTACMSI, "ExecuteInstallMSI", EventLogEntryType.Information, "HPTADiag");
            EventLogUtils.WriteEntryInEvents(detail, EventLogEntryType.Information, WindowsEventCodes.ExeCuteTACMSI, "ExecuteInstallMSI", EventLogEntryType.Information, "HPTAClient");
            Log.Error(detail);
        }

        private static bool RepairInstalledMSI(string upgrade_code)
        {
            AbsRecoveryMechanism msiRecovery = new MsiRecovery();

            // Only two upgrade codes are recognised: one maps to the TA service and the other to
            // the TM service. Any other code is logged and reports no repair.
            if (upgrade_code == "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}")
            {
                return msiRecovery.ForceRepairService(MFDSource.TAService);
            }
            else if (upgrade_code == "{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}")
            {
                return msiRecovery.ForceRepairService(MFDSource.TMService);
            }
            else
            {
                Log.Info("Unknown upgrade code :: '" + upgrade_code + "'");
                return false;
            }
        }

        private int UninstallMSI(string prod_code)
        {
            int exitcode = -1;
            // An empty or null product code skips msiexec and returns -1.
            if (!string.IsNullOrEmpty(prod_code))
            {
                // Waits for any running msiexec session, but the result is not checked and the
                // uninstall starts either way.
                MsiUtils.WaitForMsiExec(5);
                try
                {
                    ProcessStartInfo process = new ProcessStartInfo
                    {
                        FileName = "msiexec.exe"
                    };

                    const string install = "/x \"{0}\" /qn";
                    // Quotes are stripped before the code is wrapped in its own quotes. For
                    // example, "{ABC}" with quotes gives /x "{ABC}" /qn.
                    process.Arguments = string.Format(install, prod_code.Replace("\"", string.Empty)); //adding productcode
                    process.UseShellExecute = false;
                    process.Verb = "runas";
                    process.CreateNoWindow = true;
                    process.WindowStyle = ProcessWindowStyle.Hidden;

                    Log.Info("Starting thread to uninstall tac msi. " + process.FileName + " " + process.Arguments);
                    Process p = Process.Start(process);
                    p.WaitForExit(3 * 60 * 1000); //3 mins timeout
                    // If the process has not exited within the 3-minute wait, reading ExitCode
                    // throws InvalidOperationException. That is caught below, and -1 is returned.
                    exitcode = p.ExitCode;
                }
                catch (Exception ex)
                {
                    Log.Error("Problem uninstalling TAC MSI: {0}", ex.Message);
                }
            }
            else
            {
                Log.Error("No product is installed");
            }
            return exitcode;
        }
        private bool UpdateCurrentVersion(string deployerName, out string errorMsg, out bool ignorePolicyResult, out bool currAndInstallVerSame, bool reRunApplication = false, string arguments = "", string caslArg = null, MsiDownloaderViaVersionCatalog validater = null)
        {
            bool ret = false;
            ignorePolicyResult = false;
            errorMsg = string.Empty;
            currAndInstallVerSame = false;
            Version SystemInstalledVersion = new Version();
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
            // restoreFlag stays true when the catalog has no source base path, so restoring is
            // skipped and the upgrade continues.
            bool restoreFlag = true;

            try
            {
                if (!string.IsNullOrEmpty(Manifest.Catalog?.CatalogSourceLocationBasePath))
                {
                    // errorMsg is assigned by this out parameter. Later text is appended to
                    // whatever the restore wrote.
                    restoreFlag = MsiUtils.RestoreInstalledMsi(ClientType.TAClient, validater, out errorMsg);
                }
            }
            catch (Exception ex)
            {
                restoreFlag = false;
                Log.Error($"Error in TA install msi restore will continue execution() . {ex.Message}");
            }

            // A failed restore or an exception during restore stops the upgrade with an exception
            // thrown outside the try blocks below, so it reaches the caller without the error-code
            // handling.
            if (!restoreFlag)
            {
                errorMsg += "; install-source was not found, cannot continue with upgrade;";
                throw new Exception("install-source was not found, cannot continue with upgrade;");
            }

            try
            {
                EventType = EventType.UPDATE;

                Log.Info("Updating tac through msi...");

                //ring policy
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    InstallTAResult.Action = ActionEnum.Completed;
                    InstallTAResult.ActionStatus = ActionStatusEnum.Success;
                }

                // _taprodcode must already hold the installed product code. If no product is
                // found, the installed version stays 0.0 below.
                TAApplication applicationInstalled = TAApplication.GetMSIApplicationInstalled(_taprodcode);

                try
                {
                    if (applicationInstalled != null)
                    {
                        SystemInstalledVersion = new Version(applicationInstalled.Version);
                    }
                    // Example: catalog "2.1.0" against installed "2.0.5" runs an update. Against
                    // "2.1.0" or a higher version, nothing is installed. A malformed version
                    // string throws FormatException, which the inner catch handles.
                    if (new Version(Manifest.Catalog.ApplicationVersion) > SystemInstalledVersion)
                    {   
                        // A major version of 0 means no installed record was found, because new
                        // Version() is 0.0, so the run is treated as a first installation.
                        bool is_firstinstallation = SystemInstalledVersion.Major == 0 ? true : false;
                        ret = InstallFirstVersionorUpdate(deployerName, out errorMsg, out ignorePolicyResult, caslArg, is_firstinstallation, validater);
                        if (ret)
                        {
                            TAApplication newapplication = TAApplication.GetMSIApplicationInstalled(_newtaprodcode);
                            if (newapplication != null)
                            {
                                // After an update, the deployer is added only if it is missing.
                                // Adding it switches the event type to INSTALL for the uploaded
                                // payload.
                                if (!string.IsNullOrEmpty(deployerName) && !newapplication.HasDeployer(deployerName))
                                {
                                    EventType = EventType.INSTALL;
                                    Log.Info("Adding new deployer");
                                    newapplication.AddDeployer(deployerName);
                                    newapplication.UpdateDeployerInWindowsRegistry32();
                                    Log.Info("Deployer {0} added with success.", deployerName);
                                    DataPayload.Create(Manifest, deployerName, EventType, EventResult.SUCCESS, "Deployer added").Upload();
                                }
                                if (applicationInstalled != null)
                                {
                                    Log.Info("Updating target content and origin content from old product to new product");
                                    // Copies origin and target content from the old product's
                                    // record to the new one. The old record is removed from the
                                    // registry only after the new one has been written.
                                    newapplication.SetOriginContent(applicationInstalled.OriginContent);
                                    newapplication.SetTargetContent(applicationInstalled.TargetContent);
                                    newapplication.UpdateDeployerInWindowsRegistry32();

                                    applicationInstalled.RemoveFromWindowsRegistry32();
                                }
                            }
                            InstallTAResult.Operation = is_firstinstallation ? Operation.Added : Operation.Updated;
                        }

                    }
                    else
                    {
                        // An equal or older catalog version still returns true, with
                        // currAndInstallVerSame set so the caller can tell a skipped install from
                        // a real one.
                        currAndInstallVerSame = true;
                        errorMsg += $"Current Installed version and Installing version is same or greater than installed version. Existing installation...";
                        Log.Info($"Current Installed version and Installing version is same or greater than installed version. Existing installation...");
                        // This repair runs only when the parent is the health-scan flow. Its
                        // result affects logging only, not the return value.
                        if (isParentSmarthHealth && new MsiRecovery().RepairTAComponents())
                        {
                            Log.Info("As a part of IXVEVO Services Scan remediation, TA MSI has been repaired successfully");
                        }
                        ret = true;
                    }
                }
                catch (WebException ex)
                {
                    errorMsg += $"; Exception while updating current version msi: {ex.Message}";
                    Log.Error($"Exception while updating current version msi: {ex.Message}");
                    outputWriteDecision._isToCreateTAComSucFailedEvent = true;
                    // As in InstallFirstVersionorUpdate, only network errors set
                    // ignorePolicyResult. Both inner catches swallow the exception and return ret,
                    // which is still false.
                    ignorePolicyResult = true;
                }
                catch (Exception ex)
                {
                    errorMsg += $"; Exception while updating current version msi: {ex.Message}";
                    Log.Error($"Exception while updating current version msi: {ex.Message}");
                    outputWriteDecision._isToCreateTAComSucFailedEvent = true;
                }
            }
            catch (Exception ex)
            {
                errorMsg += $"; Error updating current version. {ex.Message}";
                Log.Error($"Error updating current version. {ex.Message}.");
                // Reached only by failures outside the inner try, such as the ring policy check or
                // the application lookup. The failure is recorded with UpdateCurrentVersionError
                // and rethrown.
                InitFailureExceptionObject(ex, ErrorCodes.UpdateCurrentVersionError);
                outputWriteDecision._isToCreateTAComSucFailedEvent = true;
                throw;
            }
            return ret;
        }

        private bool ExecutePostInstallationCommands(string arguments = "")
        {
            Log.Info("Executing application post installation commands.");
            try
            {
                // The executable path comes from the manifest. Its signature is checked, and its
                // file name must be TouchpointAnalyticsClient.exe (case-insensitive) or an
                // exception is thrown before anything runs.
                var fullAppExe = Manifest.GetFullNameApplicationExe();

                CheckTAClientSignature(fullAppExe, true);

                if (Path.GetFileName(fullAppExe).ToLower() != "TouchpointAnalyticsClient.exe".ToLower())
                {
                    throw new Exception("Unknown executable mentioned, will not invoke " + fullAppExe);
                }
                ProcessStartInfo process = new ProcessStartInfo
                {
                    FileName = fullAppExe,
                    Arguments = "--install " + arguments
                };
                Log.Info("Running application installation command: {0}", process.FileName + " " + process.Arguments);
                Process p = Process.Start(process);
                // After the main wait, the loop below polls HasExited up to six times at 50 ms
                // each, about 300 ms in total, to give the exit code time to settle.
                p.WaitForExit(Constants.PROCESSWAIT_MILLISECONDS);
                //Wait briefly to pickup correct value of exitcode as some times its printing wrong/zero code at below line
                int count = 0;
                while (!p.HasExited)
                {
                    Thread.Sleep(50);
                    if (count == 5)
                        break;
                    count++;


                }

                // If the process still has not exited, reading ExitCode throws. The catch records
                // ClientInstallExecuteFail and rethrows.
                Log.Info($"Application install command complete, with status code :: [{p.ExitCode}].");
                // Check post install command results, and take action if necessary
                if (p.ExitCode != Convert.ToInt64(ExitCodes.Success))
                {
                    // A non-zero exit sets a policy error message that includes the exit code. The
                    // method then returns false.
                    InstallTAResult.PolicyErrorCode = Convert.ToInt32(ExitCodes.Success);
                    InstallTAResult.PolicyErrorMsg = "Failed to start TA Service " + p.ExitCode.ToString();
                }

                return p.ExitCode == (int)ExitCodes.Success;
            }
            catch (Exception ex)
            {
                Log.Error("Error Executing TAClient --install {0}.", arguments);
                InitFailureExceptionObject(ex, ErrorCodes.ClientInstallExecuteFail);
                throw;
            }
        }
       
        public void CopyManifestJson()
        {
            try
            {
                // Overwrites any manifest file already in the install location. Copy failures,
                // such as a missing source file, are only logged.
                File.Copy(Constants.MANIFEST_LOCAL_FILE_FULLNAME, Path.Combine(Manifest.InstallLocation, Constants.MANIFEST_LOCAL_FILE_NAME), true);
            }
            catch (Exception ex)
            {
                Log.Error("Manifest copying error" + ex.Message);
            }
        }

        private string GetTACInstallingLocation()
        {
            // On a 64-bit OS this uses the x86 Program Files folder, otherwise the regular Program
            // Files folder, followed by the fixed vendor and product subfolders.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles), "IXVEVO", "IXVEVO Touchpoint Analytics Client");
        }
    }
}
