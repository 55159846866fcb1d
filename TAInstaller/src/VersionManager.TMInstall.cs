/*
 * Runs the TM client's install or update, and sets up ring-based deployment state for the TM, TA
 * and plugin package clients. PrepareForRingDeployment reads the installed versions and the ring
 * policy versions, loads the version catalog, and fills _tmCatalogUtils, _taCatalogUtils and
 * _pluginPkgCatalogUtils. StartTMInstallOrUpdate reads _tmCatalogUtils and hands off to
 * UpdateDAASClient when it is null. Otherwise it creates a binaries downloader, restores the
 * installed package and compares the catalog version with the installed one. When the catalog
 * version is newer, it installs the dependencies and then the client. Outcomes are recorded
 * through _updatePolicy, the shared outputWriteDecision flags and device policy events, which the
 * finally blocks write.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Configuration.Install;
using System.Management;
using System.ServiceProcess;
using System.Diagnostics;
using System.Linq;
using TAInstaller.Interfaces;
using TAInstaller.Util;
using TAInstaller.Helpers;
using TAInstaller.Enums;
using TAInstaller.Model;
using TAInstaller.Util.Recovery;
using TAInstaller.Helpers.Events;

using VersionCatalogLib;

using Microsoft.Win32.TaskScheduler;
using static TAInstaller.Util.Constants;


using TAInstaller.Ring;

using CommonHelperLibrary.Utils;
using TAInstaller.CatalogManager.Utils;
using TAInstaller.RingForPluginsNamespace;

using System.Runtime.ConstrainedExecution;

namespace TAInstaller
{
    public partial class VersionManager
    {
        /// <summary>
        /// The out values tell the caller how to treat the run. errorMsg collects failure text.
        /// appInstalledOrUpdate is true when the client is already current or
        /// DownloadAndInstallDaasClient was reached. ignorePolicyResult is true when the pre-steps
        /// failed or nothing needed installing. Some exceptions are rethrown rather than reported:
        /// the mark-for-deletion case, an ArgumentException, and any other failure while assigning
        /// the catalog.
        /// </summary>
        public void StartTMInstallOrUpdate(bool showUI, out string errorMsg, out bool appInstalledOrUpdate, out bool ignorePolicyResult)
        {
            // Clears any catalog left on Manifest before the out parameters are reset, so this run
            // starts without one.
            Manifest.Catalog = null;
            errorMsg = string.Empty;
            appInstalledOrUpdate = false;
            ignorePolicyResult = false;
            try
            {
                ExecutePreSteps();
            }
            catch (Exception exc)
            {
                // A pre-step failure is logged and written to the event log as information only,
                // not as an error. The method then returns without throwing, and
                // ignorePolicyResult tells the caller to disregard the policy result.
                string msg = "Not able to StartInstallOrUpdate; Reason: " + exc.Message;
                Log.Info(msg);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.PreStepFailure, "StartInstallOrUpdate", EventLogEntryType.Information, "HPTADiag");
                ignorePolicyResult = true;
                return;
            }

            // The decision object is shared, so flags set here stay visible to the code that later
            // decides which initial and completion events get written.
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();

            // This throw comes before the outer try, so neither the catch that appends to errorMsg
            // nor the finally block runs for it. The flags set just before are all that record the
            // failure.
            if (ServiceStatus.GetMFDStatusTM)
            {
                Log.Info("TM Service is in Mark for deletion. Installation was cancelled");
                outputWriteDecision._isToCreateTMInitialEvent = true;
                outputWriteDecision._isTMInstallationFailed = true;
                outputWriteDecision._isToCreateTMComSucFailedEvent = true;
                errorMsg = errorMsg + "TM Service is in Mark for deletion.";
                throw new Exception("TM Service is in Mark for deletion. ");
            }

            // When no TM catalog util was prepared, control passes to UpdateDAASClient and the
            // method returns with appInstalledOrUpdate still false.
            if (_tmCatalogUtils == null)
            {
                //get from daas.
                UpdateDAASClient(false);
                return;
            }

            
            
            
            try
            {
               
                string resultMsg = string.Empty;
                Log.Info("Assigning Catalog...");
                IMsiDownloadAndValidator binariesDownloader = null;
               
               
                try
                {
                   
                    // _tmCatalogUtils has already been checked as non-null above, so the factory
                    // is given the catalog utils together with the TM service source.
                    binariesDownloader = _tmCatalogUtils != null ? MsiBinariesDownloaderFactoryHelper.CreateMsiBinariesDownloaderInstance(rd,
                        _tmCatalogUtils, MFDSource.TMService) : MsiBinariesDownloaderFactoryHelper.CreateMsiBinariesDownloaderInstance(rd,
                        MFDSource.TMService);
                    if (!string.IsNullOrWhiteSpace(resultMsg))
                    {
                       
                        Log.Info(resultMsg);
                    }
               
                    binariesDownloader.GetBinariesLocalSourcePath();

                    bool isRestoreInstalled = true;
                    string customOutputDescription = string.Empty;
                    // The installer type selects the restore path. Msi restores through the
                    // downloader cast with as, so a downloader of another type is passed as null.
                    // NonMsi restores from the first-version manifest catalog files. Any other
                    // type leaves isRestoreInstalled true, and the run continues.
                    var installerType = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TMService);
                    if (installerType == InstallerType.Msi)
                        isRestoreInstalled = MsiUtils.RestoreInstalledMsi(ClientType.TMClient, binariesDownloader as MsiDownloaderViaVersionCatalog, out customOutputDescription);
                    else if(installerType == InstallerType.NonMsi)
                        isRestoreInstalled = MsiUtils.RestoreInstalledLHAgentMSI(Constants.InstallFirstVersionManifestCatalogFiles);
                    Log.Info($"Restore process is done :: '{isRestoreInstalled}'");
                    // A failed restore sets the initial, completion and failure flags and records
                    // InstallFailure with the restore's description. It then returns without
                    // throwing, so the finally block still runs.
                    if (!isRestoreInstalled)
                    {
                        outputWriteDecision._isToCreateTMInitialEvent = true;
                        outputWriteDecision._isToCreateTMComSucFailedEvent = true;
                        outputWriteDecision._isTMInstallationFailed = true;
                        Log.Info($"Failed to restore for {installerType}-v{_currentTMVersion}");
                        _updatePolicy(InstallTMResult, null, null, null, ActionEnum.Completed, ActionStatusEnum.Failure, null, null, null, null, null, null, null, Convert.ToInt64(ErrorCodes.InstallFailure),
                         $"Failed to restore for {installerType}-v{_currentTMVersion}. Additional Info: {customOutputDescription}", null, null);
                        return;
                    }
                    
                }
                catch (Exception exception)
                {
                    Log.Info("Problem assigning Catalog. Installation was cancelled.");
                    errorMsg = errorMsg + "Problem assigning Catalog. Installation was cancelled.";
                    // PolicyErrorMsg is only filled when empty, so a message recorded earlier in
                    // the run is kept.
                    if (TAIProxyResult.PolicyErrorMsg == null)
                        TAIProxyResult.PolicyErrorMsg = exception.Message;
                    // Typed failures get their own code only when no code was set yet. An
                    // ArgumentException is rethrown at once, without setting the failure flag. Any
                    // other exception overwrites both the code (with its HResult) and the message.
                    if (exception is InvalidDataException)
                    {
                        if (!TAIProxyResult.PolicyErrorCode.HasValue)
                            TAIProxyResult.PolicyErrorCode = Convert.ToInt32(ErrorCodes.DecompressContentError);
                    }
                    else if (exception is WebException)
                    {
                        if (!TAIProxyResult.PolicyErrorCode.HasValue)
                            TAIProxyResult.PolicyErrorCode = Convert.ToInt32(ErrorCodes.WebException);
                    }
                    else if (exception is ArgumentException)
                    {
                        throw;
                    }
                    else
                    {
                        TAIProxyResult.PolicyErrorCode = exception.HResult;
                        TAIProxyResult.PolicyErrorMsg = exception.Message;
                    }
                    outputWriteDecision._isTMInstallationFailed = true;
                    // The rethrow reaches the outer catch, which appends the message to errorMsg
                    // and throws again.
                    throw;
                }

                Log.Info("Checking for existing versions installed.");
                // This check sits outside the inner try below. Its ArgumentException therefore
                // skips the InstallFailure policy update and goes straight to the outer catch.
                if (_tmCatalogUtils?.GetValidApplicationCatalog() == null)
                {
                    throw new ArgumentException("No valid tm-app-catalog was found");
                }

                var catalog = _tmCatalogUtils.GetValidApplicationCatalog();
                Log.Info("Catalog version {0} assigned sucessfully.", catalog.AppVersion);
                // A null IsMSISupported counts as false, so the catalog must say explicitly that
                // MSI is supported.
                if (!(catalog.IsMSISupported ?? false))
                {
                    throw new ArgumentException("non MSI upgrade is not supported");
                }
                try
                {
                    // Records the version installed before any update, for later policy events.
                    _devicePolicy.SetTMInitialCurrentVer(_currentTMVersion.ToString());

                    // The target version comes from the downloader's catalog. If AppVersion is
                    // malformed, new Version throws, and the catch below reports the failure as
                    // InstallFailure.
                    Version taVersion = new Version(binariesDownloader.GetValidApplicationCatalog(out string filePath).AppVersion);
                    
                    SetTMInstallingVersion(taVersion.ToString());
                    //check if already one version is installed

                    bool isTMVersionEmpty = _currentTMVersion.CompareTo(new Version()) == 0;
                    bool isTAVersionHigher = taVersion.CompareTo(_currentTMVersion) > 0;

                    // The client is already at or above the catalog version. Success is reported
                    // and the caller is told to ignore the policy result. The remaining components
                    // are then repaired through the parent, if there is one.
                    if (!isTMVersionEmpty && !isTAVersionHigher)
                    {
                        ignorePolicyResult = true;
                        appInstalledOrUpdate = true;
                        _updatePolicy(InstallTMResult, null, null, null, ActionEnum.Completed, ActionStatusEnum.Success, null, null, null, null, null, null, null, Convert.ToInt64(ExitCodes.Success.GetHashCode()),
                            ExceptionSerializerUtils.GetEnumDescription(ExitCodes.Success) ?? "", null, null);

                        CompleteTMInstallOrUpdateAction(isParentSmarthHealth, isParentTMAgent);

                        return;
                    }

                    // The client is installed only after its dependencies succeed. The retry count
                    // is passed by ref, so the installer can consume it.
                    if (InstallTMDependencies())
                    {
                        int retryCount = rd.GetTMRetryCount();
                        DownloadAndInstallDaasClient(ref retryCount, Constants.VersionManager, _tmCatalogUtils, isTMVersionEmpty, showUI);
                        appInstalledOrUpdate = true;
                    }
                    else
                    {
                        Log.Info("InstallTMDependencies failed hence not installing TM");
                    }

                }                
                catch (Exception exception)
                {
                    // The exception is swallowed here. The policy records InstallFailure without
                    // setting action or status, and flow continues to the ring step, which sees no
                    // success flag.
                    Log.Info("Error in Executing TM: " + exception.Message);
                    _updatePolicy(InstallTMResult, null, null, null, null, null, null, null, null, null, null, null, null, (long)ErrorCodes.InstallFailure,
                        ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.InstallFailure) + ";", null, null);
                    outputWriteDecision._isTMInstallationFailed = true;
                }

                // Unlike the checks that need a value above 0, this also runs when
                // IsRingPolicyEnabled returns 0. A successful install removes the grace file and
                // reconciles the DaaS policy version.
                if (outputWriteDecision._isTMInstallationSuccess && rd.IsRingPolicyEnabled() >= 0)
                {
                    FileInfo fileCheck = new FileInfo(TAInstaller.Util.Constants.TMGraceFilePath);
                    fileCheck.Refresh();
                    if (fileCheck.Exists)
                        fileCheck.Delete();

                    string currentTMVersion = GetCurrentTMVersion().ToString();
                    string daasPolicyTMVersion = rd.getRingPolicyDAASVersion();
                    if (IsPolicyVerExpiredAndInstalledVerActive("TM-Client", daasPolicyTMVersion) ||
                        (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(daasPolicyTMVersion)))
                    {
                        daasPolicyTMVersion = currentTMVersion;
                        rd.SetRingPolicyDaaSVersion(currentTMVersion);
                    }

                    if (_tmCatalogUtils != null) {
                        // Records the install result for TM-Client, pairing the installed version
                        // with the policy version worked out above.
                        ApplicationInstallResult tmInstallResult = InstallTMResult;
                        tmInstallResult = rd.CreateApplicationInstallObject("TM-Client", ref _tmCatalogUtils, currentTMVersion,
                        daasPolicyTMVersion, ref tmInstallResult, false);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from this try (catalog assignment, unsupported catalog) reach the
                // caller with their message appended after "; ".
                errorMsg = errorMsg + "; " + e.Message;
                throw;
            }
            finally
            {
                // This runs on every exit from the outer try, including the early returns after a
                // failed restore or an up-to-date check. When a failure leaves no DaaS policy
                // version under enabled rings, the installing version is used as the policy value.
                if (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyDAASVersion()) && InstallTMResult.ActionStatus == ActionStatusEnum.Failure)
                {
                    InstallTMResult.PolicyValue = GetTMInstallingVersion(); //verify the ring/daas policy value, if not found set installing version in it
                }

                // With rings off (<=0), the initial non-version policy events are generated, but
                // only when the NonVersionPolicy.cache file exists in the temp log folder. Each
                // event also needs its own flag on the decision object.
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    FileSystemUtils gracePolicyFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "NonVersionPolicy.cache"));
                    if (_devicePolicy != null && gracePolicyFile.FileInfo.Exists)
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
                }

            }
        }

        /// <summary>
        /// Once the TM MSI install is completed, this function will remediate the remaining TM components via same/parent TM.
        /// This will take care of TM UI and Agent installation.
        /// </summary>
        /// <param name="isParentSmarthHealth"></param>
        /// <param name="isParentTMAgent"></param>
        private void CompleteTMInstallOrUpdateAction(bool isParentSmarthHealth, bool isParentTMAgent = false)
        {
            // Repair runs only when the caller is one of the two parent processes. A direct run
            // returns without touching the components.
            if (!isParentSmarthHealth && !isParentTMAgent)
            {
                return;
            }

            string parent = string.Empty;
            // When both flags are set, the first parent label is used. The label only appears in
            // log lines.
            parent = isParentSmarthHealth ? "IXVEVO Services Scan" : "IXVEVO Touch Point Manager Agent";
            Log.Info("########### Starting TM component repair install through {0}", parent);

            //MsiRecovery is custom class, to start the missing components installation for TM and TA.
            MsiRecovery msiRecovery = new MsiRecovery();
            //Start the process to install TM components
            if (msiRecovery.RepairTMComponents())
            {
                // Only success is logged; a failed repair returns without any message.
                Log.Info("As a part of {0} remediation MSI has been repaired successfully", parent);
            }
        }

        /// <summary>
        /// Reads the installed versions and the three ring policy strings once at the start. The
        /// finally block later compares the TA and plugin package policies against these snapshots,
        /// while some TM checks read the DaaS value from rd again. Any exception is recorded
        /// through InitFailureExceptionObject and rethrown, after the finally block has run.
        /// </summary>
        public void PrepareForRingDeployment(List<string> lstArgs)
        {
            _currentTAVersion = GetCurrentTAVersion();
            _currentTMVersion = GetCurrentTMVersion();
            _currentPluginPkgVersion = GetCurrentPluginPkgVersion();
            string taRingPolicy = rd.getRingPolicyTAVersion();
            string tmRingPolicy = rd.getRingPolicyDAASVersion();
            string pluginPkgRingPolicy = rd.getRingPolicyPluginPkgVersion();

            // Stays false until the version catalog loads. The finally block uses it to decide
            // whether to fetch missing catalog utils.
            bool useVersionFlow = false;

            try
            {
                // Like the service monitor steps below, the status log is diagnostic only: where
                // the services cannot be listed, the deployment goes on.
                try
                {
                    LogSHServiceStatus();
                }
                catch (Exception shStatusException)
                {
                    Log.Error("Unable to log the SH service status. " + shStatusException.Message);
                }
                // These steps run outside the status-log try, so their exceptions go to the outer
                // catch and stop the deployment.
                InstallServicesMonitor.KillChildProcessWithBadServcieStatus();
                InstallServicesMonitor.DetectServicesMarkedForDeletion();
                SetProductCodes();
                useVersionFlow = TryLoadVersionCatalog();
                // The device policy object is built from the manifest and arguments after the
                // catalog load. Both the ring branches and the finally block write versions into
                // it.
                _devicePolicy = new DevicePolicyEvent(Manifest, lstArgs);

                // Without the version catalog, all three utils are cleared. The finally block
                // still runs: it fetches no utils, but still records install objects and generates
                // the initial policy event.
                if (!useVersionFlow)
                {
                    _taCatalogUtils = null;
                    _tmCatalogUtils = null;
                    _pluginPkgCatalogUtils = null;
                    return;
                }

                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                // Ring handling needs a value above 0. A value of 0 or less takes the non-ring
                // branches in the finally block.
                if (rd.IsRingPolicyEnabled() > 0)//Rings in this space
                {
                    #region TM
                    // TM is skipped when its ring policy string is empty. The finally block then
                    // fetches its util without ring handling.
                    if (!string.IsNullOrEmpty(tmRingPolicy))
                    {
                        try
                        {
                            rd.SetCurrentTMVersion(_currentTMVersion);
                            _tmCatalogUtils = rd.GetCatalogUtilObject("TM-Client");
                            // IsPolicyVersionFound is called only when a util was returned; a null
                            // util leaves the invalid-version flag false.
                            outputWriteDecision._isTMRingInvalidVersion = _tmCatalogUtils != null && !_tmCatalogUtils.IsPolicyVersionFound();
                            if (_tmCatalogUtils != null) //Version found only with local tm-app-catalog, when internet is not accessible
                            {
                                IsTMDevicesAlreadyInRing();
                                _devicePolicy.SetTMInitialCurrentVer(_currentTMVersion.ToString());
                                _devicePolicy.SetTMRingInstallingVersion(_tmCatalogUtils.GetValidApplicationCatalog().AppVersion);
                                SetTMInstallingVersion(_tmCatalogUtils.GetValidApplicationCatalog().AppVersion);

                                if (_currentTMVersion.CompareTo(StringUtils.GetVersionFromString(rd.getRingPolicyDAASVersion())) < 0)
                                    IsTMTAPluginPkgRingPolicyApplied(ref _tmCatalogUtils, rd, tmRingPolicy, "TM-Client");
                                else
                                {
                                    _valuesUpdateManager.TriggerUpdatePropertyEventHandler(InstallTMResult,
                                        new PropertyInfoEventArgs { Name = "Action", Value = ActionEnum.Completed},
                                        new PropertyInfoEventArgs { Name = "ActionStatus", Value = ActionStatusEnum.Success});
                                }
                            }
                        }
                        catch (DeserializeException cc)
                        {
                            // A bad version catalog is recorded as a warning, marks TM as failed
                            // and is rethrown. The outer catch then also records a manifest
                            // failure.
                            Log.Info("Deserialization failed for versioncatalog.json"+cc.Message);
                            InitWarningExceptionObject(cc, ErrorCodes.DeserialzeFailedforVersionCatalog, true);
                            outputWriteDecision._isTMInstallationFailed = true;
                            throw;
                        }
                    }
                    #endregion TM

                    #region TA
                    // The TA section mirrors the TM section, using the TA ring policy, TA utils
                    // and InstallTAResult.
                    if (!string.IsNullOrEmpty(taRingPolicy))
                    {
                        try
                        {
                            rd.SetCurrentTAVersion(_currentTAVersion);
                            _taCatalogUtils = rd.GetCatalogUtilObject("TA-Client");
                            outputWriteDecision._isTARingInvalidVersion = _taCatalogUtils != null && !_taCatalogUtils.IsPolicyVersionFound();
                            if (_taCatalogUtils != null) //Version found only with local tm-app-catalog, when internet is not accessible
                            {
                                IsTADevicesAlreadyInRing();
                                _devicePolicy.SetTAInitialCurrentVer(_currentTAVersion.ToString());
                                _devicePolicy.SetTACRingInstallingVersion(_taCatalogUtils.GetValidApplicationCatalog().AppVersion);
                                SetTAInstallingVersion(_taCatalogUtils.GetValidApplicationCatalog().AppVersion);
                                if (_currentTAVersion.CompareTo(StringUtils.GetVersionFromString(rd.getRingPolicyTAVersion())) < 0)
                                    IsTMTAPluginPkgRingPolicyApplied(ref _taCatalogUtils, rd, taRingPolicy, "TA-Client");
                                else
                                {
                                    // Only the TA at-or-above branch sets RerunTACoreSpecialCase
                                    // before marking the result completed.
                                    RerunTACoreSpecialCase = true;
                                    _valuesUpdateManager.TriggerUpdatePropertyEventHandler(InstallTAResult,
                                        new PropertyInfoEventArgs { Name = "Action", Value = ActionEnum.Completed },
                                        new PropertyInfoEventArgs { Name = "ActionStatus", Value = ActionStatusEnum.Success });
                                }
                            }
                        }
                        catch (DeserializeException dc)
                        {
                            Log.Info("Deserialization failed for versioncatalog.json"+dc.Message);
                            InitWarningExceptionObject(dc, ErrorCodes.DeserialzeFailedforVersionCatalog, true);
                            outputWriteDecision._isTAInstallationFailed = true;
                            throw;
                        }
                    }
                    #endregion TA


                    #region Plugin package

                    // Plugin package errors are only logged, so a plugin problem does not cancel
                    // the TM or TA deployment prepared above.
                    try
                    {
                        if (RingForPluginsSingleton.GetInstance().ShouldRunRingsForPlugins() && !string.IsNullOrEmpty(pluginPkgRingPolicy))
                        {
                            rd.SetCurrentPluginPkgVersion(_currentPluginPkgVersion);
                            _pluginPkgCatalogUtils = rd.GetCatalogUtilObject("Plugin-Package");
                            outputWriteDecision._isPluginPkgRingInvalidVersion = _pluginPkgCatalogUtils != null && !_pluginPkgCatalogUtils.IsPolicyVersionFound();
                            if (_pluginPkgCatalogUtils != null) //Version found only with local tm-app-catalog, when internet is not accessible
                            {
                                IsPluginPkgAlreadyInRing();
                                // The installed plugin version is replaced with the
                                // ring-for-plugins value before it is recorded and compared with
                                // the policy.
                                _currentPluginPkgVersion = RingForPluginsHelper.GetInstalledVersionRingForPlugins();
                                _devicePolicy.SetPluginPkgInitialCurrentVer(_currentPluginPkgVersion.ToString());
                                _devicePolicy.SetPluginPkgRingInstallingVersion(_pluginPkgCatalogUtils.GetValidApplicationCatalog().AppVersion);
                                SetPluginPkgInstallingVersion(_pluginPkgCatalogUtils.GetValidApplicationCatalog().AppVersion);
                                if (_currentPluginPkgVersion.CompareTo(StringUtils.GetVersionFromString(rd.getRingPolicyPluginPkgVersion())) < 0)
                                    IsTMTAPluginPkgRingPolicyApplied(ref _pluginPkgCatalogUtils, rd, pluginPkgRingPolicy, "Plugin-Package");
                                else
                                {
                                    _valuesUpdateManager.TriggerUpdatePropertyEventHandler(InstallPluginPkgResult,
                                        new PropertyInfoEventArgs { Name = "Action", Value = ActionEnum.Completed },
                                        new PropertyInfoEventArgs { Name = "ActionStatus", Value = ActionStatusEnum.Success });
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("PrepareForRingDeployment(). region Plugin Package Ring encountered issue. Reason: " + e.ToString());
                    }

                    #endregion Plugin package
                }


            }
            catch (Exception e)
            {
                // Any exception from the preparation, including a rethrown deserialization
                // failure, is recorded as a manifest failure and rethrown. The finally block runs
                // before it propagates.
                Util.Log.Info("Problem generating Manifest from VersionCatalog. Installation was cancelled. {0}", e.Message);
                InitFailureExceptionObject(e, ErrorCodes.ManifestFromVersionCatalog, false);
                throw;
            }
            finally
            {
                // This covers the cases where no TM util was set in the ring branch: rings off, an
                // empty TM policy, or a null util returned. The util is fetched directly, and its
                // catalog version is used as the installing version.
                if (_tmCatalogUtils == null && useVersionFlow)
                {
                    _tmCatalogUtils = rd.GetCatalogUtilObject("TM-Client");
                    _devicePolicy.SetTMInitialCurrentVer(_currentTMVersion.ToString());
                    _devicePolicy.SetTMRingInstallingVersion(_tmCatalogUtils.GetValidApplicationCatalog().AppVersion);
                    SetTMInstallingVersion(_tmCatalogUtils.GetValidApplicationCatalog().AppVersion);
                }

                // With rings off, only the initial version is recorded. With rings on, an expired
                // policy or an empty DaaS version is replaced by the installed TM version.
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    _devicePolicy.SetTMInitialCurrentVer(_currentTMVersion.ToString());
                }
                else if (IsPolicyVerExpiredAndInstalledVerActive("TM-Client", tmRingPolicy) || string.IsNullOrEmpty(rd.getRingPolicyDAASVersion()))
                {
                    tmRingPolicy = _currentTMVersion.ToString();
                    rd.SetRingPolicyDaaSVersion(tmRingPolicy);
                }
                ApplicationInstallResult tmInstallResult = InstallTMResult;
                // The TM install object is created on every pass through the finally block, even
                // when the version flow was not used and the util is null.
                rd.CreateApplicationInstallObject("TM-Client", ref _tmCatalogUtils, Convert.ToString(_currentTMVersion), tmRingPolicy, ref tmInstallResult, false);

                // The TA block repeats the TM steps. Its policy reset needs rings above 0 only for
                // the empty-version case; the expired-policy case resets regardless of the ring
                // setting.
                if (_taCatalogUtils == null && useVersionFlow)
                {
                    _taCatalogUtils = rd.GetCatalogUtilObject("TA-Client");
                    _devicePolicy.SetTAInitialCurrentVer(_currentTAVersion.ToString());
                    _devicePolicy.SetTACRingInstallingVersion(_taCatalogUtils.GetValidApplicationCatalog().AppVersion);
                    SetTAInstallingVersion(_taCatalogUtils.GetValidApplicationCatalog().AppVersion);
                }

                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    _devicePolicy.SetTAInitialCurrentVer(_currentTAVersion.ToString());
                }

                if (IsPolicyVerExpiredAndInstalledVerActive("TA-Client", taRingPolicy) || (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyTAVersion())))
                {
                    taRingPolicy = _currentTAVersion.ToString();
                    rd.SetRingPolicyTAVersion(_currentTAVersion.ToString());
                }

                ApplicationInstallResult taInstallResult = InstallTAResult;
                taInstallResult = rd.CreateApplicationInstallObject("TA-Client", ref _taCatalogUtils, Convert.ToString(_currentTAVersion), taRingPolicy, ref taInstallResult, false);

                // All three utils are handed over as they stand, any of which may be null. The
                // initial policy event is then decided, and an event log entry is written on every
                // pass.
                _devicePolicy.SetVersionCatalogUtilsAndTMTAVer(_tmCatalogUtils, _taCatalogUtils, _pluginPkgCatalogUtils);
                _devicePolicy.DecideAndGenInitialPolicyEvent(lstArgs);
                EventLogUtils.WriteEntryInEvents("Generated Policy Event from TA", EventLogEntryType.Information, WindowsEventCodes.DevicePolicy, "DevicePolicy", EventLogEntryType.Information, "BRIDELINDiag");

                #region Plugin Package
                // Plugin package bookkeeping in the finally block is wrapped so that its errors
                // are logged and do not replace an exception already propagating.
                try
                {
                    if (RingForPluginsSingleton.GetInstance().ShouldRunRingsForPlugins())
                    {
                        // When a plugin util already exists, it is fetched again and its current
                        // and installing versions are recorded again.
                        if (_pluginPkgCatalogUtils != null && useVersionFlow)
                        {
                            _pluginPkgCatalogUtils = rd.GetCatalogUtilObject("Plugin-Package");
                            _devicePolicy.SetPluginPkgInitialCurrentVer(_currentPluginPkgVersion.ToString());
                            _devicePolicy.SetPluginPkgRingInstallingVersion(_pluginPkgCatalogUtils.GetValidApplicationCatalog().AppVersion);
                            SetPluginPkgInstallingVersion(_pluginPkgCatalogUtils.GetValidApplicationCatalog().AppVersion);
                        }

                        if (rd.IsRingPolicyEnabled() <= 0)
                        {
                            _devicePolicy.SetPluginPkgInitialCurrentVer(_currentPluginPkgVersion.ToString());
                        }

                        // The reset follows the TA rule: an expired policy, or rings enabled with
                        // no stored plugin version, stores the installed plugin version.
                        if (IsPolicyVerExpiredAndInstalledVerActive("Plugin-Package", pluginPkgRingPolicy) || (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyPluginPkgVersion())))
                        {
                            pluginPkgRingPolicy = _currentPluginPkgVersion.ToString();
                            rd.SetRingPolicyPluginPkgVersion(_currentPluginPkgVersion.ToString());
                        }
                    }

                }
                catch (Exception e)
                {
                    Log.Error("PrepareForRingDeployment(). Issue encountered issue in finally block. Reason: " + e.ToString());
                }
                #endregion Plugin Package
            }
        }

       

        /// <summary>
        /// Every error is swallowed by the empty catch. Any codes set before a failure stay, and
        /// later steps are skipped.
        /// </summary>
        private void SetProductCodes()
        {
            try
            {
                // The new TM product code is looked up from a fixed upgrade code.
                _newtmprodcode = GetProductcodefromUpgradecode("{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}");
                Log.Info("Checking Tac Msi product code..!!");
                string taProdCode;
                // The TA product codes change only when TA has been migrated to MSI. An empty code
                // reported by that check is looked up from the manifest's application code
                // instead.
                if (CheckTacMigratedToMsi(out taProdCode))
                {
                    if (string.IsNullOrEmpty(taProdCode))
                        _taprodcode = GetProductcodefromUpgradecode(Manifest.ApplicationCode);
                    else
                        _taprodcode = taProdCode;
                    _newtaprodcode = _taprodcode;
                }
                // Refreshes the current TA version last, so it is not updated when a product code
                // lookup throws.
                _currentTAVersion = GetCurrentTAVersion();

            }
            catch
            {
            }
        }
    }
}
