/*
 * Restores a missing Windows Installer install source for an installed MSI product, and repairs a
 * product from its cached installer package. GetInstalledMSISourceInfo finds the product code from
 * the upgrade code. It then reads install properties and the source list from the 64-bit HKLM
 * view, and stores the installed version in the shared static installed_ver.
 * RestoreInstalledLHAgentMSI and RestoreInstalledMsi use that info to pick a recovery path: keep
 * the existing source, copy the local cached package, or download through DownloadMSI. Results go
 * to the Windows event log. RestoreMsiIfCorrupted chains GetTMinstallCacheInfo, GetTMMstUrl and
 * RunTMCacheRestore to run an msiexec repair. Because installed_ver is shared static state,
 * GetInstalledMSISourceInfo must run before anything builds a URL or MSI name from the version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Interfaces;
using TAInstaller.Util.Recovery;

namespace TAInstaller.Util
{
    /// <summary>
    /// All members are static. installed_ver is written by GetInstalledMSISourceInfo and read by
    /// the restore, URL and logging code that follows it.
    /// </summary>
    internal class MsiUtils
    {
        /// <summary>
        /// Used as the event-log source name for every event entry this class writes.
        /// </summary>
        public static readonly string ProviderName = "PelroRaUpdater";

        // This points to 64 bit registry on both 32 bit and 64 bit machines
        public const string winInstallerpath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";

        /// <summary>
        /// Uninstall key for one fixed product code, opened through the WOW6432Node path.
        /// GetTMMstUrl reads its Language value from here.
        /// </summary>
        public const string winSetupUinstallPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{24CB35EB-F445-4061-8C3A-67D5631996C5}";

        /// <summary>
        /// Holds the DisplayVersion from the last successful registry read, or "0.0" when that
        /// value is absent. It stays empty when no product code is found or the keys cannot be
        /// opened, and a value from an earlier call is not reset.
        /// </summary>
        public static string installed_ver = string.Empty;

        /// <summary>
        /// Returns a fresh InstallSourceInfo on every path. Fields are filled only when the product
        /// code resolves and both registry keys open. An exception part-way through is logged and
        /// the partly filled object is still returned. IsMSIInstalled is set explicitly only when
        /// no product code is found.
        /// </summary>
        public static InstallSourceInfo GetInstalledMSISourceInfo(ClientType app)
        {
            var info = new InstallSourceInfo();
            var msiProductcode = new MSIProductCode();
            var productCode = msiProductcode.GetProductcodeFromUpgradecode(ServiceFactoryImpl.GetUpgradeCode(app));
            if (!string.IsNullOrEmpty(productCode))
            {
                try
                {
                    Log.Info($"Trying to get install-source info for {productCode}");
                    // Both the UserData and the Classes\Installer\Products keys are indexed by the
                    // reversed form of the product code, so the braces form returned above cannot
                    // be used in these paths directly.
                    string reversedProductCode = msiProductcode.GetReversedProductCode(productCode);
                    string InstallerInstallPropertRegFullPath = Path.Combine(winInstallerpath, reversedProductCode, "InstallProperties");
                    string SourceListRegFullPath = Path.Combine(@"SOFTWARE\Classes\Installer\Products", reversedProductCode, "SourceList");
                    RegistryKey regKEY = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, InstallerInstallPropertRegFullPath, true);
                    RegistryKey SourceListKEY = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, SourceListRegFullPath, true);
                    // Values are read only if both keys opened; otherwise the info keeps its
                    // defaults and only a log line is written.
                    if (regKEY != null && SourceListKEY != null)
                    {
                        // The "0.0" fallback keeps the Version constructor from receiving null. A
                        // DisplayVersion that Version cannot parse throws, and the catch below
                        // leaves the path fields unset.
                        installed_ver = RegistryUtils.ReadValue(regKEY, @"DisplayVersion") ?? "0.0";
                        info.InstallVersion = new Version(installed_ver);

                        info.InstalledLocationPath = RegistryUtils.ReadValue(regKEY, @"InstallSource");
                        info.InstalledPackageName = RegistryUtils.ReadValue(SourceListKEY, @"PackageName");
                        info.LocalPackageSource = RegistryUtils.ReadValue(regKEY, @"LocalPackage");
                    }
                    else
                    {
                        Log.Info("Cannot get install-properties and package-info for product");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Exception while getting installed msi source... " + ex.Message);
                }
            }
            else
            {
                info.IsMSIInstalled = false;
                Log.Info("No product is installed");
            }
            return info;
        }

        /// <summary>
        /// Returns true only when downloadPath is non-empty and DownloadBinaryFile does not throw.
        /// The destination directory is created first when it is missing. An empty downloadPath
        /// skips the try body and reaches the failure event with an empty error message.
        /// </summary>
        private static bool DownloadMSI(string downloadPath, string destFullpath, string callerMRUIdentity, bool isCompressed = false)
        {
            string errorMsg = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(downloadPath))
                {
                    var fs_utils = new FileSystemUtils(destFullpath);
                    string destinationDir = fs_utils.FileInfo.DirectoryName;
                    if (!FileSystemUtils.DirectoryExist(destinationDir))
                    {
                        FileSystemUtils.CreateDirectory(destinationDir);
                    }
                    // The out argument overwrites destFullpath, so the success log shows the path
                    // DownloadBinaryFile reports rather than the one passed in.
                    DownloadManager.DownloadBinaryFile(downloadPath, fs_utils, callerMRUIdentity, isCompressed, out destFullpath);
                    Log.Info("Install source MSI downloaded successfully at installed msi source path. " + destFullpath);
                    return true;
                }

            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                Log.Error("Exception while downlaoding msi... " + ex.Message);
            }
            // Reached both after an exception and when downloadPath was empty; every successful
            // download returns before this line.
            EventLogUtils.WriteEntryInEvents("MSI restore failed. Error in downloading MSI: " + downloadPath + " Error: " + errorMsg,
                EventLogEntryType.Error, WindowsEventCodes.RestoredDownloadFailed, ProviderName, EventLogEntryType.Error, "BRIDELINDiag");
            return false;
        }

        /// <summary>
        /// Tries three steps in order, stopping at the first that succeeds: the install source
        /// already exists, it is copied from the local cached package, or the versioned archive MSI
        /// is downloaded to it. Missing source info returns true so the caller's installation
        /// continues; only a failed download or an exception returns false.
        /// </summary>
        public static bool RestoreInstalledLHAgentMSI(string callerMRUIdentity)
        {
            try
            {
                // This call also refreshes installed_ver, which GenerateDownloadUrl uses a few
                // lines down.
                var msiSourceInfo = GetInstalledMSISourceInfo(ClientType.TMClient);
                var destPath = msiSourceInfo?.GetInstallSource;
                if (string.IsNullOrEmpty(destPath))
                {
                    Log.Info("Unable to get install source information. continuing installation");
                    return true;
                }
                var installSource = new FileSystemUtils(destPath);
                //if install_source exists return true nothing to do.
                if (installSource.FileInfo.Exists)
                {
                    Log.Info("Install source already exists.");
                    return true;
                }
                var localPackageSource = new FileSystemUtils(msiSourceInfo.LocalPackageSource);
                // The null-conditional comparison treats a null FileInfo the same as a missing
                // file, so the copy is attempted only for an existing package.
                if (localPackageSource.FileInfo?.Exists == true && localPackageSource.CopyTo(destPath, out var destFilefullInfo))
                {
                    Log.Info($"Install source was restored from local package.");
                    return true;
                }
                Log.Info("Install source does not exists. Restoring old version: " + installed_ver + " Downloading installed msi source at path. " + destPath);
                // for version 3.2.0.1 and greater and 3. x versions files downloaded must be from archives folder.
                //default msi download
                string downloadPath = GenerateDownloadUrl("https://downloads.vendor.example/archives/", "LHAgent.msi");
                installSource.Delete();
                if (DownloadMSI(downloadPath, destPath, callerMRUIdentity, false))
                {
                    EventLogUtils.WriteEntryInEvents("Install source does not exists. Restored old version sucessfully: " + installed_ver,
                        EventLogEntryType.Information, WindowsEventCodes.RestoredLHAgentMSI, ProviderName, EventLogEntryType.Information, "BRIDELINDiag");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception while restoring installed lhagent msi... " + ex.Message);
            }
            return false;
        }

        private static string GenerateDownloadUrl(string msiDownloadUrl, string msi_name)
        {
            if (Uri.TryCreate(new Uri(msiDownloadUrl), installed_ver, out var uriWithoutMsi) && Uri.TryCreate(new Uri(uriWithoutMsi + "/"), msi_name, out var uriFinal))
            {
                return uriFinal.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// First decides whether a restore is needed: an existing install source means no, and a
        /// successful copy of the local package also means no. Otherwise it is yes. An optional
        /// integrity check of a present source can then turn that into yes. A needed restore first
        /// tries a download from the catalog-supplied URL, then falls back to copying the local
        /// package. It returns true when the product is not installed, the source is kept, or a
        /// restore step succeeds. errormsg is always assigned, and it is set to a full summary
        /// (also logged and sent to the event log) only when a step appended text.
        /// </summary>
        public static bool RestoreInstalledMsi(ClientType clientType, MsiDownloaderViaVersionCatalog validater, out String errormsg)
        {
            bool ret = false;
            string errorMsg = string.Empty;
            try
            {
                Log.Info($"Trying to restore '{clientType}'");
                // The ?? keeps the null check out of the later branches, although
                // GetInstalledMSISourceInfo always returns an object.
                var msiSourceInfo = GetInstalledMSISourceInfo(clientType) ?? new InstallSourceInfo();
                if (msiSourceInfo.IsMSIInstalled)
                {
                    //Get Install-source from install-properties
                    var destPath = msiSourceInfo.GetInstallSource;
                    if (!string.IsNullOrEmpty(destPath))
                    {
                        FileInfo vcInfo = new FileInfo(msiSourceInfo.LocalPackageSource);
                        FileInfo finInfo = new FileInfo(destPath);
                        bool restoreRequired = false;
                        IMsiDownloadAndValidator installedMsiValidator;

                        if (finInfo.Exists)
                        {
                            Log.Info($"No need to restore, '{finInfo.FullName}' install source present for '{msiSourceInfo.InstallVersion}'");
                        }
                        else if (vcInfo.Exists)
                        {
                            // Copying the cached local package into the install-source path
                            // restores it without a download. Only a failed copy forces the
                            // download path below.
                            FileSystemUtils destInfo = new FileSystemUtils(msiSourceInfo.LocalPackageSource);
                            FileInfo finalInfo;
                            if (!destInfo.CopyTo(msiSourceInfo.GetInstallSource, out finalInfo))
                            {
                                restoreRequired = true;
                                Log.Warning($"Download required as , '{msiSourceInfo.LocalPackageSource}' failed to coyp local package for '{msiSourceInfo.InstallVersion}'");
                            }
                            else
                            {
                                Log.Info($"No need to restore, '{msiSourceInfo.LocalPackageSource}' local package present for '{msiSourceInfo.InstallVersion}', copied  to '{finalInfo?.FullName}'");
                            }
                        }
                        else
                        {
                            restoreRequired = true;
                        }

                        // The validator is built whether or not a restore is required, because it
                        // supplies both the integrity check and the download URL. Only
                        // NotValidAppCatalogException is absorbed here; other exceptions reach the
                        // outer catch and return false.
                        installedMsiValidator = null;
                        try
                        {
                            // TAClient maps to the TA service source; every other client type maps
                            // to the TM service source.
                            MFDSource source = (clientType == ClientType.TAClient) ? MFDSource.TAService : MFDSource.TMService;
                            installedMsiValidator = MsiBinariesDownloaderFactoryHelper.CreateInstalledMsiBinariesInstance(validater?._catalogUtils, source);
                        }
                        catch (NotValidAppCatalogException e)
                        {
                            Log.Info($"restore catalog exception: {e.Message}");
                            installedMsiValidator = null;
                        }

                        // The integrity check runs only when a source file is in place, either
                        // found or just copied. The enable key defaults to true when absent.
                        // Without a validator, the default key decides, and it means "no restore"
                        // when that key is absent too.
                        if (!restoreRequired)
                        {
                            TAIConfig Config = TAIConfig.GetInstance();
                            // trying to validate the installation source to ensure a valid source is used for restoration
                            if (Config.ReadBool("repairCondition.checkInsLoc.enable") ?? true)
                            {
                                if (installedMsiValidator == null)
                                {
                                    bool defRestoreCondition = Config.ReadBool("repairCondition.checkInsLoc.default") ?? false;
                                    Log.Info($"Exception checking integrity. Using default value: {defRestoreCondition}");
                                    restoreRequired = defRestoreCondition;
                                }
                                else
                                {
                                    Log.Info("A local install-source was found and integrity check is enabled.");
                                    String errstr;
                                    // The check runs on the install-source path, which includes a
                                    // file just copied from the local package. A failed
                                    // hash-and-certificate check marks the source for replacement.
                                    restoreRequired = !(new TAInstaller.Helpers.MsiIntegrityValidator(finInfo.FullName, installedMsiValidator)).VerifySignViaHashAndCert("RestoreInstalledMsi", out errstr);
                                }
                                Log.Info("Install source is found to be " + (restoreRequired ? "invalid" : "valid"));
                            }
                        }

                        if (restoreRequired)
                        {
                            // From here restoreRequired holds whether the download succeeded, not
                            // whether a restore was needed.
                            restoreRequired = false;
                            string binariesDownloadUrl = installedMsiValidator?.GetBinariesDownloadUrl();
                            // The versioned MSI name is appended to the URL only for TAClient, and
                            // only TAClient downloads are flagged as compressed. Other clients use
                            // the catalog URL as given.
                            string msiName = Constants.GetTaMsiInstallerName(installed_ver);

                            // With no validator or a blank URL, no download is attempted and
                            // control goes straight to the local-package copy fallback.
                            if (!string.IsNullOrWhiteSpace(binariesDownloadUrl))
                            {
                                if (clientType == ClientType.TAClient)
                                {
                                    binariesDownloadUrl = binariesDownloadUrl + "/" + msiName;
                                }

                                Log.Info("Downloading to restore from '" + binariesDownloadUrl + "'");
                                restoreRequired = DownloadMSI(binariesDownloadUrl, destPath, Constants.InstallFirstVersionManifestCatalogFiles, (clientType == ClientType.TAClient));
                            }

                            if (restoreRequired)
                            {
                                errorMsg += " Downloaded new MSI successfully to restore.";
                                ret = true;
                            }
                            else
                            {
                                errorMsg += " Failed to downloaded new MSI.";
                                // The fallback copies from the local package even when it was seen
                                // as missing earlier; CopyTo's result or exception decides the
                                // outcome text.
                                string src = msiSourceInfo.LocalPackageSource;
                                try
                                {
                                    // copy once from local package source. 
                                    FileSystemUtils fileSystemUtils = new FileSystemUtils(src);
                                    if (fileSystemUtils.CopyTo(destPath, out var _))
                                    {
                                        errorMsg += " Copied installer MSI to restore.";
                                        ret = true;
                                    }
                                    else
                                    {
                                        errorMsg += " Failed to copy Installer MSI to install-source.";
                                    }
                                }
                                catch (Exception copyEx)
                                {
                                    errorMsg += " Cannot copy Installer MSI. Exception: " + copyEx.Message + ".";
                                }
                            }
                        }
                        else
                        {
                            // Also reached when the source was just copied from the local package
                            // or passed the integrity check, not only when it existed before.
                            Log.Info("Install source already exists.");
                            ret = true;
                        }
                    }
                    else
                    {
                        errorMsg += " Not able to determine if restore is required. Reason: Missing install-properties and package-info.";
                    }
                }
                else
                {
                    Log.Info("Nothing to restore; MSI is not installed");
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in restoring installed {clientType} msi. Exception: {ex.Message}.");
            }
            // errorMsg is non-empty only after a download or copy attempt, or when the install
            // source path could not be found. A plain "nothing to do" run therefore writes no
            // event.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                string stuffToLog = $"Install source was missing for version {installed_ver}. ::Restore {(ret ? "successful" : "failed")}::.\nInfo: {errorMsg}";
                Log.Info(stuffToLog);
                errormsg = stuffToLog;
                EventLogUtils.WriteEntryInEvents(stuffToLog,
                    EventLogEntryType.Information, WindowsEventCodes.RestoredTAMSI, ProviderName, EventLogEntryType.Information, "HPTADiag");
            }
            else
            {
                errormsg = errorMsg;
            }
            return ret;
        }

        /// <summary>
        /// Acts only when the cache directory from GetTMinstallCacheInfo does not exist. That
        /// includes an empty return, because Directory.Exists is false for an empty path. It then
        /// downloads the language transform into the temp folder and runs the repair with the
        /// cached package path filled in through the ref argument. An empty transform URL only
        /// writes an information event.
        /// </summary>
        public static void RestoreMsiIfCorrupted(string callerMRUIdentity)
        {
            string mstURL = string.Empty;
            try
            {
                string tempPath = string.Empty;
                string tmInstallRegistryCacheMsiPath = string.Empty;
                //Fallback scenario for a non-existent cache path. Get msi from cache only if cache path doesn't exists.
                string tmCachePath = MsiUtils.GetTMinstallCacheInfo(ref tmInstallRegistryCacheMsiPath);
                if (!Directory.Exists(tmCachePath))
                {
                    mstURL = GetTMMstUrl();
                    if (!string.IsNullOrEmpty(mstURL))
                    {
                        tempPath = Path.GetTempPath();
                        if (!Directory.Exists(tempPath))
                        {
                            FileSystemUtils.CreateDirectory(tempPath);
                        }

                        // This overload is given the temp directory, not a file path, as its
                        // destination.
                        DownloadManager.DownloadBinaryFile(mstURL, tempPath, callerMRUIdentity);
                        RunTMCacheRestore(tmInstallRegistryCacheMsiPath);
                    }	
                    else
                    {
                        EventLogUtils.WriteEntryInEvents("GetTMMstUrl returns mstURL empty", EventLogEntryType.Information, WindowsEventCodes.PelroraUpdater, ProviderName, EventLogEntryType.Information, "HPTAClient");
                    }
                }

            }
            catch (Exception ex)
            {
                EventLogUtils.WriteEntryInEvents("MSI cache restore main flow exception for mst " + mstURL + ex.Message, EventLogEntryType.Error, WindowsEventCodes.PelroraUpdater, ProviderName, EventLogEntryType.Error, "HPTAClient");
                Log.Error("Error in TM install Cache restore() . {0} for mst {1}", ex.Message, mstURL);
            }
        }

        /// <summary>
        /// Scans every product under the LocalSystem UserData key and takes the first one whose
        /// DisplayName matches. From it, the method sets tmMsiCachepath to its LocalPackage value
        /// even if it later returns empty. The result is the LocalPackage path cut just after the
        /// first "Installer", joined with the text after "/X" in the UninstallString. For example,
        /// "C:\Windows\Installer\abc.msi" with "MsiExec.exe /X{GUID}" gives
        /// "C:\Windows\Installer\{GUID}". It returns empty when nothing matches, the package file
        /// is missing, or an exception occurs.
        /// </summary>
        public static string GetTMinstallCacheInfo(ref string tmMsiCachepath)
        {
            try
            {
                string uninstallStr = string.Empty;

                // This points to 64 bit registry on both 32 bit and 64 bit machines
                RegistryKey regRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey installerProdsKey = regRoot.OpenSubKey(winInstallerpath);
                String[] subKeys = installerProdsKey.GetSubKeyNames();

                if (subKeys != null)
                {
                    foreach (var key in subKeys)
                    {
                        string regKeyName;

                        regKeyName = Path.Combine(new string[] { winInstallerpath, key, "InstallProperties" });
                        RegistryKey regKey = regRoot.OpenSubKey(regKeyName);

                        // The break keeps the first matching product; later products with the same
                        // DisplayName are not looked at.
                        if (regKey != null && (string)regKey.GetValue("DisplayName") == "IXVEVO Insights Agent")
                        {
                            tmMsiCachepath = (string)regKey.GetValue("LocalPackage");
                            uninstallStr = (string)regKey.GetValue("UninstallString");
                            break;
                        }
                    }
                }

                // An empty path, left when no product matched, fails this check and goes to the
                // "does not exist" logging branch.
                if (File.Exists(tmMsiCachepath))
                {
                    string subString = "Installer";
                    int index = tmMsiCachepath.IndexOf(subString);
                    if (index >= 0)
                    {
                        string cachePath = tmMsiCachepath.Remove(index + subString.Length);
                        int number = uninstallStr.IndexOf("/X");
                        // Adding 2 skips the two characters of "/X", leaving only the product code
                        // in braces as the folder name.
                        string guidPath = uninstallStr.Remove(0, number + 2);
                        return Path.Combine(cachePath, guidPath);
                    }
                }
                else
                {
                    EventLogUtils.WriteEntryInEvents("TM Msi file does not exists" + tmMsiCachepath, EventLogEntryType.Information, WindowsEventCodes.PelroraUpdater, ProviderName, EventLogEntryType.Information, "HPTAClient");
                    Log.Error("TM Msi cache file does not exists{0}", tmMsiCachepath);
                }


            }
            catch (Exception ex)
            {
                EventLogUtils.WriteEntryInEvents("GetTMinstallCacheInfo exception" + ex.Message, EventLogEntryType.Error, WindowsEventCodes.PelroraUpdater, ProviderName, EventLogEntryType.Error, "HPTAClient");
                Log.Error("Error in GetTMinstallCacheInfo() . {0}", ex.Message);
            }
            return string.Empty;
        }


        /// <summary>
        /// Copies the cached package over temp\LHAgent.msi, then runs msiexec /fv on it silently
        /// with a verbose log written to temp\Log.log. The v option reinstalls from that source and
        /// re-caches the local package. It waits up to Constants.PROCESSWAIT_MILLISECONDS. If the
        /// process is still running after the wait, reading ExitCode throws and the catch logs that
        /// instead of the exit code.
        /// </summary>
        public static void RunTMCacheRestore(string tmMsiCachepath)
        {
            try
            {
                
                string msiPath = Path.GetTempPath() + "LHAgent.msi";
                string cmdArgs;

                File.Copy(tmMsiCachepath.ToString(), msiPath, true);
                cmdArgs = ("/fv \"" + msiPath + "\" /qn /l*vs \"" + Path.GetTempPath() + "Log.log\"");


                ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", cmdArgs);

                psi.RedirectStandardOutput = true;

                // UseShellExecute must be false for RedirectStandardOutput and CreateNoWindow to
                // apply.
                psi.UseShellExecute = false;

                psi.CreateNoWindow = true;

                Process proc = new Process();
                proc.StartInfo = psi;

                proc.Start();
                proc.WaitForExit(Constants.PROCESSWAIT_MILLISECONDS);

                EventLogUtils.WriteEntryInEvents("RunTMCacheRestore operation performed with exit code" + proc.ExitCode.ToString(), EventLogEntryType.Information, WindowsEventCodes.PelroraUpdater, ProviderName, EventLogEntryType.Information, "HPTAClient");
                Log.Error("RunTMCacheRestore operation performed with exit code {0}", proc.ExitCode);
            }
            catch (Exception ex)
            {
                EventLogUtils.WriteEntryInEvents("RunTMCacheRestore exception" + ex.Message, EventLogEntryType.Error, WindowsEventCodes.PelroraUpdater, ProviderName, EventLogEntryType.Error, "HPTAClient");
                Log.Error("Error in RunTMCacheRestore() . {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads the DWORD Language value from the fixed uninstall key and names the transform file
        /// after that locale ID, for example 1033 gives "1033.mst". A missing key or value throws
        /// on the dereference or cast, which logs an event and returns an empty string.
        /// </summary>
        public static string GetTMMstUrl()
        {
            string mstURL = string.Empty;
            try
            {
                RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                int lcid = (int)hklm.OpenSubKey(winSetupUinstallPath).GetValue("Language");
                mstURL = string.Format("https://downloads.vendor.example/tm-mst/{0}.mst", lcid);
            }
            catch (Exception ex)
            {
                EventLogUtils.WriteEntryInEvents("GetTMMstUrl exception" + ex.Message, EventLogEntryType.Error, WindowsEventCodes.PelroraUpdater, ProviderName, EventLogEntryType.Error, "HPTAClient");
            }
            return mstURL;
        }

        // Purpose: This method checks the global MSI execute mutex to see if msiexec.exe is running or not
        // Params: None
        // Output array: None
        // Return value: bool - True for running, false for not running.
        private static bool IsMsiInstallerRunning()
        {
            try
            {
                // Opening the named global mutex succeeds only while the Windows Installer service
                // holds it. Any failure, including one caused by access rights, is reported as
                // "not running".
                using (Mutex.OpenExisting("Global\\_MSIExecute"))
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the installer mutex up to retryCount times and sleeps 12 seconds after each busy
        /// check. It returns true as soon as the mutex is free. After retryCount busy checks it
        /// returns false, so the default of 5 waits up to 60 seconds. A retryCount of 0 or less
        /// returns false without checking.
        /// </summary>
        public static bool WaitForMsiExec(int retryCount = 5)
        {
            for (int i = 0; i < retryCount; i++)
            {
                if (IsMsiInstallerRunning())
                {
                    Thread.Sleep(12000);
                }
                else
                {
                    return true;
                }
            }
            return false;
        }
    }   

}
