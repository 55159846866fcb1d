/*
 * Replaces the running installer with a newer build and restarts it, and keeps copies of it in the
 * install folders current. DoUpdate drives one pass: VersionManager pre-steps, CheckForUpdate,
 * deletion of any earlier download, DownloadFile into the temp folder, CheckDownloadedFile, then
 * UpdateBinary, which swaps files and launches a hidden cmd.exe to finish the copy and relaunch.
 * The version check sets the shared Updated and _todownloadtaiviatm flags. These decide whether to
 * go on and which URL and download method to use. Failures are added to the shared
 * ApplicationInstallResult before being rethrown.
 */
using CommonHelperLibrary.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Ring;
using TAInstaller.Telemetry;
using TAInstaller.Util;

namespace TAInstaller
{
    public class SelfUpdate
    {
        /// <summary>
        /// Installation outputs/status
        /// </summary>
        ApplicationInstallResult installTAIResult;
        /// <summary>
        /// Set by CheckForUpdate when only the URL from GetTAIDaaSDownladURL answered the version
        /// check; DoUpdate then downloads from that URL as a plain binary instead of a compressed
        /// file.
        /// </summary>
        private bool _todownloadtaiviatm = false;
        FileSystemUtils _taiProcessIDPath = new FileSystemUtils(Constants.TAIProcessIDPath);

        public System.Version CurrentVersion { get; set; }
        /// <summary>
        /// True when no download is needed: the last check is under 12 hours old, or the server
        /// version is not greater than CurrentVersion.
        /// </summary>
        public bool Updated { get; set; }
        public bool IsNewVersionAvaliable { get; set; }
        public string LocalPathTAInstallerUpdated { get; set; }
        public string LocalPathTAInstallerRunning { get; set; }
        /// <summary>
        /// Command-line tokens for the relaunch after an update; UpdateBinary inserts at indexes 1
        /// and 2, so the list must already hold at least one token when it runs.
        /// </summary>
        public List<string> Arguments { get; set; }
        public VersionManager oVersionManager { get; set; }

        public string Deployer { get; set; }

        public SelfUpdate(List<string> lstArgs, EventTriggerManager valuesUpdateManager)
        {
            oVersionManager = new VersionManager(lstArgs, valuesUpdateManager, true);
            Updated = false;
            IsNewVersionAvaliable = false;
            LocalPathTAInstallerRunning = Constants.TAInstallerExecutingFullName;
            // The downloaded build lands here, and the signature check, renames, copies and the
            // cmd.exe command all read it from this path.
            LocalPathTAInstallerUpdated = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, Constants.TAInstallerExeName);
            CurrentVersion = Constants.TAInstallerExecutingVersion;
            Arguments = new List<string>();

            // Shared result object; the catch blocks below set its error code to Failed and add to
            // its message.
            installTAIResult = ApplicationInstallResult.GetTAIAppInstance();
            installTAIResult.CurrentValue = CurrentVersion.ToString();
            installTAIResult.DateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Update to the latest TAInstaller version and update TAInstaller binary
        /// </summary>
        /// <param name="callerMRUIdentity">Executing Entity MRU Identity</param>
        /// <returns>True if suceess and False if failed</returns>
        public bool DoUpdate(string callerMRUIdentity)
        {
            try
            {
                // Runs before CheckForUpdate, which reads oVersionManager.Manifest for the
                // download URL.
                oVersionManager.ExecutePreSteps();
                // Check for a new TAInstaller version
                CheckForUpdate();

                // TAInstaller is up to date
                if (Updated)
                {
                    Log.Info("TAInstaller is already updated. Version {0}.", CurrentVersion.ToString());
                    DataPayload.Create(oVersionManager.Manifest, Deployer, oVersionManager.EventType, EventResult.NOTHING_TO_DO, String.Format("TAInstaller already updated. Version {0}", CurrentVersion)).Upload();
                    return false;
                }
                //Delete the TAInstaller exe if already exist this exe will be used for TAC updation 
                DeleteOldTAInstaller();

                string downloadURL;
                if (_todownloadtaiviatm)
                {
                    downloadURL = GetTAIDaaSDownladURL();
                }
                else
                {
                    downloadURL = oVersionManager.Manifest.InstallerDownloadUrl;
                }
                //Download and Unzip to TAInstaller location
                DownloadFile(downloadURL, callerMRUIdentity, _todownloadtaiviatm);
                CheckDownloadedFile();
                // Update TaInstaller and rerun the process
                return UpdateBinary();
            }
            catch (Exception ex)
            {
                // Every failure in the pass is uploaded as a FAILURE event and then rethrown to
                // the caller.
                Log.Error("Problem trying to update TAInstaller: {0}", ex.Message);
                DataPayload.Create(oVersionManager.Manifest, Deployer, oVersionManager.EventType, EventResult.FAILURE, ex.Message).Upload();
                throw;
            }
        }

        private string GetTAIDaaSDownladURL()
        {
            // Appends the executable name to the generated base with Path.Combine, then lets the
            // manifest build the full download URL from it.
            string pelroraURL = UpgradeHelper.GeneratePelroRaURL(true);
            pelroraURL = Path.Combine(pelroraURL, Constants.TAInstallerExeName);
            return oVersionManager.Manifest.InstallerDaaSDownloadUrl(pelroraURL);
        }

        public void CopyInstallerToDestination(string destinationPathInstaller, string manifestFilePath)
        {
            if (LocalPathTAInstallerRunning != destinationPathInstaller)
            {
                if (File.Exists(destinationPathInstaller))
                {
                    Version destinationVersion = new Version(FileVersionInfo.GetVersionInfo(destinationPathInstaller).FileVersion);
                    Version taiVersion = new Version(FileVersionInfo.GetVersionInfo(LocalPathTAInstallerRunning).FileVersion);
                    if (taiVersion > destinationVersion)
                    {
                        Log.Info(string.Format("{0} - Version: {1}", destinationPathInstaller, destinationVersion));
                        Log.Info(string.Format("{0} - Version: {1}", LocalPathTAInstallerRunning, taiVersion));
                        CopyInstallerToProgramFilesFolder(destinationPathInstaller, manifestFilePath);
                    }
                }
                else
                {
                    Log.Info("TAInstaller was not found on " + destinationPathInstaller);
                }

            }
        }
        public void CheckInstalledVersion()
        {
            var destinationPathInstaller = Path.Combine(oVersionManager.Manifest.InstallLocation, Constants.TAInstallerExeName);
            var destinationPathInstallerMSM = Path.Combine(Constants.TAIMSMPATH, Constants.TAInstallerExeName);
            // The MSM location is handled first, then the manifest's install location, each with
            // its own manifest.json target.
            CopyInstallerToDestination(destinationPathInstallerMSM, Path.Combine(Constants.TAIMSMPATH, Constants.MANIFEST_LOCAL_FILE_NAME));
            CopyInstallerToDestination(destinationPathInstaller, Path.Combine(oVersionManager.Manifest.InstallLocation, Constants.MANIFEST_LOCAL_FILE_NAME));
        }

        public void CheckForTAIConfigUpdate()
        {
            try
            {
                // Derives the config URL by plain, case-sensitive substring replacement:
                // ".../latestversion/TAInstaller.exe" becomes ".../latestconfig/taiconfig.json". A
                // URL with neither substring is loaded unchanged.
                string latestTAIConfigPath = oVersionManager.Manifest.InstallerLatestVersionUrl;
                latestTAIConfigPath = latestTAIConfigPath.Replace("latestversion", "latestconfig");
                latestTAIConfigPath = latestTAIConfigPath.Replace("TAInstaller.exe", "taiconfig.json");
                Log.Info("TAInstaller global config path: " + latestTAIConfigPath);
                TAIConfig.GetInstance().LoadJStringObject(latestTAIConfigPath);
            }
            catch (FileNotFoundException fnf)
            {
                // A missing local file is recorded as a warning and any other error as a failure;
                // neither is rethrown, so a config problem does not stop the caller.
                Log.Info("Exception while accessing local taiconfig.json.Error : " + fnf.Message);
                if (oVersionManager != null)
                {
                    oVersionManager.InitWarningExceptionObject(fnf, ErrorCodes.UnableToLoadLocalTaiConfig);
                }

            }
            catch (Exception ex)
            {
                Log.Info("Exception downloading new taiConfig.json.Error : " + ex.Message);
                if (oVersionManager != null)
                {
                    oVersionManager.InitFailureExceptionObject(ex, ErrorCodes.UnableToDownloadTaiConfig);
                }
            }

        }

        /// <summary>
        /// Only the last-write time of this file matters; its text is just the time of the check.
        /// </summary>
        private static string LAST_CHECK_PATH = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "selfupdate.cache");
        /// <summary>
        /// Check if there is a new version available
        /// </summary>
        private void CheckForUpdate()
        {
            try
            {
                // Within 12 hours of the last recorded check, for example 3 hours later, the
                // network is skipped and the installer is treated as current.
                if (File.Exists(LAST_CHECK_PATH) && ((DateTime.UtcNow - File.GetLastWriteTimeUtc(LAST_CHECK_PATH) < TimeSpan.FromHours(12))))
                {

                    Log.Info("Already checked today for self-update.");
                    Updated = true;
                    return;
                }

                //Cached version is old, reload it
                Log.Info("Trying to checking new 'TAInstaller' version is available to not.?");
                // The manifest URL is tried first; only if it gives no usable version response is
                // the alternate URL tried, and that result alone sets _todownloadtaiviatm. Both
                // failing throws.
                if (!CheckForUpdateByTMandTAC(oVersionManager.Manifest.InstallerDownloadUrl))
                {
                    _todownloadtaiviatm = CheckForUpdateByTMandTAC(GetTAIDaaSDownladURL());
                    if (!_todownloadtaiviatm)
                    {
                        throw new Exception("Problem checking for a new TAInstaller version.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem checking for a new TAInstaller version {0}.", ex.Message);
                // The code and message are recorded before the rethrow, so they are already set
                // when DoUpdate's catch runs.
                installTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Failed);
                installTAIResult.PolicyErrorMsg = installTAIResult.PolicyErrorMsg + "Problem checking for a new TAInstaller version : " + ex.Message;
                throw;
            }
        }

        private bool CheckForUpdateByTMandTAC(string url)
        {
            bool todownload = false;
            try
            {
                Log.Info("Checking for a new TAInstaller version in {0}", url);
                WebResponse resp = DownloadManager.CheckTAInstallerLatestVersion(url);
                if (resp != null)
                {
                    Version newversion = new Version(resp.Headers[MetaStoreHelper.CloudMetaName("version")]);
                    Updated = newversion.CompareTo(CurrentVersion) <= 0;
                    if (!Updated)
                    {
                        Log.Info("A new TAInstaller version was found. New version is {0}.", newversion.ToString());
                    }
                    // Rewrites the cache so its timestamp restarts the 12-hour window; this
                    // happens on every successful read, including when a newer version was found.
                    File.Delete(LAST_CHECK_PATH);
                    File.WriteAllText(LAST_CHECK_PATH, DateTime.UtcNow.ToLongTimeString());
                    todownload = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem checking for a new TAInstaller version {0}.", ex.Message);
            }

            return todownload;
        }

        private void DeleteOldTAInstaller()
        {
            try
            {
                // Removes the download of an earlier run, so the file checked and installed
                // afterwards is the one this run writes.
                if (File.Exists(LocalPathTAInstallerUpdated))
                {
                    File.Delete(LocalPathTAInstallerUpdated);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void DownloadFile(string url, string callerMRUIdentity, bool is_tm = false)
        {
            try
            {
                Log.Info("Downloading new TAInstaller version.");

                // The alternate source serves the executable as is, while the manifest source is
                // fetched as a compressed file; both write into the folder of
                // LocalPathTAInstallerUpdated.
                if (is_tm)
                {
                    DownloadManager.DownloadBinaryFile(url, Path.GetDirectoryName(LocalPathTAInstallerUpdated), callerMRUIdentity);
                }
                else
                {
                    DownloadManager.DownloadCompressedFile(url, Path.GetDirectoryName(LocalPathTAInstallerUpdated), callerMRUIdentity);
                }

                Log.Info("Download finished.");
            }
            catch (System.Net.WebException ex)
            {
                Log.Error("Problem downloading new TAInstaller version. WebException :: {0}", ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                installTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Failed);
                installTAIResult.PolicyErrorMsg = installTAIResult.PolicyErrorMsg + "Problem to Download TAInstaller from: " + oVersionManager.Manifest.InstallerDownloadUrl + ex.Message;
                Log.Error("Problem downloading new TAInstaller version. {0}", ex.Message);
                throw;
            }
        }

        private void CheckDownloadedFile()
        {
            try
            {
                // Outside the DEBUG configuration the download must pass
                // SecurityUtils.VerifyFileSignature with the fixed string below; a failure throws,
                // so UpdateBinary never runs on that file.
                if (Constants.CURRENT_CONFIGURATION != Constants.CONFIGURATION_TYPE.DEBUG)
                {
                    if (!SecurityUtils.VerifyFileSignature(new FileInfo(LocalPathTAInstallerUpdated), "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw=="))
                    {
                        throw new Exception("TAInstaller downloaded is not signed by IXVEVO");
                    }
                }
                else
                {
                    Log.Info("DEBUG MODE - Not verifying TAInstaller downloaded signature");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                throw;
            }
        }
        /// <summary>
        ///  If file is not present in program files copy file otherwise take backup of existing file(add Suffix OldVersion) and rename existing file to backup file. 
        ///  copy new file to existing file location.
        /// </summary>
        /// <returns>returns renamed file otherwise empty string</returns>
        private string RenameCurrentTAInstallerExe(string destinationPath, bool isInstallerRunningPath = true)
        {
            String oldexetransferFileName = string.Empty;
            try
            {
                if (!isInstallerRunningPath)
                {
                    if (Directory.Exists(Path.GetDirectoryName(destinationPath)))
                    {
                        if (File.Exists(destinationPath))
                        {
                            Log.Info("Delete file " + destinationPath);
                            File.Delete(destinationPath);
                        }

                        File.Copy(LocalPathTAInstallerUpdated, destinationPath);
                    }
                }

                else
                {
                    oldexetransferFileName = Path.Combine(Path.GetDirectoryName(LocalPathTAInstallerRunning), Path.GetFileNameWithoutExtension(LocalPathTAInstallerRunning) + "_OldVersion" + Path.GetExtension(LocalPathTAInstallerRunning));
                    //Check if a file with the same new name exists. If so, delete it.
                    if (File.Exists(oldexetransferFileName))
                    {
                        Log.Info("Delete file" + oldexetransferFileName);
                        File.Delete(oldexetransferFileName);
                    }
                    File.Move(LocalPathTAInstallerRunning, oldexetransferFileName);
                    File.Copy(LocalPathTAInstallerUpdated, destinationPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                if (!isInstallerRunningPath)
                {
                    return oldexetransferFileName;
                }
            }
            return oldexetransferFileName;
        }
        private bool UpdateBinary()
        {
            try
            {
                Log.Info("Updating binary file and restarting TAInstaller.");

                Process taupdaterProcess = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();

                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = Constants.CMD_EXE;

                /*
                 * timeout - allow the process to stop and all handles to be released
                 * copy ..new..exe .. mainAppexeToTransferFile - copy the new file to the location of TAInstaller.exe. Resulting filename is TAInstaller.exe
                 * del mainAppexeToTransferFilecopy ..new..exe .. - delete the new exe since it was copied to the main program
                 */

                Arguments.Insert(1, "--update-success");
                Arguments.Insert(2, "--skip");
                // With --update-success at index 1 and --skip at index 2, the tokens [install, x]
                // become "install --update-success --skip x"; they are joined with spaces and not
                // quoted.
                String tailExeStartupCommand = String.Join(" ", Arguments);
                String tailInMsmName;
                string destinationPath = Path.Combine(Constants.TAIMSMPATH, Constants.TAInstallerExeName);

                // When not running from the MSM location, that copy is simply overwritten and the
                // name stays empty; when running from it, the running file is moved aside and its
                // backup name is kept.
                if (LocalPathTAInstallerRunning != destinationPath)
                {
                    tailInMsmName = RenameCurrentTAInstallerExe(destinationPath, false);
                }
                else
                {
                    tailInMsmName = RenameCurrentTAInstallerExe(LocalPathTAInstallerRunning);
                }

                //rename tai in customer path
                String tailinCustomerName = RenameCurrentTAInstallerExe(LocalPathTAInstallerRunning);

                string strCmdText = String.Empty;
                // If both renames returned empty, the running file is renamed once more and that
                // backup name is used. The later checks prefer the MSM backup name over the
                // customer one. Whichever name wins, the command copies the download over it,
                // deletes the download and relaunches LocalPathTAInstallerRunning with the joined
                // arguments.
                if (String.IsNullOrEmpty(tailInMsmName) && String.IsNullOrEmpty(tailinCustomerName))
                {
                    String renamedExeName = RenameCurrentTAInstallerExe(LocalPathTAInstallerRunning);
                    Log.Info("Assuming TAInstaller is running from unkonown location");
                    // Under cmd /C, each step joined by & runs even if the step before it failed.
                    strCmdText = String.Format(" /C timeout /T 5 & copy /Y \"{0}\" \"{1}\" & del \"{0}\" & \"{2}\" {3}", LocalPathTAInstallerUpdated, renamedExeName, LocalPathTAInstallerRunning, tailExeStartupCommand);
                }
                if (!String.IsNullOrEmpty(tailInMsmName))
                {
                    strCmdText = String.Format(" /C timeout /T 5 & copy /Y \"{0}\" \"{1}\" & del \"{0}\" & \"{2}\" {3}", LocalPathTAInstallerUpdated, tailInMsmName, LocalPathTAInstallerRunning, tailExeStartupCommand);
                }
                else if (!String.IsNullOrEmpty(tailinCustomerName))
                {
                    strCmdText = String.Format(" /C timeout /T 5 & copy /Y \"{0}\" \"{1}\" & del \"{0}\" & \"{2}\" {3}", LocalPathTAInstallerUpdated, tailinCustomerName, LocalPathTAInstallerRunning, tailExeStartupCommand);
                }

                try
                {
                    Log.Info("Copying installer to Program Files folder.");
                    // Mirrors the download into a folder under Program Files, creating the folder
                    // if needed and overwriting any file there; a failure is only logged and does
                    // not stop the update.
                    String targetFolder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IXVEVO", "IXVEVO Touchpoint Analytics Client");
                    String targetTaiExeLocation = Path.Combine(targetFolder, Constants.TAInstallerExeName);
                    if (!Directory.Exists(targetFolder))
                    {
                        Directory.CreateDirectory(targetFolder);
                    }
                    File.Copy(LocalPathTAInstallerUpdated, targetTaiExeLocation, true);
                }
                catch (Exception ex)
                {
                    Log.Info("Copy Pelroraupdater to Program files failed", ex.Message);
                }

                try
                {
                    Log.Info("Copying Installer to Program Files x86 Tools folder");
                    // Only an existing file at this path is overwritten; none is created.
                    if (File.Exists(Constants.Programfilesx86TaiToolsPath))
                        File.Copy(LocalPathTAInstallerUpdated, Constants.Programfilesx86TaiToolsPath, true);
                }
                catch (Exception ex)
                {
                    Log.Info("Copy Pelroraupdater to Program files x86 Tools failed", ex.Message);
                }

                startInfo.Arguments = strCmdText;

                taupdaterProcess.StartInfo = startInfo;
                // Start returns without waiting for cmd.exe, so true means the command was
                // launched, not that the files were replaced.
                taupdaterProcess.Start();

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Problem updating TAInstaller: {0}", ex.Message);
                installTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Failed);
                // Unlike the other catches, this one puts the new text before the earlier message.
                installTAIResult.PolicyErrorMsg = "Problem updating TAInstaller in UpdateBinary: " + installTAIResult.PolicyErrorMsg + ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Copies the running executable, not the download, over installerLocation, and copies the
        /// local manifest.json over manifestLocation when it exists. Errors are logged and
        /// swallowed, so CopyInstallerToDestination cannot tell whether the copy worked.
        /// </summary>
        private void CopyInstallerToProgramFilesFolder(string installerLocation, string manifestLocation)
        {
            try
            {

                Log.Info("Copying installer to Program Files folder.");
                // TAInstaller.exe (the exe really, not this dll) is in TAInstaller folder and its
                // name is always TAInstaller.exe
                File.Copy(Constants.TAInstallerExecutingFullName, installerLocation, true);
                if (File.Exists(Constants.MANIFEST_LOCAL_FILE_FULLNAME))
                {
                    Log.Info("Copying manifest.json.");
                    File.Copy(Constants.MANIFEST_LOCAL_FILE_FULLNAME, manifestLocation, true);
                }
            }
            catch (Exception ex)
            {
                Log.Info("Problem copying installer to Program Files folder. {0}", ex.Message);
            }
        }
    }
}
