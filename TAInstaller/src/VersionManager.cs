/*
 * Holds the installer's state for the TA, TM and plugin package (versions, catalog helpers,
 * manifest, command-line arguments and the shared ring install results) and provides the TM
 * install steps built on that state. The constructor wires the helpers and loads the manifest,
 * then reads the arguments, which set static flags later used when msiexec is run.
 * StartDaasClientMSIInstallation drives ExecuteTMMSI through a retry loop and falls back to a
 * product-code repair and then an msiexec "/f" run. IsTMUpgradeReady checks TM critical files
 * before an upgrade and forces a repair when any are missing. OperateOnDependentServices starts or
 * stops two named services in a fixed order through ServiceOperation.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using VersionCatalogLib;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32.TaskScheduler;
using TAInstaller.Model;
using TAInstaller.Util;
using TAInstaller.Telemetry;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Util.Recovery;
using TAInstaller.Ring;

namespace TAInstaller
{
    public partial class VersionManager
    {
        private static readonly String _name = "VersionManager";
        private String _taprodcode = string.Empty;
        private String _newtmprodcode = string.Empty;
        private String _newtaprodcode = string.Empty;
        /// <summary>
        /// Static, so it is built once for the type and shared by every VersionManager instance.
        /// </summary>
        private static readonly UpdateDevicePolicyV1 _updatePolicy =
                                new UpdateDevicePolicyV1(new DevicePolicyDataHelper().UpdateDevicePolicyV1);

        private readonly EventTriggerManager _valuesUpdateManager;
        private readonly OsSupportedApplicationHelper _osSupportedApp;
        private readonly DotNetSupportAppHelper _dotNetSupportedApp;
        private ErrorHandler objErrorHandler = null;
        public TAInstaller.Telemetry.EventType EventType;
        private Version _currentTMVersion;
        private Version _currentTAVersion;
        private Version _currentPluginPkgVersion;
        private DevicePolicyEvent _devicePolicy;
        public String _taInstallingVer;
        public String _tmInstallingVer;
        public String _pluginPkgInstallingVer;
        /// <summary>
        /// Absolute paths under ProgramData; the temp ini sits in the same folder as the enroll
        /// ini.
        /// </summary>
        private string iniEnrollConfigPath = @"C:\ProgramData\Velvito-Calmelix\IXVEVO Touchpoint Manager\enroll_config.ini";
        private string tempEnrollConfigFile = @"C:\ProgramData\Velvito-Calmelix\IXVEVO Touchpoint Manager\enroll_config_temp.ini";
        private RingDeployment rd;
        private PelroraOutputWriteDecision outputWriteDecision;

        private VersionCatalogUtils _tmCatalogUtils;

        private VersionCatalogUtils _taCatalogUtils;

        private VersionCatalogUtils _pluginPkgCatalogUtils;


        /// <summary>
        /// Assigned in the constructor after AssignManifest; only exact, case-sensitive matches of
        /// "--hidetray" and "--TMRepair" are checked here.
        /// </summary>
        public List<string> lstArguments;

        //Regkey location for TPM UI
        public const string tpmUpdatePATH = @"SOFTWARE\Policies\Velvito-Calmelix\IXVEVO Touchpoint Manager\Installer";

        //Regkey location for TPM Installer
        public const string tpmAutoUpdatePATH = @"SOFTWARE\Policies\Velvito-Calmelix\IXVEVO Touchpoint Manager";

        //Regkey location of TPM
        public const string _tmRegistryLocation = @"SOFTWARE\Velvito-Calmelix\IXVEVO Touchpoint Manager\Agent";

        /// <summary>
        /// The constructor always overwrites this with its autoUpdate argument, which also defaults
        /// to true.
        /// </summary>
        public bool AutoUpdate { get; set; } = true;

        public Manifest Manifest { get; set; }

        public static Version LatestMSIVersion;

        public bool isParentTMAgent { get; set; }

        public static bool isParentSmarthHealth = false;

        /// <summary>
        /// Static and never reset, so once any instance sees "--hidetray" every later ExecuteTMMSI
        /// call in the process appends HIDETRAY=True.
        /// </summary>
        public static bool shouldHideTray = false;

        public bool OffLineInstall { get; set; }

        public string TemporaryFolder { get; set; } = string.Empty;

        public const string VersionCataLogFilename = "versioncatalog.json";

        /// <summary>
        /// Combined once at type load from the temp log folder, so every instance points at the
        /// same cached catalog file.
        /// </summary>
        private static string CACHED_VERSIONFILE_PATH = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, VersionCataLogFilename);

        /// <summary>
        /// The Singleton Ring Decision Result
        /// </summary>

        private TAInstaller.Ring.ApplicationInstallResult TAIProxyResult { get { return TAInstaller.Ring.ApplicationInstallResult.GetTAIProxyAppInstance(); } }
        /// <summary>
        /// Each property calls the static getter on every access rather than caching the result in
        /// a field.
        /// </summary>
        private TAInstaller.Ring.ApplicationInstallResult InstallTAResult { get { return TAInstaller.Ring.ApplicationInstallResult.GetTAAppInstance(); } }
        private TAInstaller.Ring.ApplicationInstallResult InstallTMResult { get { return TAInstaller.Ring.ApplicationInstallResult.GetTMAppInstance(); } }
        private TAInstaller.Ring.ApplicationInstallResult InstallTAIResult { get { return TAInstaller.Ring.ApplicationInstallResult.GetTAIAppInstance(); } }
        private TAInstaller.Ring.ApplicationInstallResult InstallPluginPkgResult { get { return TAInstaller.Ring.ApplicationInstallResult.GetPluginPkgAppInstance(); } }
        public bool InstallUninstallDependencies { get; set; } = true;

        /// <summary>
        /// Offline installs use TemporaryFolder as it is; online installs need Manifest and its
        /// Catalog to be assigned. For example "[UserTempPath]Catalog" plus version "1.2.3" becomes
        /// "&lt;user temp&gt;\Catalog\1.2.3", because GetTempPath supplies the trailing backslash
        /// that replaces the placeholder.
        /// </summary>
        public string LocalCatalogApplicationVersionPath
        {
            get
            {
                var localCatalogVersionFolderPath = string.Empty;
                if (OffLineInstall)
                {
                    localCatalogVersionFolderPath = TemporaryFolder;
                }
                else
                {
                    localCatalogVersionFolderPath = Path.Combine(Manifest.LocalCatalogApplicationPath,
                        Manifest.Catalog.ApplicationVersion).Replace("[UserTempPath]", Path.GetTempPath());
                }
                return localCatalogVersionFolderPath;
            }
        }

        /// <summary>
        /// Re-evaluated on every read, so the answer can change after an install step runs.
        /// </summary>
        public bool IsTACFirstInstallation { get { return ServiceFactoryImpl.IsFirstInstall(MFDSource.TAService); } }

        public bool IsTMFirstInstallation { get { return ServiceFactoryImpl.IsFirstInstall(MFDSource.TMService); } }

        /// <summary>
        /// Both dependency paths are rebuilt from the current installing location each time they
        /// are read.
        /// </summary>
        public string MSIInstallerCASLFile => Path.Combine(GetTACInstallingLocation(), "Dependencies", Constants.TACLIENT_DEPENDENCIES_FILE_NAME);

        private string ActiveHealthDummyExeFile => Path.Combine(GetTACInstallingLocation(), "Dependencies", Constants.TACLIENT_ACTIVEHEALTH_FILE_NAME);

        public bool RerunTACoreSpecialCase { get; set; } = false;

        public bool InfMigration { get; set; } = false;

        /// <summary>
        /// Order matters: lstArguments must be assigned before CheckIfHideTrayWasPassedAsArgument
        /// and the "--TMRepair" check, because both read it. Any failure is logged and recorded as
        /// ManifestAssigningFail, and the exception is thrown again, so the caller never receives a
        /// half-built instance.
        /// </summary>
        public VersionManager(List<string> lstArgs, EventTriggerManager valuesUpdateManager, bool autoUpdate = true)
        {
            try
            {
                Log.Info("Assigning Manifest...");
                this.AutoUpdate = autoUpdate;
                _valuesUpdateManager = valuesUpdateManager;
                _osSupportedApp = new OsSupportedApplicationHelper(TAIConfig.GetInstance());
                _dotNetSupportedApp = new DotNetSupportAppHelper(TAIConfig.GetInstance());
                rd = new RingDeployment();
                AssignManifest();
                lstArguments = lstArgs;
                CheckIfHideTrayWasPassedAsArgument();
                EventType = TAInstaller.Telemetry.EventType.NOTSET;

                isParentTMAgent = false;
                isParentTMAgent = lstArguments.Contains("--TMRepair");
            }
            catch (Exception ex)
            {
                Log.Error("Problem assigning Manifest. Installation was canceled. {0}", ex.Message);
                InitFailureExceptionObject(ex, ErrorCodes.ManifestAssigningFail, false);
                throw ex;
            }
        }

        /// <summary>
        /// Only ever sets the static flag to true; a later instance without the argument does not
        /// clear it.
        /// </summary>
        public void CheckIfHideTrayWasPassedAsArgument()
        {
            if (lstArguments.Contains("--hidetray"))
            {
                shouldHideTray = true;
            }
        }
        /// <summary>
        /// Helper method for service controlling
        /// </summary>
        /// <param name="SrvObj">Controller Object</param>
        /// <param name="serviceName">Name of service</param>
        /// <param name="StartService">Start or stop service</param>
        /// <returns>True or False for status</returns>
        public static bool ServiceOperation(ref ServiceController SrvObj, String serviceName, Boolean StartService)
        {
            try
            {
                // 180000 ms is a three-minute limit. When it runs out, WaitForStatus throws, the
                // catch below handles it, and the method returns false.
                TimeSpan serviceOperationTimeOut = TimeSpan.FromMilliseconds(180000);
                if (StartService == true)
                {
                    // Only a Stopped service is started; a service in any other state, such as
                    // StartPending, is left alone and the method still returns true.
                    if (SrvObj.Status.Equals(ServiceControllerStatus.Stopped))
                    {
                        SrvObj.Start();
                        SrvObj.WaitForStatus(ServiceControllerStatus.Running, serviceOperationTimeOut);
                        Log.Info("Service started successfully:" + SrvObj.ServiceName);
                    }
                }
                else
                {
                    if (StartService == false)
                    {
                        // StartPending and the pause states are included so that a service that is
                        // still coming up or is paused is also stopped.
                        if (SrvObj.Status.Equals(ServiceControllerStatus.Running) || SrvObj.Status.Equals(ServiceControllerStatus.PausePending) || SrvObj.Status.Equals(ServiceControllerStatus.Paused) || SrvObj.Status.Equals(ServiceControllerStatus.StartPending))
                        {
                            SrvObj.Stop();
                            SrvObj.WaitForStatus(ServiceControllerStatus.Stopped, serviceOperationTimeOut);
                            Log.Info("Service stopped successfully:" + SrvObj.ServiceName);
                        }
                    }
                }
            }
            catch (Exception e)
            {

                // Any exception, including one for a service name that does not exist, is logged
                // at info level and turns into false rather than being thrown.
                Log.Info("Error in Executing " + serviceName + ": " + e.Message);
                return false;
            }
            return true;
        }

        //method for daas Tm exe MSI
        public static bool StartDaasClientMSIInstallation(string DaaSLocalPath, ref int iRetryAttempts, out string msg, bool showUi)
        {
            // Holds the last install exit code; the finally block writes this value to the event
            // log, not the repair exit code.
            var exitCode = 0;
            msg = string.Empty;
            MsiInstallationLogsHelper helper = null;
            try
            {
                // Keeps the original count so that the MSI logging switches are added only on the
                // first attempt. Once iRetryAttempts has been decremented the two values differ
                // and msiLogCmd is empty.
                var retryAttempts = iRetryAttempts;
                try
                {
                    helper = MsiInstallationLogsHelper.Instance;
                    // Do-while with the counter passed by ref: a starting value of 2 allows
                    // attempts at 2, 1 and 0, so three runs, and the caller sees -1 after all of
                    // them fail. A negative start still gives one run.
                    do
                    {
                        string msiLogCmd = retryAttempts != iRetryAttempts ? string.Empty : helper?.GetMsiInstallationLogsCmd(MsiAppType.TmClient);
                        // ExecuteTMMSI handles its own exceptions and returns either -1 or the
                        // msiexec exit code, so the catch below covers only failures outside it.
                        exitCode = ExecuteTMMSI(DaaSLocalPath, showUi, 1, 5, msiLogCmd);
                        if (exitCode == Convert.ToInt32(ExitCodes.Success))
                        {
                            KillTaiUIProcess();
                            var actionMessage = "DAAS Client upgraded to latest version.";
                            Log.Info(actionMessage);
                            break;
                        }
                        else
                        {
                            iRetryAttempts--;
                        }
                    } while (0 <= iRetryAttempts);
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                    Log.Info("Error in Executing TM: " + ex.Message);
                    throw ex;
                }
                if (exitCode == Convert.ToInt32(ExitCodes.Success))
                {
                    msg += ", Daas Client installed Successfully";
                    Log.Info(msg);
                    return true;
                }
                else if (Convert.ToInt32(ExitCodes.CancelledRunning) == exitCode)
                {
                    msg += ", Another Installation is running; Aborting";
                    Log.Info(msg);
                    return false;
                }
                else if (RepairInstalledMSI("{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}"))
                {
                    msg += ", MSI has been repaired successfully";
                    Log.Info(msg);
                    return true;
                }
                else
                {
                    // Repair mode waits for msiexec with a retry count of 2 and runs without the
                    // logging switches.
                    var repairExitCode = ExecuteTMMSI(DaaSLocalPath, showUi, 2, 2);
                    if (repairExitCode == Convert.ToInt32(ExitCodes.Success))
                    {
                        KillTaiUIProcess();
                        msg += ", MSI has been repaired successfully";
                        Log.Info(msg);
                        return true;
                    }
                    else
                    {
                        msg += ", MSI Installation UnSuccessful exitcode: " + exitCode.ToString();
                        msg += ", Attempt to Repair MSI UnSuccessful exitcode: " + repairExitCode.ToString();
                        Log.Info(msg);
                        return false;
                    }
                }
            }
            finally
            {
                helper?.AddInEventViewer(exitCode, MsiAppType.TmClient);
            }
        }

        /// <summary>
        /// Runs the incoming TM msi to install or repair it
        /// </summary>
        /// <param name="localPath">The download location of the TM msi</param>
        /// <param name="installorrepair">1 to install, 2 to repair</param>
        private static int ExecuteTMMSI(string localPath, bool showUi, int installorrepair = 1, int retrycount = 5, string msiLogFileCmd = null)
        {
            // Stays -1 when the launch fails or the wait times out; on a non-zero exit it already
            // holds the real exit code before the exception is thrown, so callers still see that
            // code.
            var ret = -1;
            MsiUtils.WaitForMsiExec(retrycount);
            try
            {
                var switches = "/i ";
                // Any value other than 2 means install ("/i"). Repair mode first ends child
                // processes whose service status is bad, before msiexec runs.
                if (2 == installorrepair)
                {
                    switches = "/f ";
                    InstallServicesMonitor.KillChildProcessWithBadServcieStatus();
                }

                // A null string adds nothing when concatenated, so no HIDETRAY switch appears
                // unless the static flag is set.
                var hidetray = shouldHideTray ? " HIDETRAY=True" : null;
                localPath = localPath.Replace("/", "\\");
                string cmd;
                if (showUi)
                {
                    // For example, a silent install with the tray hidden gives: /i "C:\pkg\tm.msi"
                    // /q REBOOT=ReallySuppress HIDETRAY=True.
                    cmd = (switches + "\"" + localPath + "\"" + " SHOWUIMODE=True REBOOT=ReallySuppress" + hidetray).Trim();
                }
                else
                {
                    cmd = (switches + "\"" + localPath + "\"" + " /q REBOOT=ReallySuppress" + hidetray).Trim();
                }
                if (!string.IsNullOrWhiteSpace(msiLogFileCmd))
                {
                    cmd = cmd + " " + msiLogFileCmd;
                }

                Log.Info("TmClient msi cmd :: " + cmd);
                Process pInstaller = Process.Start(new ProcessStartInfo()
                {
                    FileName = "msiexec.exe",
                    Arguments = cmd,
                    UseShellExecute = false,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
                // The wait time comes from config and defaults to 30 minutes, which is 1,800,000
                // ms. On a timeout an exception is thrown and the msiexec process is not waited on
                // further.
                var MSIExecMins = TAIConfig.GetInstance().ReadInt("msiExecWaitMin.TP");
                int msiExecWaitMinutes = (MSIExecMins) ?? 30;
                if (pInstaller.WaitForExit((int)TimeSpan.FromMinutes(msiExecWaitMinutes).TotalMilliseconds))
                {
                    ret = pInstaller.ExitCode;
                }
                else
                {
                    throw new Exception(string.Format("execute step({0}) is taking more than {1} minutes", switches, msiExecWaitMinutes));
                }
                if (ret != (int)ExitCodes.Success)
                {
                    throw new Exception(string.Format("execute step({0}) failed with #{1}", switches, ret));
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether a launch error, a timeout or a non-zero exit, ends here.
                // The message records whether the package file exists, to help tell a missing
                // download apart from an msiexec failure.
                var msg = "Error executing TP MSI, " + "Exception: " + ex?.ToString()
                    + ", Installer file path: " + localPath + ", File Exist: " + File.Exists(localPath);
                LogServiceStateEvents(MFDSource.TMService, msg);
            }
            return ret;
        }
        /// <summary>
        /// Starts or stops the dependent services
        /// </summary>
        /// <returns>Success/Fail Flag</returns>
        public static bool OperateOnDependentServices(bool StartService)
        {
            ServiceController SrvObj = new ServiceController("hpLHAgent");
            bool LHAgent_Service_Status = ServiceOperation(ref SrvObj, "hpLHAgent", StartService);
            if (LHAgent_Service_Status == true)
            {
                Log.Info("Success in Executing service : " + SrvObj.DisplayName);
            }

            // These fixed 30-second pauses run whatever the outcome, so one call takes at least a
            // minute.
            Thread.Sleep(1000 * 30);

            ServiceController watchdogService = new ServiceController("hpLHWatchdog");
            bool HPLHWatchdog_Service_Status = ServiceOperation(ref watchdogService, "hpLHWatchdog", StartService);
            if (HPLHWatchdog_Service_Status == true)
            {
                Log.Info("Success in Executing service" + watchdogService.DisplayName);
            }

            Thread.Sleep(1000 * 30);

            // Returns true only when both service operations succeeded.
            if (LHAgent_Service_Status == true && HPLHWatchdog_Service_Status == true)
            {
                return true;
            }
            return false;
        }

        private bool IsTMUpgradeReady(string installedversion)
        {
            // new Version().ToString() is "0.0", so an installed version of "0.0", or a TM MSI
            // that is not installed, is treated as a first install and skips the file check.
            if (installedversion == new Version().ToString() || IsTMMSINotInstalled())
            {
                Log.Info("Case: MSI first install; Continue with installation");
                return true;
            }

            var canRepairIfMissingFiles = false;
            // When the config key is absent, the defaults are the watchdog exe under Tools and the
            // TM service exe under Agent. An empty list from config means nothing can be missing,
            // so the upgrade goes ahead.
            var criticalFileInfo = TAIConfig.GetInstance().ReadList<CriticalFile>(Constants.TMRepairCriticalFilesListKey);
            if (criticalFileInfo == null)
            {
                criticalFileInfo = new List<CriticalFile>();
                criticalFileInfo.Add(new CriticalFile { FileName = WatchdogServiceConstants.GetInstance().ServiceExeName, Location = CriticalFileLocation.Tools });
                criticalFileInfo.Add(new CriticalFile { FileName = TMServiceConstants.GetInstance().ServiceExeName, Location = CriticalFileLocation.Agent });
            }

            var missingFiles = criticalFileInfo
                ?.FindAll(file => !file.Exists)
                ?.Select(file => file.FileName);


            // Count() enumerates the deferred Select; any missing file leads to an event log error
            // and a forced repair.
            if (missingFiles != null && missingFiles.Count() > 0)
            {
                var msg = "Found critical files missing; trying to repair TM" + string.Join(",", missingFiles);
                Log.Info(msg);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.RepairMSI, MsiUtils.ProviderName, EventLogEntryType.Error, TMServiceConstants.GetInstance().EventLogSource);
                AbsRecoveryMechanism repairer;
                // The MSI recovery is used only for MSI installs; every other installer type falls
                // back to ExeRecovery.
                if (ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TMService) == InstallerType.Msi)
                    repairer = new MsiRecovery();
                else
                    repairer = new ExeRecovery();
                if (repairer.ForceRepairIfFileMissing(MFDSource.TMService))
                {
                    canRepairIfMissingFiles = true;
                    Log.Info("A repair attemp was successful");
                }
                else
                {
                    Log.Info("Repair failed for TM; do not upgrade");
                }
            }
            else
            {
                canRepairIfMissingFiles = true;
                Log.Info("All files are present; do upgrade");
            }
            // True when no file was missing or when the forced repair succeeded; false blocks the
            // upgrade.
            return canRepairIfMissingFiles;
        }
    }
}
