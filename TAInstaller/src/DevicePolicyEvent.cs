using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using TAInstaller;
using TAInstaller.Enums;
using TAInstaller.Model;
using TAInstaller.Ring;
using TAInstaller.Util;
using VersionCatalogLib;
namespace TAInstaller
{
    /// <summary>
    /// Device policy operation events have been added
    /// </summary>
    class DevicePolicyEvent
    {
        #region private members
        private bool _is_policyupdated;
        private bool _isfileExistButNotUpdated;
        private VersionCatalogUtils _tmCatalogUtils;
        private VersionCatalogUtils _taCatalogUtils;
        private VersionCatalogUtils _pluginPkgCatalogUtils;
        private ErrorHandler errorHandler;
        private Model.Manifest RingManifest;
        private List<string> arguments;
        private Version _taInstalledVer;
        private Version _tmInstalledVer;
        private Version _pluginPkgInstalledVer;
        private FileSystemUtils PelroRaoutputFile = new FileSystemUtils(System.IO.Path.Combine(TAInstaller.Util.Constants.TAINSTALLER_LOGFOLDER_TEMP, "PelroraOutput.json"));
        private RingDeployment rd = new RingDeployment();
        #endregion

        #region public members

        private ApplicationInstallResult installTMResult = ApplicationInstallResult.GetTMAppInstance();
        private ApplicationInstallResult installTAResult = ApplicationInstallResult.GetTAAppInstance();
        private ApplicationInstallResult installTAIResult = ApplicationInstallResult.GetTAIAppInstance();
        private ApplicationInstallResult installTMPolicyActionResult = ApplicationInstallResult.GetTMPolicyActionAppInstance();
        private ApplicationInstallResult installTAPolicyActionResult = ApplicationInstallResult.GetTAPolicyActionAppInstance();
        private PelroraOutputWriteDecision outputWriteDecision;
        private VersionRingPolicy persistedRingPolicy;
        private string tm_installingver = string.Empty;
        private string ta_installingver = string.Empty;
        private string pluginPkg_installingver = string.Empty;
        private string _tac_ringInstallingVer = string.Empty;
        private string _tm_ringInstallingVer = string.Empty;
        private string _pluginPkg_ringInstallingVer = string.Empty;
        private string _tmInitialCurrentVer = string.Empty;
        private string _taInitialCurrentVer = string.Empty;
        private string _pluginPkgInitialCurrentVer = string.Empty;

        public override string ToString()
        {
            return ""
            + $"=TM= [{_tmCatalogUtils == null}][installed:{_tmInstalledVer}][applied:{tm_installingver}][policy:{_tm_ringInstallingVer}][init:{_tmInitialCurrentVer}]; =TA= [{_taCatalogUtils == null}][installed:{_taInstalledVer}][applied:{ta_installingver}][policy:{_tac_ringInstallingVer}][init:{_taInitialCurrentVer}];"
            + (installTMResult == null ? "tmres[null]" : $"tmres[{installTMResult}]")
            + (installTAResult == null ? "tares[null]" : $"tares[{installTAResult}]")
            + (installTAIResult == null ? "ires[null]" : $"ires[{installTAIResult}]")
            + (installTMPolicyActionResult == null ? "[null]" : $"[{installTMPolicyActionResult}]")
            + (installTAPolicyActionResult == null ? "[null]" : $"[{installTAPolicyActionResult}]")
            ;
        }

        #endregion

        #region constructor
        /// <summary>
        /// Constructor for DevicePolicyEvent
        /// </summary>
        /// <param name="manifest">Ring manifest</param>
        /// <param name="lstArgs">arguments list</param>
        public DevicePolicyEvent(Model.Manifest manifest, List<string> lstArgs)
        {
            RingManifest = manifest;
            arguments = lstArgs;
            _taInstalledVer = GetCurrentTAVersion() ?? new Version();
            _tmInstalledVer = GetCurrentTMVersion() ?? new Version();
            _pluginPkgInstalledVer = GetCurrentPluginPkgVersion() ?? new Version();
        }

        public void SetVersionCatalogUtilsAndTMTAVer(VersionCatalogUtils tmCatalogUtils, VersionCatalogUtils taCatalogUtils, VersionCatalogUtils pluginPkgCatalogUtils)
        {
            try
            {
                _tmCatalogUtils = tmCatalogUtils;
                _taCatalogUtils = taCatalogUtils;
                _pluginPkgCatalogUtils = pluginPkgCatalogUtils;
                _taInstalledVer = GetCurrentTAVersion();
                _tmInstalledVer = GetCurrentTMVersion();
                _pluginPkgInstalledVer = GetCurrentPluginPkgVersion();
#if DEBUG
                Log.Info("DVPE SetVersionCatalogUtilsAndTMTAVer TM" + _tmInstalledVer + " TA" + _taInstalledVer + " PluginPkg" + _pluginPkgInstalledVer);
#endif
            }
            catch
            {
            }
        }
        #endregion

        #region public methods

        public void GenerateComSuccessFailureVersionPolicy()
        {
            GenerateComSuccessFailureTMVersionPolicy();
            GenerateComSuccessFailureTAVersionPolicy();
        }

        public void GenerateComSuccessFailureNonVersionPolicy()
        {
            GenerateComSuccessFailureTMNonVersionPolicy();
            GenerateComSuccessFailureTANonVersionPolicy();
        }

        private void GenerateComSuccessFailureTMVersionPolicy()
        {
            try
            {
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                if (!arguments.Contains("--uninstall"))
                {
                    installTMResult.CurrentValue = _tmInstalledVer.ToString();
                    if ((outputWriteDecision._isTMRingInvalidVersion && !outputWriteDecision._isToCreateTMComSucFailedEvent) || (outputWriteDecision._isTMRingInvalidVersion && outputWriteDecision._isTMGraceStarted) || outputWriteDecision._isTMInGrace)
                    {
                        if (outputWriteDecision._isTMInGrace)
                        {
                            installTMResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.ExpiredVersion.GetHashCode());
                            installTMResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.ExpiredVersion);
                            if (installTMResult.PolicyStatus == PolicyStatus.NA)
                            {
                                installTMResult.PolicyStatus = PolicyStatus.Inactive;
                            }
                        }
                        else
                        {
                            installTMResult.Action = ActionEnum.Completed;
                            installTMResult.ActionStatus = ActionStatusEnum.Failure;
                            installTMResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.InvalidVersion.GetHashCode());
                            installTMResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.InvalidVersion);
                        }
                    }
                    if (installTMResult.PolicyStatus == PolicyStatus.Expired)
                    {
                        installTMResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.ExpiredVersion.GetHashCode());
                        installTMResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.ExpiredVersion);
                    }
                    if (installTMResult.PolicyStatus == PolicyStatus.GraceExpired)
                    {
                        installTMResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.GraceExpiredVersion.GetHashCode());
                        installTMResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.GraceExpiredVersion);
                    }

                    if (installTMResult.ActionStatus == ActionStatusEnum.Failure)
                    {
                        installTMResult.PolicyStatus = PolicyStatus.Inactive;
                    }
                }
                installTMResult.Policy = PolicyEnum.Version;
                FillEventName(ref installTMResult);
            }
            catch (Exception ex)
            {
                Log.Info($"{ex.GetType()} while creating policy for TM. {ex}");
            }
        }

        private void GenerateComSuccessFailureTAVersionPolicy()
        {
            try
            {
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                if (!arguments.Contains("--uninstall"))
                {
                    installTAResult.CurrentValue = _taInstalledVer.ToString();
                    if (errorHandler != null)
                    {
                        installTAResult.PolicyErrorCode = Convert.ToInt64(errorHandler.StatusCode);
                        installTAResult.PolicyErrorMsg = errorHandler.StatusMessage;
                    }
                    if ((outputWriteDecision._isTARingInvalidVersion && !outputWriteDecision._isToCreateTAComSucFailedEvent) || (outputWriteDecision._isTARingInvalidVersion && outputWriteDecision._isTAGraceStarted) || outputWriteDecision._isTAInGrace) //In grace - TL 38
                    {
                        if (outputWriteDecision._isTAInGrace)
                        {
                            installTAResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.ExpiredVersion.GetHashCode());
                            installTAResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.ExpiredVersion);
                            if (installTAResult.PolicyStatus == PolicyStatus.NA)
                            {
                                installTAResult.PolicyStatus = PolicyStatus.Inactive;
                            }
                        }
                        else
                        {
                            installTAResult.Action = ActionEnum.Completed;
                            installTAResult.ActionStatus = ActionStatusEnum.Failure;
                            installTAResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.InvalidVersion.GetHashCode());
                            installTAResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.InvalidVersion);
                        }
                    }
                    if (installTAResult.PolicyStatus == PolicyStatus.Expired)
                    {
                        installTAResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.ExpiredVersion.GetHashCode());
                        installTAResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.ExpiredVersion);
                    }
                    if (installTAResult.PolicyStatus == PolicyStatus.GraceExpired)
                    {
                        installTAResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.GraceExpiredVersion.GetHashCode());
                        installTAResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.GraceExpiredVersion);
                    }
                    if (installTAResult.ActionStatus == ActionStatusEnum.Failure)
                    {
                        installTAResult.PolicyStatus = PolicyStatus.Inactive;
                    }
                }
                installTAResult.Policy = PolicyEnum.Version;
                FillEventName(ref installTAResult);
            }
            catch (Exception ex)
            {
                Log.Info($"{ex.GetType()} while creating policy for TA. {ex}");
            }

        }

        public void GenerateComSuccessFailureTAIVerNonVerPolicy()
        {
            installTAIResult.Operation = Operation.Missing;
            if (rd.IsRingPolicyEnabled() <= 0)
            {
                installTAIResult.Policy = PolicyEnum.VersionNonRing;
            }
            else
            {
                installTAIResult.Policy = PolicyEnum.Version;
            }
            installTAIResult.EventName = EventOperation.PolicyUpdated.ToString();
        }

        private void GenerateComSuccessFailureTMNonVersionPolicy()
        {
            try
            {
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    installTMResult.Policy = PolicyEnum.VersionNonRing;
                    installTMResult.CurrentValue = _tmInstalledVer?.ToString();
                    if (installTMResult.Action == ActionEnum.Completed && installTMResult.ActionStatus == ActionStatusEnum.Failure)
                    {
                        installTMResult.PolicyStatus = PolicyStatus.Inactive;
                    }
                    else
                    {
                        installTMResult.PolicyStatus = PolicyStatus.Active;
                    }
                    if (!string.IsNullOrEmpty(GetTMInstallingVersion()))
                    {
                        installTMResult.PolicyValue = GetTMInstallingVersion();
                    }
                    if (arguments.Contains("--uninstall"))
                    {
                        installTMResult.PolicyStatus = PolicyStatus.Inactive;
                    }
                    installTMResult.PolicyPreExpDate = null;
                    installTMResult.PolicyGraceExpDate = null;
                    installTMResult.PolicyExpDate = null;
                    Enum.TryParse(Convert.ToString(installTMResult.PolicyErrorCode), out ExitCodes validExit);
                    installTMResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(validExit) + "; " + installTMResult.PolicyErrorMsg;
                    FillEventName(ref installTMResult);
                }
            }
            catch (Exception ex)
            {
                Log.Info($"{ex.GetType()} while creating policy for TM. {ex}");
            }
        }

        private void GenerateComSuccessFailureTANonVersionPolicy()
        {
            try
            {
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    installTAResult.Policy = PolicyEnum.VersionNonRing;
                    installTAResult.CurrentValue = _taInstalledVer.ToString();
                    if (installTAResult.Action == ActionEnum.Completed && installTAResult.ActionStatus == ActionStatusEnum.Failure)
                    {
                        installTAResult.PolicyStatus = PolicyStatus.Inactive;
                    }
                    else
                    {
                        installTAResult.PolicyStatus = PolicyStatus.Active;
                    }
                    if (!string.IsNullOrEmpty(GetTAInstallingVersion()))
                    {
                        installTAResult.PolicyValue = GetTAInstallingVersion();
                    }
                    else
                    {
                        installTAResult.PolicyValue = _taCatalogUtils?.GetValidApplicationCatalog()?.AppVersion;
                    }
                    if (arguments.Contains("--uninstall"))
                    {
                        installTAResult.PolicyStatus = PolicyStatus.Inactive;
                    }
                    if (errorHandler != null)
                    {
                        installTAResult.PolicyErrorCode = Convert.ToInt64(errorHandler.StatusCode);
                        installTAResult.PolicyErrorMsg = !string.IsNullOrWhiteSpace(installTAResult.PolicyErrorMsg) ? errorHandler.StatusMessage + "; " + installTAResult.PolicyErrorMsg?.Trim() : errorHandler.StatusMessage;
                    }
                    installTAResult.PolicyPreExpDate = null;
                    installTAResult.PolicyGraceExpDate = null;
                    installTAResult.PolicyExpDate = null;
                    FillEventName(ref installTAResult);
                }
            }
            catch (Exception ex)
            {
                Log.Info($"{ex.GetType()} while creating policy for TA. {ex}");
            }

        }

        public void FillTMUninstallingPolicyValues()
        {
            try
            {
                installTMResult.PolicyStatus = PolicyStatus.Inactive;
                installTMResult.PolicyValue = rd.getRingPolicyDAASVersion();
                installTMResult.CurrentValue = _tmInstalledVer.ToString();
                installTMResult.Operation = Operation.Updated;
                FillEventName(ref installTMResult);
                rd.FillRingPolicyMethod(ref installTMResult);
            }
            catch
            {

            }
        }

        public void FillTAUninstallingPolicyValues()
        {
            try
            {
                installTAResult.PolicyStatus = PolicyStatus.Inactive;
                installTAResult.PolicyValue = installTAResult.CurrentValue;
                installTAResult.CurrentValue = null;
                installTAResult.PolicyErrorCode = Convert.ToInt64(ErrorCodes.UninstallSuccess);
                installTAResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.UninstallSuccess);
                installTAResult.Operation = Operation.Removed;
                FillEventName(ref installTAResult);
                rd.FillRingPolicyMethod(ref installTAResult);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Decide to Create below policy start/pushed/updated/removed events.
        /// 1. if file not exists - create file - PS
        /// 2. if there is an update in daas values -  read file and create PE, PS
        /// 3. if there is an removal in daas values - read file and create PR and delete file
        /// 4. No updates/removal in policy - do nothing.
        ///    
        /// Later, read PS files and update install PE/PR events.
        /// </summary>
        public void DecideAndGenInitialPolicyEvent(List<string> lstArgs)
        {
            try
            {
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                FillPersistedVersionPolicy();
                if (IsRingPolicyPushedorUpdated())
                {
                    if (_is_policyupdated)
                    {
                        GenerateUpdatedPolicyEvent();
                    }
                    else if (!_isfileExistButNotUpdated)
                    {
                        outputWriteDecision._isToCreateTMInitialEvent = true;
                        outputWriteDecision._isToCreateTAInitialEvent = true;
                        GeneratePushedPolicyEvent();
                    }
                    else if (outputWriteDecision._isTMGraceExpiredAndInstallingLatest || outputWriteDecision._isTAGraceExpiredAndInstallingLatest)
                    {
                        if (outputWriteDecision._isTMGraceExpiredAndInstallingLatest)
                        {
                            outputWriteDecision._isToCreateTMInitialEvent = true;
                            GeneratePushedTMPolicyEvent();
                        }
                        if (outputWriteDecision._isTAGraceExpiredAndInstallingLatest)
                        {
                            outputWriteDecision._isToCreateTAInitialEvent = true;
                            GeneratePushedTAPolicyEvent();
                        }
                    }
                    else
                    {
                        bool is_SameTAPolicyVersions, is_SameTMPolicyVersions;
                        if (InstalledPolicyVerAreSame(out is_SameTAPolicyVersions, out is_SameTMPolicyVersions))
                        {
                            if (is_SameTMPolicyVersions)
                            {
                                outputWriteDecision._isToCreateTMInitialEvent = true;
                                GeneratePushedTMPolicyEvent();
                            }
                            if (is_SameTAPolicyVersions)
                            {
                                outputWriteDecision._isToCreateTAInitialEvent = true;
                                GeneratePushedTAPolicyEvent();
                            }
                        }
                    }
                    DeleteNonVersionPolicyFile();
                }
                else if (IsRingPolicyRemoved())
                {
                    GenerateRemovedPolicyEvent();
                }
                else
                {
                    GenerateInitialPolicyNonVerEvent(lstArgs);
                }
            }
            catch
            {
            }
        }

        private void GenerateInitialPolicyNonVerEvent(List<string> lstArgs)
        {
            try
            {
                FileSystemUtils OutputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "NonVersionPolicy.cache"));
                if (!OutputFile.FileInfo.Exists)
                {
                    RingPolicyOutput outputObj = null;
                    outputObj = RingPolicyOutput.Getinstance();
                    CreateNonVersionPolicyFile();
                    installTMPolicyActionResult = GenerateInitialNonVerTMPolicyEvent();
                    if (!lstArgs.Contains("--update-tm-only"))
                    {
                        installTAPolicyActionResult = GenerateInitialNonVerTAPolicyEvent();
                        outputObj.appInfo.Add(installTAPolicyActionResult);
                    }
                    outputObj.appInfo.Add(installTMPolicyActionResult);
                }
            }
            catch
            {
            }
        }

        public ApplicationInstallResult GenerateInitialNonVerTMPolicyEvent()
        {
            ApplicationInstallResult installResult = ApplicationInstallResult.GetTMPolicyActionAppInstance();
            try
            {
                installResult.Policy = PolicyEnum.VersionNonRing;
                installResult.PolicyErrorCode = null;
                installResult.PolicyErrorMsg = null;
                installResult.Action = ActionEnum.Initiated;
                installResult.ActionStatus = ActionStatusEnum.Success;
                installResult.PolicyStatus = PolicyStatus.NA;
                installResult.PolicyValue = GetTMInstallingVersion();
                if (!string.IsNullOrEmpty(_tmInitialCurrentVer))
                {
                    installResult.CurrentValue = _tmInitialCurrentVer;
                }
                FillEventName(ref installResult);
            }
            catch
            {

            }
            return installResult;
        }

        public ApplicationInstallResult GenerateInitialNonVerTAPolicyEvent()
        {
            ApplicationInstallResult installResult = ApplicationInstallResult.GetTAPolicyActionAppInstance();
            try
            {
                installResult.Policy = PolicyEnum.VersionNonRing;
                installResult.PolicyErrorCode = null;
                installResult.PolicyErrorMsg = null;
                installResult.Action = ActionEnum.Initiated;
                installResult.ActionStatus = ActionStatusEnum.Success;
                installResult.PolicyStatus = PolicyStatus.NA;
                installResult.PolicyValue = GetTAInstallingVersion();
                installResult.CurrentValue = _taInitialCurrentVer;
                FillEventName(ref installResult);
            }
            catch
            {

            }
            return installResult;
        }

        public void FillEventName(ref ApplicationInstallResult applicationInstallResult)
        {
            if (applicationInstallResult.Operation == Operation.Added)
            {
                applicationInstallResult.EventName = EventOperation.PolicyAdded.ToString();
            }
            else if (applicationInstallResult.Operation == Operation.Updated)
            {
                applicationInstallResult.EventName = EventOperation.PolicyUpdated.ToString();
            }
            else if (applicationInstallResult.Operation == Operation.Removed)
            {
                applicationInstallResult.EventName = EventOperation.PolicyRemoved.ToString();
            }
        }

        private void GenerateUpdatedPolicyEvent()
        {
            try
            {
                RingPolicyOutput outputObj = null;
                outputObj = RingPolicyOutput.Getinstance();
                PersitedVersionRingPolicy persitedPolicyObj = PersitedVersionRingPolicy.GetPersitedRingDataClassInstance();
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                if (persitedPolicyObj.isVersionPolicyModified)
                {
                    outputWriteDecision._isToCreateTMInitialEvent = true;
                    outputWriteDecision._isToCreateTAInitialEvent = true;
                    GeneratePushedPolicyEvent();
                }
                else
                {
                    if (persitedPolicyObj.isTMVersionPolicyModified)
                    {
                        installTMPolicyActionResult = GeneratePushedTMPolicyEvent();
                        outputObj.appInfo.Add(installTMPolicyActionResult);
                        outputWriteDecision._isToCreateTMInitialEvent = true;
                    }
                    if (persitedPolicyObj.isTAVersionPolicyModified)
                    {
                        installTAPolicyActionResult = GeneratePushedTAPolicyEvent();
                        outputObj.appInfo.Add(installTAPolicyActionResult);
                        outputWriteDecision._isToCreateTAInitialEvent = true;
                    }
                }
            }
            catch
            {
            }
        }

        private void GeneratePushedPolicyEvent()
        {
            try
            {
                RingPolicyOutput outputObj = RingPolicyOutput.Getinstance();
                installTMPolicyActionResult = GeneratePushedTMPolicyEvent();
                installTAPolicyActionResult = GeneratePushedTAPolicyEvent();
                outputObj.appInfo.Add(installTMPolicyActionResult);
                outputObj.appInfo.Add(installTAPolicyActionResult);
            }
            catch
            {
            }
        }

        private void GenerateRemovedPolicyEvent()
        {
            try
            {
                RingPolicyOutput outputObj = RingPolicyOutput.Getinstance();
                installTMPolicyActionResult = GenerateRemovedTMPolicyEvent();
                installTAPolicyActionResult = GenerateRemovedTAPolicyEvent();
                outputObj.appInfo.Add(installTMPolicyActionResult);
                outputObj.appInfo.Add(installTAPolicyActionResult);
                DeletePersistedDevicePolicyFile();
                DeleteNonVersionPolicyFile();
            }
            catch
            {
            }
        }

        public ApplicationInstallResult GeneratePushedTMPolicyEvent()
        {
            ApplicationInstallResult installResult = ApplicationInstallResult.GetTMPolicyActionAppInstance();
            try
            {
                string policyTMVersion = rd.getRingPolicyDAASVersion();
                if (outputWriteDecision._isTMGraceExpiredAndInstallingLatest)
                {
                    policyTMVersion = _tm_ringInstallingVer;
                }
                installResult = rd.CreateApplicationInstallObject("TM-Client", ref _tmCatalogUtils, _tmInitialCurrentVer, policyTMVersion, ref installResult, true);
                installResult.CurrentValue = _tmInitialCurrentVer;
                installResult.Policy = PolicyEnum.Version;
                installResult.PolicyErrorCode = null;
                installResult.PolicyErrorMsg = null;
                installResult.Action = ActionEnum.Initiated;
                installResult.ActionStatus = ActionStatusEnum.Success;
                installResult.PolicyStatus = PolicyStatus.NA;
                installResult.EventName = EventOperation.PolicyAdded.ToString();
                if (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyDAASVersion()))
                {
                    installResult.PolicyErrorCode = Convert.ToInt32(ErrorCodes.EmptyRegVersion);
                    installResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.EmptyRegVersion);
                }
            }
            catch
            {

            }
            return installResult;
        }

        public ApplicationInstallResult GeneratePushedTAPolicyEvent()
        {
            ApplicationInstallResult installResult = ApplicationInstallResult.GetTAPolicyActionAppInstance();
            try
            {
                string policyTAVersion = rd.getRingPolicyTAVersion();
                if (outputWriteDecision._isTAGraceExpiredAndInstallingLatest)
                {
                    policyTAVersion = _tac_ringInstallingVer;
                }
                installResult = rd.CreateApplicationInstallObject("TA-Client", ref _taCatalogUtils, _taInitialCurrentVer, policyTAVersion, ref installResult, true);
                installResult.CurrentValue = _taInitialCurrentVer;
                installResult.Policy = PolicyEnum.Version;
                installResult.PolicyErrorCode = null;
                installResult.PolicyErrorMsg = null;
                installResult.Action = ActionEnum.Initiated;
                installResult.ActionStatus = ActionStatusEnum.Success;
                installResult.PolicyStatus = PolicyStatus.NA;
                installResult.EventName = EventOperation.PolicyAdded.ToString();
                if (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyTAVersion()))
                {
                    installResult.PolicyErrorCode = Convert.ToInt32(ErrorCodes.EmptyRegVersion);
                    installResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.EmptyRegVersion);
                }
            }
            catch
            {

            }
            return installResult;
        }

        private ApplicationInstallResult GenerateRemovedTMPolicyEvent()
        {
            try
            {
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                if (!string.IsNullOrEmpty(_tmInitialCurrentVer))
                {
                    installTMPolicyActionResult.CurrentValue = _tmInitialCurrentVer;
                }
                installTMPolicyActionResult.PolicyValue = persistedRingPolicy.TMVersion;
                FillRemovedPolicyEvent(ref installTMPolicyActionResult);
                installTMPolicyActionResult.EventName = EventOperation.PolicyRemoved.ToString();
                outputWriteDecision._isToCreateTMInitialEvent = true;
            }
            catch
            {

            }
            return installTMPolicyActionResult;
        }

        private ApplicationInstallResult GenerateRemovedTAPolicyEvent()
        {
            try
            {
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                installTAPolicyActionResult.CurrentValue = _taInitialCurrentVer;
                installTAPolicyActionResult.PolicyValue = persistedRingPolicy.TAVersion;
                FillRemovedPolicyEvent(ref installTAPolicyActionResult);
                installTAPolicyActionResult.EventName = EventOperation.PolicyRemoved.ToString();
                outputWriteDecision._isToCreateTAInitialEvent = true;
            }
            catch
            {

            }
            return installTAPolicyActionResult;
        }

        private void FillRemovedPolicyEvent(ref ApplicationInstallResult installResult)
        {
            installResult.Policy = PolicyEnum.Version;
            installResult.Operation = Operation.Removed;
            installResult.Action = ActionEnum.Initiated;
            installResult.ActionStatus = ActionStatusEnum.Success;
            installResult.Method = GetPersistedRingPolicyMethod();
            installResult.PolicyPreExpDate = null;
            installResult.PolicyExpDate = null;
            installResult.PolicyGraceExpDate = null;
            installResult.PolicyErrorCode = Convert.ToInt32(ExitCodes.Success);
            installResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ExitCodes.Success);
        }
        #endregion

        #region private methods
        private void FillPersistedVersionPolicy()
        {
            try
            {
                string devicePolicyJson = ReadPersistedDevicePolicyFile();
                persistedRingPolicy = VersionRingPolicy.GetInstance();
                if (!string.IsNullOrEmpty(devicePolicyJson))
                {
                    VersionRingPolicy policyObj = JsonConvert.DeserializeObject<VersionRingPolicy>(devicePolicyJson);
                    if (policyObj != null)
                    {
                        persistedRingPolicy = policyObj;
                    }
                }
            }
            catch
            {

            }
        }

        private string ReadPersistedDevicePolicyFile()
        {
            string jsonData = string.Empty;
            try
            {
                FileSystemUtils outputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "VersionPolicy.cache"));
                if (outputFile.FileInfo.Exists)
                {
                    var output = outputFile.ReadToEnd();
                    if (!string.IsNullOrEmpty(output))
                    {
                        jsonData = output;
                    }
                }
            }
            catch
            {

            }
            return jsonData;
        }

        private MethodEnum GetPersistedRingPolicyMethod()
        {
            var methodName = MethodEnum.None;
            try
            {
                var ringPolicy = persistedRingPolicy.VersionPoilcy;
                if (ringPolicy > 0)
                {
                    if (ringPolicy >= 100 && ringPolicy < 200)
                    {
                        methodName = MethodEnum.GPO;
                    }
                    else if (ringPolicy >= 200 && ringPolicy < 300)
                    {
                        methodName = MethodEnum.Registry;
                    }
                    else if (ringPolicy >= 300 && ringPolicy < 400)
                    {
                        methodName = MethodEnum.Batch;
                    }
                    else
                    {
                        methodName = MethodEnum.Unknown;
                    }
                }
            }
            catch
            {

            }
            return methodName;
        }

        private void DeletePersistedDevicePolicyFile()
        {
            try
            {
                FileSystemUtils outputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "VersionPolicy.cache"));
                if (outputFile.FileInfo.Exists)
                {
                    outputFile.FileInfo.Delete();
                }
            }
            catch { }
        }

        private void DeleteNonVersionPolicyFile()
        {
            try
            {
                FileSystemUtils outputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "NonVersionPolicy.cache"));
                if (outputFile.FileInfo.Exists)
                {
                    outputFile.FileInfo.Delete();
                }
            }
            catch { }
        }

        private bool IsRingPolicyPushedorUpdated()
        {
            bool retVal = false;
            try
            {
                //check if versionpolicy is set 
                if (rd.IsRingPolicyEnabled() > 0)
                {
                    FileSystemUtils outputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "VersionPolicy.cache"));
                    PersitedVersionRingPolicy persitedPolicyObj = PersitedVersionRingPolicy.GetPersitedRingDataClassInstance();
                    if (outputFile.FileInfo.Exists) //if file exists - compare and rewrite the versionpolicy file when changed
                    {
                        if (persistedRingPolicy != null)
                        {
                            try //compare only if file data is present
                            {
                                if (string.IsNullOrEmpty(rd.getRingPolicyDAASVersion()) && rd.IsRingPolicyEnabled() > 0)
                                {
                                    persitedPolicyObj.isTMVersionPolicyModified = true;
                                    _is_policyupdated = true;
                                }
                                Version persistedTMPolicyVersion = Version.TryParse(persistedRingPolicy.TMVersion, out Version parsedTMVersion) ? parsedTMVersion : new Version();
                                if (new Version(rd.getRingPolicyDAASVersion()) > persistedTMPolicyVersion)
                                {
                                    persitedPolicyObj.isTMVersionPolicyModified = true;
                                    _is_policyupdated = true;
                                }
                            }
                            catch { }
                            try
                            {
                                if (string.IsNullOrEmpty(rd.getRingPolicyTAVersion()) && rd.IsRingPolicyEnabled() > 0)
                                {
                                    persitedPolicyObj.isTAVersionPolicyModified = true;
                                    _is_policyupdated = true;
                                }
                                Version persistedTAPolicyVersion = Version.TryParse(persistedRingPolicy.TAVersion, out Version parsedTAVersion) ? parsedTAVersion : new Version();

                                if (new Version(rd.getRingPolicyTAVersion()) > persistedTAPolicyVersion)
                                {
                                    persitedPolicyObj.isTAVersionPolicyModified = true;
                                    _is_policyupdated = true;
                                }
                            }
                            catch { }
                            if (_is_policyupdated)
                            {
                                CreateVersionPolicyFile();
                            }
                            _isfileExistButNotUpdated = true;
                            retVal = true;
                        }
                    }
                    else // if file not exists, create and save versionpolicy to file and generate PS again
                    {
                        CreateVersionPolicyFile();
                        retVal = true;
                    }
                }
            }
            catch { }
            return retVal;
        }

        public void CreateVersionPolicyFile()
        {
            try
            {
                string json_serilizedData = string.Empty;
                FileSystemUtils outputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "VersionPolicy.cache"));
                VersionRingPolicy policyObj = VersionRingPolicy.GetInstance();
                policyObj.TAVersion = rd.getRingPolicyTAVersion();
                policyObj.TMVersion = rd.getRingPolicyDAASVersion();
                policyObj.VersionPoilcy = rd.IsRingPolicyEnabled();
                json_serilizedData = JsonConvert.SerializeObject(policyObj);
                outputFile.WriteAllText(json_serilizedData);
            }
            catch
            {
            }
        }

        public void CreateNonVersionPolicyFile()
        {
            string json_serilizedData = string.Empty;
            FileSystemUtils outputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "NonVersionPolicy.cache"));
            VersionRingPolicy policyObj = VersionRingPolicy.GetInstance();
            policyObj.TAVersion = rd.getRingPolicyTAVersion();
            policyObj.TMVersion = rd.getRingPolicyDAASVersion();
            policyObj.VersionPoilcy = rd.IsRingPolicyEnabled();
            json_serilizedData = JsonConvert.SerializeObject(policyObj);
            outputFile.WriteAllText(json_serilizedData);

        }

        private bool IsRingPolicyRemoved()
        {
            bool retVal = false;
            try
            {
                FileSystemUtils outputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "VersionPolicy.cache"));
                //check if versionpolicy is not set
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    if (outputFile.FileInfo.Exists) //a previous versionpolicy file exists
                    {
                        retVal = true;
                    }
                }
            }
            catch { }
            return retVal;
        }

        private ErrorHandler GetErrorHandler()
        {
            return errorHandler;
        }

        public void SetErrorHandler(ErrorHandler handler)
        {
            this.errorHandler = handler;
        }

        public void SetTMInstallingVersion(string tm_installingversion)
        {
            tm_installingver = tm_installingversion;
        }

        private string GetTMInstallingVersion()
        {
            return tm_installingver;
        }

        public void SetTAInstallingVersion(string ta_installingversion)
        {
            ta_installingver = ta_installingversion;
        }

        private string GetTAInstallingVersion()
        {
            return ta_installingver;
        }

        /// <summary>
        /// fn to set TM initial current version
        /// </summary>
        /// <param name="tm_version">tm documented version</param>
        public void SetTMInitialCurrentVer(string tm_version)
        {
            _tmInitialCurrentVer = tm_version;
        }

        /// <summary>
        /// fn to set TA initial current version
        /// </summary>
        /// <param name="ta_version">ta documented version</param>
        public void SetTAInitialCurrentVer(string ta_version)
        {
            _taInitialCurrentVer = ta_version;
        }

        /// <summary>
        /// fn to set TA version received as  part of ring policy
        /// </summary>
        /// <param name="tac_version">taversion received as part of ring policy</param>
        public void SetTACRingInstallingVersion(string tac_version)
        {
            _tac_ringInstallingVer = tac_version;
        }

        /// <summary>
        /// fn to set TM version received as  part of ring policy
        /// </summary>
        /// <param name="tmVersion">received as part of ring policy</param>
        public void SetTMRingInstallingVersion(string tmVersion)
        {
            _tm_ringInstallingVer = tmVersion;
        }



        public bool IsCurVerExpiredAndInstallingNext(string appName)
        {
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
            bool retVal = false;

            if (appName == "TM-Client" && outputWriteDecision._IsCurTMInstalledVersionExpired && outputWriteDecision._isTMGraceExpiredAndInstallingLatest)
            {
                retVal = true;
            }
            if (appName == "TA-Client" && outputWriteDecision._IsCurTAInstalledVersionExpired && outputWriteDecision._isTAGraceExpiredAndInstallingLatest)
            {
                retVal = true;
            }
            if (appName == "Plugin-Package" && outputWriteDecision._IsCurPluginPkgInstalledVersionExpired && outputWriteDecision._isPluginPkgGraceExpiredAndInstallingLatest)
            {
                retVal = true;
            }

            return retVal;

        }
        /// <summary>
        /// method to return TM Installed Version.
        /// </summary>
        /// <returns>returns installed TM Version.</returns>
        public Version GetCurrentTMVersion()
        {
            if (!ServiceFactoryImpl.GetInstalledVersion(MFDSource.TMService, out Version currentVersion, out InstallerType installerType))
            {
                currentVersion = new Version();
            }
            return currentVersion;
        }

        public Version GetCurrentTAVersion()
        {
            if (!ServiceFactoryImpl.GetInstalledVersion(MFDSource.TAService, out Version currentVersion, out InstallerType installerType))
            {
                currentVersion = new Version();
            }
            return currentVersion;
        }

        private bool InstalledPolicyVerAreSame(out bool initEventForTaClient, out bool initEventForTmClient)
        {
            initEventForTaClient = false;
            initEventForTmClient = false;
            try
            {
                if (rd.IsRingPolicyEnabled() <= 0) return false;//not version policy

                _taInstalledVer = _taInstalledVer ?? new Version();
                if(!Version.TryParse(persistedRingPolicy?.TAVersion, out var policyTaVersion)) // ta version num not present in policy
                {
                    initEventForTaClient = true;
                }
                else if(policyTaVersion > _taInstalledVer) // does not square with policy
                {
                    initEventForTaClient = true;
                }

                _tmInstalledVer = _tmInstalledVer ?? new Version();

                if(!Version.TryParse(persistedRingPolicy?.TMVersion, out var policyTmVersion)) // tm version num not present in policy
                {
                    initEventForTmClient = true;
                }
                else if(policyTmVersion > _tmInstalledVer) //does not square with policy
                {
                    initEventForTmClient = true;
                }
            }
            catch (Exception)
            {
            }
            if(!initEventForTaClient && !initEventForTmClient)
            {
                return false;// neither - NOP
            }

            return true;
        }

        /// <summary>
        /// method to return PluginPackage Installed Version.
        /// </summary>
        /// <returns>returns installed PluginPackage Version.</returns>
        public Version GetCurrentPluginPkgVersion()
        {
            if (!ServiceFactoryImpl.GetInstalledVersion(MFDSource.PluginPkgInstaller, out Version currentVersion, out InstallerType installerType))
            {
                currentVersion = new Version();
            }
            return currentVersion;
        }
        /// <summary>
        /// fn to set PluginPkg version received as  part of ring policy
        /// </summary>
        /// <param name="pluginPkgVersion">received as part of ring policy</param>
        public void SetPluginPkgRingInstallingVersion(string pluginPkgVersion)
        {
            _pluginPkg_ringInstallingVer = pluginPkgVersion;
        }
        /// <summary>
        /// fn to set PuginPkg initial current version
        /// </summary>
        public void SetPluginPkgInitialCurrentVer(string pluginPkgVersion)
        {
            _pluginPkgInitialCurrentVer = pluginPkgVersion;
        }
        /// <summary>
        /// fn to set PluginPkg Installed version
        /// </summary>
        /// <param name="pluginPkgInstallingVersion">Installed version of PluginPkg Installer</param>
        public void SetPluginPkgInstallingVersion(string pluginPkgInstallingVersion)
        {
            pluginPkg_installingver = pluginPkgInstallingVersion;
        }
        /// <summary>
        /// fn to get PluginPkg Installed version.
        /// </summary>
        /// <returns>PluginPkg Installing version</returns>
        private string GetPluginPkgInstallingVersion()
        {
            return pluginPkg_installingver;
        }
        /// <summary>
        ///  Generates Initial Non version policy event of PluginPkg.
        /// </summary>
        public ApplicationInstallResult GenerateInitialNonVerPluginPkgPolicyEvent()
        {
            ApplicationInstallResult installResult = ApplicationInstallResult.GetPluginPkgPolicyActionAppInstance();
            try
            {
                installResult.Policy = PolicyEnum.VersionNonRing;
                installResult.PolicyErrorCode = null;
                installResult.PolicyErrorMsg = null;
                installResult.Action = ActionEnum.Initiated;
                installResult.ActionStatus = ActionStatusEnum.Success;
                installResult.PolicyStatus = PolicyStatus.NA;
                installResult.PolicyValue = GetPluginPkgInstallingVersion();
                if (!string.IsNullOrEmpty(_pluginPkgInitialCurrentVer))
                {
                    installResult.CurrentValue = _pluginPkgInitialCurrentVer;
                }
                FillEventName(ref installResult);
            }
            catch
            {
            }
            return installResult;
        }

        public ApplicationInstallResult GeneratePushedPluginPkgPolicyEvent()
        {
            ApplicationInstallResult installResult = ApplicationInstallResult.GetPluginPkgPolicyActionAppInstance();
            try
            {
                string policyPluginPkgVersion = rd.getRingPolicyPluginPkgVersion();
                if (outputWriteDecision._isPluginPkgGraceExpiredAndInstallingLatest)
                {
                    policyPluginPkgVersion = _pluginPkg_ringInstallingVer;
                }
                installResult = rd.CreateApplicationInstallObject("Plugin-Package", ref _pluginPkgCatalogUtils, _pluginPkgInitialCurrentVer, policyPluginPkgVersion, ref installResult, true);
                installResult.CurrentValue = _pluginPkgInitialCurrentVer;
                installResult.Policy = PolicyEnum.Version;
                installResult.PolicyErrorCode = null;
                installResult.PolicyErrorMsg = null;
                installResult.Action = ActionEnum.Initiated;
                installResult.ActionStatus = ActionStatusEnum.Success;
                installResult.PolicyStatus = PolicyStatus.NA;
                installResult.EventName = EventOperation.PolicyAdded.ToString();
                if (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyPluginPkgVersion()))
                {
                    installResult.PolicyErrorCode = Convert.ToInt32(ErrorCodes.EmptyRegVersion);
                    installResult.PolicyErrorMsg = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.EmptyRegVersion);
                }
            }
            catch
            {
            }
            return installResult;
        }
        #endregion
    }
}
