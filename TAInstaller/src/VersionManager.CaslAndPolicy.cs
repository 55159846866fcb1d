/*
 * Installs, updates and removes the CASL dependency MSI and reports each stage as a telemetry
 * payload. The same partial class also holds assorted VersionManager helpers: deployer checks,
 * error-handler setup, registry stamps and cleanup, ring-policy expiry decisions backed by small
 * JSON cache files, TM/TA version lookup, a TM update path that needs no catalog, and a VC
 * redistributable install. InstallOrUpdateCASL checks InstallUninstallDependencies and
 * InstallState, resolves the MSI path, may download through the catalog, verifies the signature,
 * and then either installs or uninstalls and updates. Many caught failures go through
 * InitFailureExceptionObject or InitWarningExceptionObject, and each call replaces the shared
 * objErrorHandler field. The ring checks read and set flags on the shared outputWriteDecision and
 * rd fields.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Numerics;
using System.Data;
using System.IO;
using System.IdentityModel.Tokens.Jwt;

using Microsoft.Win32;

using TAInstaller.Util;
using TAInstaller.Model;
using TAInstaller.Dependencies;
using TAInstaller.Enums;
using TAInstaller.Hpsa;
using TAInstaller.Telemetry;
using TAInstaller.Helpers;
using CommonHelperLibrary.Utils;
using System.Collections.Generic;
using Newtonsoft.Json;
using VersionCatalogLib;
using System.Management;
using TAInstaller.Ring;
using TAInstaller.RingForPluginsNamespace;

using ServiceProcess = System.ServiceProcess;

namespace TAInstaller
{
    public partial class VersionManager
    {
        #region CASL

        /// <summary>
        /// Install or Update CASL Dependency
        /// </summary>
        public void InstallOrUpdateCASL(string deployerName, string caslArg = null)
        {
            // The master switch is checked first, so with it off neither the install-state rules
            // nor the uninstall that a disallowed component would trigger are reached.
            if (!InstallUninstallDependencies)
            {
                Log.Info("Install dependencies (CASL) DISABLED.");
                return;
            }

            // When the install-state feature is disabled, no no-op or component checks are made
            // and the method goes on to install or update. When it is enabled, a no-op run returns
            // without touching CASL, and a run that doesn't allow CASL removes any installed copy
            // instead.
            if (InstallState.CurrentState.Disabled)
            {
                Log.Info("InstallOrUpdateCASL::Feature disabled, continuing with old flow");

            }
            else
            {
                if (InstallState.CurrentState.IsNoOp)
                {
                    Log.Info("No Install (CASL) sequence allowed for current run");
                    return;
                }

                if (!InstallState.CurrentState.Allows(Enums.Components.CASL))
                {
                    Log.Info("Install dependencies (CASL) is Not Allowed.");
                    UninstallCASL();
                    return;
                }
            }
                
            // MSIInstallerCASLFile is tried first. If no file exists there, the path falls back to
            // a Dependencies folder under CommonApplicationData, with the file named by
            // TACLIENT_DEPENDENCIES_FILE_NAME. The fallback path is not itself checked for
            // existence here.
            string msiFile = MSIInstallerCASLFile;

            if (!File.Exists(msiFile))
            {
                string folderPathmsi = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                folderPathmsi = Path.Combine(folderPathmsi, "IXVEVO", "IXVEVO Touchpoint Analytics Client", "Dependencies", Constants.TACLIENT_DEPENDENCIES_FILE_NAME);
                msiFile = folderPathmsi;
            }

            // eventType starts as the generic install-or-update event and is narrowed to
            // CASL_INSTALL or CASL_UPDATE once the installed state is known. A failure caught
            // below therefore reports whichever stage had been reached.
            EventType eventType = EventType.CASL_INSTALLORUPDATE;
            string msgCASLInit = "Starting CASL install or update process";
            try
            {
                DataPayload.Create(Manifest, deployerName, eventType, EventResult.NOTSET, msgCASLInit).Upload();
                Log.Info(msgCASLInit);

                // My own msi downloads using cached data from version catalog utils component
                CaslMsiDownloaderViaVersionCatalog msiBinariesDownloader = MsiBinariesDownloaderFactoryHelper.CreateCaslMsiBinariesDownloaderInstance();
                // A download is attempted only when the catalog downloader says it can handle this
                // path. An error while assigning the catalog or downloading is logged and
                // swallowed, and the flow goes on to signature verification with whatever is at
                // msiFile.
                if (msiBinariesDownloader.CanDownload(msiFile))
                {
                    try
                    {
                        Log.Info("No using AppCatalogValidator instance, as need to download casl dependency. Using catalog to download casl dependency");
                        // AssignCatalog runs before DownloadCASLMSI because the download reads its
                        // file list from Manifest.Catalog.Files.
                        AssignCatalog(true, msiBinariesDownloader);
                        DownloadCASLMSI(Manifest.Catalog.Files, Constants.StartDownloadCASLDependency, msiFile, true);
                    }
                    catch(Exception variableException) 
                    {
                        Log.Info("Problem assigning Catalog. CASL Installation was cancelled." + "Exception :: " + variableException.Message);
                    }
                }

                // Verify MSI installer
                if (!VerifySignViaHashAndCert(msiFile, out string signInfo, msiBinariesDownloader))
                {
                    throw new Exception("MSI installer for CASL is not signed by IXVEVO, " + signInfo);
                }

                // The version read from the MSI itself is the one compared with the installed
                // version and reported in the success message.
                string installerLatestVersion = CASL.GetMSIVersion(msiFile);
                string ProductCode = Constants.TACLIENT_DEPENDENCIES_PRODUCT_CODE;
                // CASL Log file path
                string LogFilePath = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "LogDependency_InstallUpdate" + ".txt");
                // CASL is built with the fixed dependency product code, so the installed check and
                // installed version refer to that product whichever MSI file path is used.
                CASL casl = new CASL(ProductCode, msiFile, LogFilePath);

                // Install?
                bool firstTimeInstall = !casl.IsCASLDependencyInstalled();
                bool shouldUpdate = false;
                if (firstTimeInstall) // CASL NOT installed? -> install it
                {
                    eventType = EventType.CASL_INSTALL;
                    Log.Info("CASL dependency not found. Installing CASL dependency...");
                    // caslArg is passed unchanged to both Install and Update; it is null when the
                    // caller gives none.
                    casl.Install(caslArg);
                }
                else // CASL ALREADY installed? -> should update?
                {
                    eventType = EventType.CASL_UPDATE;
                    string installedVersion = casl.GetCASLDependencyVersionInstalled();
                    Log.Info("CASL dependency found. Version " + installedVersion);

                    // Compare versions: installed versus new version cached
                    shouldUpdate = installerLatestVersion != installedVersion;
                    if (shouldUpdate)
                    {
                        Log.Info("A new version (" + installerLatestVersion + ") of CASL dependency is avaialable. Updating version...");
                        Log.Info("Uninstalling old casl dependency version - " + installedVersion);
                        // The old version is removed through UninstallCASL before casl.Update
                        // runs. UninstallCASL catches its own errors and only records a warning,
                        // so a failed uninstall doesn't stop the update attempt.
                        UninstallCASL();
                        Log.Info("Install new CASL dependency - " + installerLatestVersion);
                        casl.Update(caslArg);
                    }
                    else
                    {
                        msgCASLInit = "CASL is already installed and updated. Version " + installedVersion;
                        Log.Info(msgCASLInit);
                        // The up-to-date case uploads NOTHING_TO_DO here and skips the
                        // success/failure report below, because neither flag is set.
                        DataPayload.Create(Manifest, deployerName, eventType, EventResult.NOTHING_TO_DO, msgCASLInit).Upload();
                    }
                }

                // Only runs that actually called Install or Update report SUCCESS or FAILURE,
                // based on the InstallationSuccess flag that the CASL object holds after the call.
                if (firstTimeInstall || shouldUpdate)
                {
                    if (casl.InstallationSuccess)
                    {
                        msgCASLInit = "CASL installed/updated with success. Version " + installerLatestVersion;
                        Log.Info(msgCASLInit);
                        DataPayload.Create(Manifest, deployerName, eventType, EventResult.SUCCESS, msgCASLInit).Upload();
                    }
                    else
                    {
                        msgCASLInit = "Error installing/updating CASL Dependency: " + casl.InstallationMessageError;
                        Log.Error(msgCASLInit);
                        DataPayload.Create(Manifest, deployerName, eventType, EventResult.FAILURE, msgCASLInit).Upload();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, the signature failure included, ends the process with the failure
                // error object set and a FAILURE payload under the event type reached so far.
                // Nothing is rethrown to the caller.
                msgCASLInit = "Problem trying to start CASL install or update process: " + ex.Message;
                InitFailureExceptionObject(ex, ErrorCodes.CASLInstallorUpdate);
                DataPayload.Create(Manifest, deployerName, eventType, EventResult.FAILURE, msgCASLInit).Upload();
            }
        }

        /// <summary>
        /// Uninstall CASL Dependency
        /// </summary>
        public void UninstallCASL()
        {
            // This is the same master switch as install. When it is off, the disallowed-component
            // branch of InstallOrUpdateCASL also leaves CASL in place.
            if (!InstallUninstallDependencies)
            {
                Log.Info("Uninstall dependencies (CASL) DISABLED.");
                return;
            }
            String msgCASLInit = "Starting CASL uninstall process";
            try
            {
                Log.Info(msgCASLInit);

                string ProductCode = Constants.TACLIENT_DEPENDENCIES_PRODUCT_CODE;
                // CASL Log file path
                string LogFilePath = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "LogDependency_Uninstall" + ".txt");

                // The product code alone identifies what to remove. The file passed is
                // MSIInstallerCASLFile, without the fallback path that install may use.
                CASL casl = new CASL(ProductCode, MSIInstallerCASLFile, LogFilePath);
                casl.Uninstall();
                if (casl.InstallationSuccess)
                {
                    msgCASLInit = "CASL Dependency uninstall success";
                    Log.Info(msgCASLInit);
                }
                else
                {
                    // An unsuccessful uninstall becomes an exception so that it shares the catch
                    // path, and the null-coalesce keeps the exception message non-null when CASL
                    // gave no error text. The error is recorded as a warning only, and the caller
                    // gets no return value to tell success from failure.
                    throw new Exception(casl.InstallationMessageError ?? "");
                }
            }
            catch (Exception ex)
            {
                msgCASLInit = "Error uninstalling CASL Dependency: " + ex.Message;
                InitWarningExceptionObject(ex, ErrorCodes.UninstallingCASLDependency);
            }
        }

        private void UpdateHPSAActiveHealth()
        {
            Log.Info("Checking HPSA and legacy ActiveHealth.");

            HpsaActiveHealthIntegration hpsa = new HpsaActiveHealthIntegration(ActiveHealthDummyExeFile);
            // Integration runs only when IsNeedHpsaIntegration says it is needed. Exceptions from
            // UpdateActiveHealth are not caught here and reach the caller.
            if (hpsa.IsNeedHpsaIntegration())
            {
                Log.Info("Deployer is HPSA and HPSA is installed. Previous ActiveHealth is found.");
                Log.Info("Starting HPSA Active Health integration.");

                hpsa.UpdateActiveHealth();

                Log.Info("HPSA Active Health integration success.");
            }
            else
            {
                Log.Info("No need HPSA and legacy ActiveHealth integration.");
                return;
            }
        }

        #endregion

        /// <summary>
        /// Returns true when the installed application lists HPSA among its deployers, or when the
        /// deployer name passed in is exactly "HPSA" (case-sensitive). A null application falls
        /// through to the name check alone.
        /// </summary>
        private bool HasDeployerHPSA(TAApplication applicationInstalled, string deployerName)
        {
            // If found configured deployer and has HPSA or set SSA for install/update, 
            // then install/update dependencies
            if ((applicationInstalled != null) && (applicationInstalled.HasDeployer("HPSA")))
            {
                return true;
            }

            // If is deployer HPSA by command line exe
            if (deployerName == "HPSA")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When an application is installed, its configuration decides: the result is true only if
        /// HPSA is its unique deployer and the passed name is "HPSA" or null/empty. A unique HPSA
        /// deployer with deployerName "OTHER" gives false. The name alone decides only when no
        /// application is installed. Exceptions from the application checks are logged and give
        /// false.
        /// </summary>
        private bool HasUniqueDeployerHPSA(TAApplication applicationInstalled, string deployerName = null)
        {
            try
            {
                // If found configured TAI deployer is unique deployer HPSA or set Deployer flag with unique HPSA for install/update, 
                if ((applicationInstalled != null))
                {
                    if (applicationInstalled.HasUniqueDeployer("HPSA") && deployerName == "HPSA")
                    {
                        return true;
                    }
                    else if (applicationInstalled.HasUniqueDeployer("HPSA") && string.IsNullOrEmpty(deployerName))
                    {
                        return true;
                    }
                    else
                        return false;
                }

                // If is deployer HPSA by command line argument
                if (deployerName == "HPSA")
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Log.Error("Problem checking if has only HPSA as deployer. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Replaces the shared objErrorHandler with a new one. Its status is the error code's hash
        /// code and its message is the code's description plus the exception message. The handler
        /// is stored on the exception under the failure key, without appending by default. Errors
        /// while building it are only logged.
        /// </summary>
        public void InitFailureExceptionObject(Exception exception, ErrorCodes errorCode, bool appendDataValue = false)
        {
            try
            {
                objErrorHandler = new ErrorHandler();
                objErrorHandler.StatusCode = errorCode.GetHashCode();
                objErrorHandler.StatusMessage = ExceptionSerializerUtils.GetEnumDescription(errorCode) + "\n" + exception.Message;
                ExceptionSerializerUtils.SetErrorHandlerValue(exception, ExceptionSerializerUtils.FailureExceptionKey, objErrorHandler, appendDataValue);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Works like the failure variant, but stores the handler under the warning key and appends
        /// to any existing value by default.
        /// </summary>
        public void InitWarningExceptionObject(Exception exception, ErrorCodes errorCode, bool appendDataValue = true)
        {
            try
            {
                objErrorHandler = new ErrorHandler();
                objErrorHandler.StatusCode = errorCode.GetHashCode();
                objErrorHandler.StatusMessage = ExceptionSerializerUtils.GetEnumDescription(errorCode) + "\n" + exception.Message;
                ExceptionSerializerUtils.SetErrorHandlerValue(exception, ExceptionSerializerUtils.WarningExceptionKey, objErrorHandler, appendDataValue);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        public void DeleteTMGraceFile()
        {
            // The file is deleted only when FileSystemUtils reports that it exists. Refresh
            // re-reads the file's state just before the delete.
            var fsInfo = new FileSystemUtils(Constants.TMGraceFilePath);
            if (fsInfo.FileInfo.Exists)
            {
                fsInfo.FileInfo.Refresh();
                fsInfo.FileInfo.Delete();
            }
        }

        public void SetTMSoftwareUpdateRegistryEntry()
        {           
            // The key under tpmUpdatePATH is opened for writing and must already exist. When it is
            // missing, only an error is logged and no value is written.
            var localKeyForUpdate = Registry.LocalMachine.OpenSubKey(tpmUpdatePATH, true);
                      
            if(localKeyForUpdate == null)
            {
                Log.Error("Registry entry not located. Unable to update windows registry");
            }

            if (localKeyForUpdate != null)
            {
                // The current local time is written in a fixed yyyy/MM/dd HH:mm:ss form with
                // invariant culture, so the stored string doesn't vary with the machine's regional
                // settings.
                localKeyForUpdate.SetValue("LastSPMUpdateInstalled", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
                localKeyForUpdate.Close();
            }
        }

        public void SetTMUpdateLastCheckedOnRegistryEntry()
        {
            var localKeyForUpdate = Registry.LocalMachine.OpenSubKey(tpmUpdatePATH, true);

            if (localKeyForUpdate == null)
            {
                Log.Error("Registry entry not located. Unable to update windows registry");
            }

            if (localKeyForUpdate != null)
            {
                // This follows the same pattern as the installed stamp but writes the
                // LastSPMUpdate value.
                localKeyForUpdate.SetValue("LastSPMUpdate", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
                localKeyForUpdate.Close();
            }
        }

        public void SetTMSAutoUpdateRegistryEntry()
        {
            // UpdateBefEnrollSuccess is set to "True" whenever DeviceEnrolled is missing, blank,
            // or anything other than "true" ignoring case. For example, "False" or "0" set the
            // flag, while "TRUE" leaves the key untouched. Both branches write the same value to
            // the same key.
            string DeviceEnrolled = RegistryUtils.ReadValue(Registry.LocalMachine, VersionManager._tmRegistryLocation, "DeviceEnrolled");

            if (string.IsNullOrWhiteSpace(DeviceEnrolled))
            {                
                var localkey = Registry.LocalMachine.OpenSubKey(VersionManager.tpmAutoUpdatePATH, true);

                if (localkey == null)
                {
                    Log.Error("Registry entry not located. Unable to update windows registry");
                }

                if (localkey != null)
                {                    
                    localkey.SetValue("UpdateBefEnrollSuccess", "True", RegistryValueKind.String);
                    localkey.Close();
                }
            }
            else if ((!string.IsNullOrEmpty(DeviceEnrolled)) && DeviceEnrolled.ToLower() != "true")
            {
                var localkey = Registry.LocalMachine.OpenSubKey(VersionManager.tpmAutoUpdatePATH, true);

                if (localkey == null)
                {
                    Log.Error("Registry entry not located. Unable to update windows registry");
                }

                if (localkey != null)
                {
                    localkey.SetValue("UpdateBefEnrollSuccess", "True", RegistryValueKind.String);
                    localkey.Close();
                }
            }
        }

        /// <summary>
        /// Decides whether the installed version has moved past the ring policy version, using a
        /// per-app cache file in the temp log folder so the decision carries over between calls.
        /// The result is false when ring policy is off (IsRingPolicyEnabled not above zero) or when
        /// appName matches none of the three names. Without a cache, the file is written only when
        /// the matching installation-success flag is set and the installed version is strictly
        /// newer than the policy version.
        /// </summary>
        public bool IsPolicyVerExpiredAndInstalledVerActive(string appName, string policy_version)
        {
            bool isExpired = false;

            if(rd.IsRingPolicyEnabled() > 0)
            {
                Version installedVersion;
                Version policyVersion;

                if (appName == "TM-Client")
                {                   
                    var fsPersistedPolicyValues_TM_Info = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TMRegVersion.cache"));
                    if (!fsPersistedPolicyValues_TM_Info.FileInfo.Exists)
                    {
                        PersistedPolicyValues RingVersion = null;
                        if (outputWriteDecision._isTMInstallationSuccess)
                        {
                            RingVersion = PersistedPolicyValues.GetInstance();
                            string getCurrentTMVer = GetCurrentTMVersion().ToString();

                            // A version string that Version cannot parse throws in its
                            // constructor. The exception is swallowed, leaving the result false
                            // and no cache written.
                            try
                            {
                                policyVersion = new Version(policy_version);
                                installedVersion = new Version(getCurrentTMVer);
                                
                                if (installedVersion.CompareTo(policyVersion) > 0)
                                {
                                    isExpired = true;
                                    RingVersion.TMPolicyValue = getCurrentTMVer;
                                    var jsonString = JsonConvert.SerializeObject(RingVersion);
                                    fsPersistedPolicyValues_TM_Info.WriteAllText(jsonString);
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                    else if (fsPersistedPolicyValues_TM_Info.FileInfo.Exists)
                    {
                        var getRegVersion = fsPersistedPolicyValues_TM_Info.ReadToEnd();
                        var PersistedPolicyValuesFromFileSysUtils = JsonConvert.DeserializeObject<PersistedPolicyValues>(getRegVersion);

                        try
                        {
                            Version getPersistedPolicyVersion = new Version(PersistedPolicyValuesFromFileSysUtils.TMPolicyValue);
                            Version p_Version = new Version(policy_version);

                            if(getPersistedPolicyVersion >= p_Version)
                            {
                                isExpired = true;
                            }
                            else if (getPersistedPolicyVersion < p_Version)
                            {
                                isExpired = false;
                                fsPersistedPolicyValues_TM_Info.FileInfo.Delete();
                            }
                        }
                        catch
                        {

                        }
                        
                    }                    
                }

                // The TA check is a separate if, so a "TM-Client" call also reaches the else
                // below. That branch tests only for "Plugin-Package" and does nothing more for TM.
                if (appName == "TA-Client")
                {                   
                    var fsPersistedPolicyValues_TA_Info = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TARegVersion.cache"));
                    if (!fsPersistedPolicyValues_TA_Info.FileInfo.Exists)
                    {
                        PersistedPolicyValues RingVersion = null;
                        if (outputWriteDecision._isTAInstallationSuccess)
                        {
                            RingVersion = PersistedPolicyValues.GetInstance();
                            string getCurrentTAVer = GetCurrentTAVersion().ToString();
                            try
                            {
                                policyVersion = new Version(policy_version);
                                installedVersion = new Version(getCurrentTAVer);

                                // Unlike the TM and plugin branches, an installed version equal to
                                // new Version() (0.0) is excluded, so a TA version reported as 0.0
                                // never counts as newer than the policy.
                                if (installedVersion.CompareTo(new Version()) != 0 && 
                                    installedVersion.CompareTo(policyVersion) > 0)
                                {
                                    isExpired = true;
                                    RingVersion.TAPolicyValue = getCurrentTAVer; 
                                    var jsonString = JsonConvert.SerializeObject(RingVersion);
                                    fsPersistedPolicyValues_TA_Info.WriteAllText(jsonString);
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                    else if (fsPersistedPolicyValues_TA_Info.FileInfo.Exists)
                    {
                        var getRegVersion = fsPersistedPolicyValues_TA_Info.ReadToEnd();
                        var PersistedPolicyValuesFromFileSysUtils = JsonConvert.DeserializeObject<PersistedPolicyValues>(getRegVersion);

                        try
                        {
                            Version getPersistedPolicyVersion = new Version(PersistedPolicyValuesFromFileSysUtils.TAPolicyValue);
                            Version p_Version = new Version(policy_version);

                            if (getPersistedPolicyVersion >= p_Version)
                            {
                                isExpired = true;
                            }
                            else if (getPersistedPolicyVersion < p_Version)
                            {
                                isExpired = false;
                                fsPersistedPolicyValues_TA_Info.FileInfo.Delete();
                            }
                        }
                        catch
                        {

                        }
                    }
                }
                else
                {
                    // The plugin case follows the TM pattern. It takes the installed version from
                    // RingForPluginsHelper and keeps PluginPkgPolicyValue in its own cache file.
                    if (appName == "Plugin-Package")
                    {                        
                        var fsPersistedPolicyValues_PluginPkg_Info = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "PluginPkgRegVersion.cache"));
                        if (!fsPersistedPolicyValues_PluginPkg_Info.FileInfo.Exists)
                        {
                            PersistedPolicyValues RingVersion = null;
                            if (outputWriteDecision._isPluginPkgInstallationSuccess)
                            {
                                RingVersion = PersistedPolicyValues.GetInstance();

                                string getCurrentPluginsVer = RingForPluginsHelper.GetInstalledVersionRingForPlugins().ToString();
                                try
                                {
                                    policyVersion = new Version(policy_version);
                                    installedVersion = new Version(getCurrentPluginsVer);

                                    if (installedVersion.CompareTo(policyVersion) > 0)
                                    {
                                        isExpired = true;
                                        RingVersion.PluginPkgPolicyValue = getCurrentPluginsVer;
                                        var jsonString = JsonConvert.SerializeObject(RingVersion);
                                        fsPersistedPolicyValues_PluginPkg_Info.WriteAllText(jsonString);
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }
                        else if (fsPersistedPolicyValues_PluginPkg_Info.FileInfo.Exists)
                        {
                            var getRegVersion = fsPersistedPolicyValues_PluginPkg_Info.ReadToEnd();
                            var PersistedPolicyValuesFromFileSysUtils = JsonConvert.DeserializeObject<PersistedPolicyValues>(getRegVersion);

                            try
                            {
                                Version getPersistedPolicyVersion = new Version(PersistedPolicyValuesFromFileSysUtils.PluginPkgPolicyValue);
                                Version p_Version = new Version(policy_version);

                                if (getPersistedPolicyVersion >= p_Version)
                                {
                                    isExpired = true;
                                }
                                else if (getPersistedPolicyVersion < p_Version)
                                {
                                    isExpired = false;
                                    fsPersistedPolicyValues_PluginPkg_Info.FileInfo.Delete();
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                }                          
            }

            return isExpired;
        }
        internal void RemoveSoftwareBackupReg()
        {
            try
            {
                // Each listed subtree under HKLM\SOFTWARE that currently opens is deleted in its
                // own try. A failure on one path, such as DeleteSubKey refusing a key that still
                // has subkeys, is logged and the remaining paths are still tried. The outer catch
                // covers failure to open SOFTWARE for writing.
                string[] softwarePoliciesReg = new string[]
                { @"IXVEVO\IXVEVO Analytics",
              @"MellaDor\IXVEVO Touchpoint Manager\Installer\Catalogs",
              @"Policies\MellaDor\IXVEVO Touchpoint Manager\Installer\Catalogs",
              @"MellaDor\IXVEVO Analytics"
            };
                RegistryKey softwareReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                foreach (var regPath in softwarePoliciesReg)
                {
                    if (softwareReg.OpenSubKey(regPath) != null)
                    {
                        try
                        {
                            Log.Info("Trying to delete reg path '{0}'", regPath);
                            softwareReg.DeleteSubKey(regPath, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error while removing SoftwarePoliciesReg. {0}", ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while removing SoftwarePoliciesReg. {0}", ex.Message);
            }

        }
        internal bool RemoveSoftwarePoliciesReg()
        {
            string softwarePoliciesReg = @"SOFTWARE\Policies\IXVEVO\IXVEVO Analytics";
            try
            {
                // Three values are removed from this policy key, and a missing value is ignored
                // because throwOnMissingValue is false. The method returns true whenever the key
                // opened, even if none of the values existed. It returns false when the key is
                // absent or an error occurs.
                RegistryKey softwareReg = Registry.LocalMachine.OpenSubKey(softwarePoliciesReg, true);
                Log.Info("Trying to delete OriginContent/TargetContent from reg path '" + softwarePoliciesReg + "'");
                if (softwareReg != null)
                {
                    softwareReg.DeleteValue("OriginContent", false);
                    softwareReg.DeleteValue("TargetContent", false);
                    Log.Info("Successfully deleted OriginContent/TargetContent if avail Software-Policies Reg path.");
                    softwareReg.DeleteValue("CCConfigPerDayHttpRetry", false);
                    return true;
                }
                else
                {
                    Log.Info("No Reg path found '" + softwarePoliciesReg + "'");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while removing SoftwarePoliciesReg. {0}", ex.Message);
            }
            return false;
        }
        private void IsTMDevicesAlreadyInRing()
        {
            try
            {
                var localKeyForTMState = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\IXVEVO\IXVEVO Touchpoint Manager", true);

                string valIsTMInRing = "";

                if (localKeyForTMState != null)
                {
                    // GetValue falls back to an empty string when the value is missing, so an
                    // absent flag counts as not in the ring and the check below runs.
                    valIsTMInRing = localKeyForTMState.GetValue("IsTMInRing", "").ToString(); 
                }

                if (valIsTMInRing != "1")
                {
                    outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                    // The in-ring flag is set on the shared decision object and persisted as "1"
                    // only when TM catalog utils are loaded and rd reports the installed TM
                    // version as not expired. Once "1" is stored, later calls skip the check. All
                    // exceptions are swallowed.
                    if (_tmCatalogUtils != null && !rd.IsCurInstalledVersionExpired("TM-Client", _tmCatalogUtils, true))
                    {
                        outputWriteDecision._isTMDevicesAlreadyInRing = true; 
                        localKeyForTMState.SetValue("IsTMInRing", "1", RegistryValueKind.String);
                    }
                }                
            }
            catch
            {

            }
        }

        private void IsTADevicesAlreadyInRing()
        {
            try
            {
                // This is the TA counterpart of the TM check. It uses the same policy key, but
                // with IsTAInRing, _taCatalogUtils and the TA flag.
                var localKeyForTAState = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\IXVEVO\IXVEVO Touchpoint Manager", true);

                string valIsTAInRing = "";

                if(localKeyForTAState != null)
                {
                    valIsTAInRing = localKeyForTAState.GetValue("IsTAInRing", "").ToString();                    
                }

                if(valIsTAInRing != "1")
                {                   
                    outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                    if (_taCatalogUtils != null && !rd.IsCurInstalledVersionExpired("TA-Client", _taCatalogUtils, true))
                    {
                        outputWriteDecision._isTADevicesAlreadyInRing = true;
                        localKeyForTAState.SetValue("IsTAInRing", "1", RegistryValueKind.String);
                    }                          
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns if the uninstall registry entry of IXVEVO Touchpoint Manager exists.
        /// </summary>
        /// <returns></returns>
        public bool IsTMMSINotInstalled()
        {
            
            // The result is true when the uninstall entry for the fixed product code opens under
            // HKLM, so true means the entry exists. On 64-bit Windows the WOW6432Node path is
            // checked; otherwise the native Uninstall path is used.
            bool appNotFound = false;

            if (Environment.Is64BitOperatingSystem)
            {
                // check registry
                if ((Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{24CB35EB-F445-4061-8C3A-67D5631996C5}", true) != null))
                {
                    appNotFound = true;
                }
            }
            else
            {
                // check registry
                if (Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{24CB35EB-F445-4061-8C3A-67D5631996C5}", true) != null)
                {
                    appNotFound = true;
                }
            }
            return appNotFound;
        }

        public Version GetCurrentTMVersion()
        {
            return GetCurrentVersion(MFDSource.TMService);
        }

        public Version GetCurrentTAVersion()
        {
            // Before the TA version is returned, it is also handed to an
            // UpdateVersionInServiceFactory built for GetTAInstalledVersion.
            Version currentVersion = GetCurrentVersion(MFDSource.TAService);
            new UpdateVersionInServiceFactory(TAServiceConstants.GetTAInstalledVersion).Invoke(currentVersion);
            return currentVersion;
        }

        private Version GetCurrentVersion(MFDSource source)
        {
            Version version;
            InstallerType installerType;
            // GetInstalledVersion reports an installer type as well, but it is discarded and only
            // the version is returned.
            source.GetInstalledVersion(out version, out installerType);

            return version;
        }


        /// <summary>
        /// Checks if TM can be updated and installs or updates TM without
        /// version catalog information.
        /// </summary>
        /// <param name="ShowUi"></param>
        private void UpdateDAASClient(bool ShowUi = false)
        {
            Log.Info("UpdateDAASClient : Update TM client without version catlog information");
            try
            {
                Version currentVersion = GetCurrentTMVersion();

                // When the metastore holds a latest version, an update is wanted only if that
                // version is newer than the installed TM version and GetLatestTMMSIDownloadURL
                // returns non-zero. Otherwise CheckForTMUpdate decides, with the same non-zero
                // requirement. For example, "6.0.0" over an installed 5.9.0 with a non-zero URL
                // result gives true.
                bool updateCriteria = false;
                string latestmsiversion = MetaStoreHelper.GetMetaData("tmlatest-version-v1");
                if (!string.IsNullOrEmpty(latestmsiversion))
                {
                    Version version_latestmsiversion = new Version(latestmsiversion);
                    updateCriteria = (version_latestmsiversion.CompareTo(currentVersion) > 0) && UpgradeHelper.GetLatestTMMSIDownloadURL() != 0;
                }
                else
                {
                    updateCriteria = (UpgradeHelper.GetLatestTMMSIDownloadURL() != 0) && (UpgradeHelper.CheckForTMUpdate(currentVersion));
                }

                // The context's InstalledVersion comes from LatestMSIVersion, not from the
                // currentVersion read above.
                Version installedVersion = LatestMSIVersion;

                InstallOrUpdateContext context = new InstallOrUpdateContext()
                {
                    InstalledVersion = installedVersion,
                    Source = Enums.MFDSource.TMService,
                    UpdateCriteria = updateCriteria
                };
                
                var strategiesList = new List<IInstallOrUpdateStrategy>
                {
                    new UnsupportedOSStrategy(),
                    new UnsupportedDotNetStrategy(),
                    new NoUpdateCriteriaStrategy()
                };
                
                // Iterate through the above list and invoke the strategy handle
                // wherever applicable and break out of loop
                foreach (var strategy in strategiesList)
                {
                    // Strategies are tried in list order, and the first whose CanHandle accepts
                    // the context handles it and ends the method. An unsupported OS is therefore
                    // reported ahead of an unsupported .NET or a missing update criterion. The
                    // exit code is only logged, and no update policy is recorded on this path.
                    if (strategy.CanHandle(context))
                    {
                        ExitCodes code = strategy.Handle(context);
                        Log.Info($"TM upgrade scenario [{strategy.GetType()}] failed. Reason: {code}");
                        return;
                    }
                }

                if (updateCriteria)
                {
                    // currentInstallStep starts at 5 and is passed by ref, so the
                    // download-and-install routine can change it. The policy update that follows
                    // records InstallTMResult with a note that this path ran because the version
                    // catalog download failed.
                    int currentInstallStep = 5;
                    DownloadAndInstallDaasClient(ref currentInstallStep, Constants.VersionManager, null, false, ShowUi);
                    _updatePolicy(InstallTMResult, null, null, null, null, null, null, null, null, null, null, null, null, null, ", executed when version catalog download failed");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a metastore value that Version cannot parse, is recorded
                // as a Completed action with Failure status plus the exception message.
                _updatePolicy(InstallTMResult, null, null, null, ActionEnum.Completed, ActionStatusEnum.Failure, null, null, null, null, null, null, null, null, ", Error in TM update while versioncatlog download failed." + ex.Message);
            }
        }

        private bool InstallTMDependencies()
        {
            // The method returns true when no install is needed, when the toggle below is unset or
            // false, or when the installer exits with Success. Any exception, a non-success exit
            // code included, logs a service-state event and returns false.
            int exitCode = ((int)ExitCodes.Failed); // Error

            try
            {
                Log.Info("Starting TM dependencies installation");

                bool shouldInstall = true;
                shouldInstall = CheckIfNeedVCRedistInstall();

                Log.Info("shouldInstall :" + shouldInstall);

                if (shouldInstall)
                {
                    string InstallTMDeps = "Check If VCRedist needs to be installed:" + shouldInstall;
                    LogServiceStateEvents(MFDSource.TMService, InstallTMDeps);

                    Log.Info("CheckIfNeedVCRedistInstall ", InstallTMDeps);

                    // This is a second gate: even when VCRedist is needed, installation goes ahead
                    // only if the config toggle reads true. A missing value counts as false.
                    shouldInstall = TAIConfig.GetInstance().ReadBool("repairCondition.installVCRedist") ?? false;

                    if (!shouldInstall)
                    {
                        Log.Info("Not trying VCRedist installation as repairCondition.installVCRedist toggle is not set");
                        return true;
                    }

                    // The download goes to the temp log folder, and the start info below expects
                    // VC_redist.x86.exe in that same folder, so the two paths must stay in step.
                    DownloadManager.DownloadBinaryFile("https://downloads.example/master/windows/smarthealth/latest/VC_redist.x86.exe", Constants.TAINSTALLER_LOGFOLDER_TEMP, Constants.TMDependency);
                    // make sure the windows installer service is not running, before installing VCRedist.
                    MsiUtils.WaitForMsiExec(5);

                    ProcessStartInfo psi = new ProcessStartInfo()
                    {
                        UseShellExecute = false,
                        FileName = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "VC_redist.x86.exe"),
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    // The downloaded file must carry a signature that Windows accepts before it is
                    // started. Otherwise the thrown exception ends in the catch and the method
                    // returns false.
                    if (!SecurityUtils.IsTrustedByWindows(new FileInfo(psi.FileName)))
                    {
                        throw new Exception($"'{psi.FileName}' has no signature that Windows trusts");
                    }

                    //Verb is used to set Admin previlage
                    string argument = "/passive /norestart";
                    psi.Verb = "runas";
                    psi.Arguments = argument;

                    var proc = Process.Start(psi);
                    // WaitForExit waits at most PROCESSWAIT_MILLISECONDS. If the process is still
                    // running after that, reading ExitCode throws InvalidOperationException, and
                    // the catch turns it into a false return.
                    proc.WaitForExit(Constants.PROCESSWAIT_MILLISECONDS);
                    exitCode = proc.ExitCode;
                    Log.Info("TM Depencies installed with exit code", proc.ExitCode);
                    if (exitCode != (int)ExitCodes.Success)
                    {
                        throw new Exception($"execute step InstallTMDependencies failed with #{exitCode}");
                    }                   
                }               
            }
            catch (Exception ex)
            {
                string InstallTMDeps = "Error executing VC REDIST MSI, Exception: " + ex;
                LogServiceStateEvents(MFDSource.TMService, InstallTMDeps);

                Log.Error("InstallTMDependencies install error", ex.Message);
                return false;
            }
            return true;
        }
    }
}
