/*
 * Runs one installer pass from start to finish. Main keeps a single instance alive through a named
 * mutex. Run then validates the switches, applies a 23-hour gate kept in a timestamp file,
 * self-updates the installer and dispatches to the install, update, uninstall, null-driver or
 * core-run path. Most paths end in Exit, which writes or removes the timestamp, copies updater
 * files, rebuilds the shared RingPolicyOutput event list into a Base64 output file, cleans
 * temporary files, releases the mutex and ends the process with the chosen code. Per-product cache
 * files in the log temp folder hold the last reported TM, TA and plugin policy state, so events
 * mainly go out when that state changes, a refresh period passes or the configured cache version
 * moves. Run must set lstArgs before any call to Exit, because Exit reads it throughout.
 */
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using TAInstaller.Helpers;
using TAInstaller.Model;
using TAInstaller.Ring;
using TAInstaller.Telemetry;
using TAInstaller.Util;
using TAInstaller.Enums;
using TAInstaller.CatalogManager.Utils;

namespace TAInstaller
{
    /// <summary>
    /// Holds one installer run. Instance fields carry the parsed switches, managers and results
    /// from Run through to Exit. The static members hold the process-wide mutex and the argument
    /// data.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Set from --offlineInstall. When true, the self-update step is skipped, and the value is
        /// copied into the version manager before a TA install.
        /// </summary>
        private bool OfflineInstall;

        /// <summary>
        /// Created in Run before the auto-update switches are read. It tracks whether auto-update
        /// came from the switches, from a first install or from stored state, and feeds the
        /// UpdateCriteria used by the TA and TM install strategies.
        /// </summary>
        private AutoUpdateHandler AutoUpdateHandler;

        /// <summary>
        /// Set by --force-latest. It forces the self-update check and makes UpdateCriteria true for
        /// the TA and TM installs even when auto-update is off.
        /// </summary>
        private bool ForceLatest;
        /// <summary>
        /// Built in Run after the self-update step. If its constructor throws, the failure is only
        /// logged. The exit-side helpers reach it through null-conditional access because Exit can
        /// run before it exists.
        /// </summary>
        private VersionManager _versionManager;
        /// <summary>
        /// Created in Run before the version manager. Uninstall, the remediation step and the
        /// --update-success cleanup use its own version manager, so none of them may run before it
        /// is set.
        /// </summary>
        private SelfUpdate _selfUpdate;
        /// <summary>
        /// Shared singleton holding the device policy events. Run gives it an empty list,
        /// DecideAndSendVerNonVerEvent clears and refills that list, and Exit serializes it into
        /// the output file.
        /// </summary>
        private RingPolicyOutput RPO;
        /// <summary>
        /// Delegate built from the device policy data helper. Every call below passes an
        /// application result first and then sixteen positional values, mostly null, with an
        /// action, status, error code or message at fixed positions.
        /// </summary>
        private UpdateDevicePolicyV1 _updatePolicy;
        /// <summary>
        /// Set from the value after --temporaryfolder in ValidateArguments and copied into the
        /// version manager before a TA install. It stays empty when the switch is absent.
        /// </summary>
        string TemporaryFolder = string.Empty;
        /// <summary>
        /// Stamped on initial and pushed policy events built in DecideAndSendVerNonVerEvent. Run
        /// resets it just before the version manager is built.
        /// </summary>
        DateTime _tminstallInitiatedtime = DateTime.UtcNow;
        /// <summary>
        /// Reset right after the version manager is built. It is stamped on TA initial and pushed
        /// events when ring policy is on.
        /// </summary>
        DateTime _tainstallInitiatedtime = DateTime.UtcNow;
        /// <summary>
        /// Set only when the instance is created, and stamped on the plugin package initial event.
        /// </summary>
        DateTime _pluginpkginstallInitiatedtime = DateTime.UtcNow;
        /// <summary>
        /// The TAI result singleton. Self-update and privilege failures write its error code and
        /// message, and DecideAndSendVerNonVerEvent adds it as the last event before filtering.
        /// </summary>
        private ApplicationInstallResult installTAIResult;
        /// <summary>
        /// These three policy-action results are fetched in DecideAndSendVerNonVerEvent. They are
        /// added as initial events when the write decision asks for them and the device is not
        /// already in the ring.
        /// </summary>
        private ApplicationInstallResult installTMPolicyActionResult;
        private ApplicationInstallResult installTAPolicyActionResult;
        private ApplicationInstallResult installPluginPkgPolicyActionResult;
        /// <summary>
        /// Ring deployment reader, recreated by LogTMTAVersionInfo and DecideAndSendVerNonVerEvent.
        /// The Is*RingVersionGreaterThanInstalled checks read it, so they must run only after one
        /// of those methods has set it.
        /// </summary>
        private RingDeployment rd;
        /// <summary>
        /// Switch list set at the start of Run. The --run paths append --skipwrite to it, which
        /// makes Exit skip the timestamp write and remove the logon scheduled task.
        /// </summary>
        private List<string> lstArgs;
        /// <summary>
        /// Receives the parsed execution timestamp in Run's 23-hour check.
        /// </summary>
        private DateTime dateTime;

        /// <summary>
        /// mutex preventing 2 instances of TAInstaller running on the machine
        /// </summary>
        static Mutex mGlobalInstallerMutex = null;
        /// <summary>
        /// True once self-update has started a newer installer. Exit then skips building the policy
        /// output file and still saves the proxy result.
        /// </summary>
        private bool _isSelfUpdate = false;
        /// <summary>
        /// Set by Uninstall on both of its branches. Uninstall then reads it to run the final
        /// registry and policy cleanup.
        /// </summary>
        private bool _unInstall = false;
        /// <summary>
        /// Output file in the log temp folder. SavePelroRaOutput writes it as Base64 of the UTF-8
        /// JSON text, and GetSavedPelroRaOutput reads older events back from it.
        /// </summary>
        private readonly CommonHelperLibrary.Utils.FileSystemUtils PelroRaoutputFile = new CommonHelperLibrary.Utils.FileSystemUtils(Path.Combine(Util.Constants.TAINSTALLER_LOGFOLDER_TEMP, "PelroraOutput.json"));
        /// <summary>
        /// True for --MSI together with --uninstall. Uninstall then leaves file removal to the MSI
        /// and only removes the CASL product and the registry entries.
        /// </summary>
        private bool _msiUninstall = false;
        /// <summary>
        /// Set by --self-repair and passed to RemediationAndRecovery.RunSteps. The same switch also
        /// bypasses the 23-hour gate.
        /// </summary>
        private bool _msiSelfRepair = false;

        /// <summary>
        /// Timestamp file holding the last run time as yyyyMMddHHmmss in local time. Run's 23-hour
        /// gate reads it and CheckAndWriteTAIExecution writes it during Exit.
        /// </summary>
        private readonly CommonHelperLibrary.Utils.FileSystemUtils _taiPersistenceFile = new CommonHelperLibrary.Utils.FileSystemUtils(Util.Constants.TAIExecutionPath);
        private string actionCommand = string.Empty;
        /// <summary>
        /// Last reason a Decide*Policy method or forced upload gave for producing no event. It is
        /// not reset between the TM, TA and plugin steps, so a status line can carry text set by an
        /// earlier step.
        /// </summary>
        private string _strWinEventError = "";
        /// <summary>
        /// Shared singleton of flags that decide which policy events are written. Install failures,
        /// cache comparisons and the Decide*Policy methods set its fields before
        /// DecideAndSendVerNonVerEvent reads them.
        /// </summary>
        PelroraOutputWriteDecision outputWriteDecision;
        /// <summary>
        /// Created only when --jwebtoken is passed. Exit forwards the token through it, and while
        /// it stays null SendJwtToProcesses does nothing.
        /// </summary>
        JwtSecurityTokenHelper _jwtSecurityTokenHelper;

        /// <summary>
        /// Process-wide event manager. Run registers the TA and TM result updaters on it and hands
        /// it to SelfUpdate and VersionManager.
        /// </summary>
        private readonly EventTriggerManager _valuesUpdateManager;

        /// <summary>
        /// Built after the config update. Exit treats a null value as a supported OS, so exits that
        /// happen before it exists can still write output.
        /// </summary>
        private OsSupportedApplicationHelper _osSupportedApp;
        /// <summary>
        /// Built after the config update and used here only to log whether the installed .NET
        /// version meets the configured minimum.
        /// </summary>
        private DotNetSupportAppHelper _dotNetSupportedApp;

        /// <summary>
        /// Gets the console window.
        /// </summary>
        /// <returns>A pointer to the console window</returns>
        [DllImport("Kernel32", EntryPoint = "GetConsoleWindow")]
        private static extern IntPtr GetConsoleWindow();
        /// <summary>
        /// Creates a console for --console runs started without one, so the console log listener
        /// has a window to write to.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "AllocConsole")]
        static extern bool AllocConsole();
        /// <summary>
        /// Called with SW_HIDE to hide an existing console window when --console is not given.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Value after --deployer, upper-cased by ValidateArguments. It is empty when the switch is
        /// absent and is replaced by the switch text itself on --uninstall --ignore-deployers. The
        /// TPM checks in Run rely on the upper-casing.
        /// </summary>
        private string DeployerName { get; set; }

        /// <summary>
        /// Every argument after --forward, each followed by a space. It is the command line for the
        /// core client and is handed to the uninstall helpers. It stays null when --forward is
        /// absent.
        /// </summary>
        private string ForwardArguments { get; set; }

        /// <summary>
        /// Set from --console. It also makes SavePelroRaOutput wait up to five seconds for a key
        /// press.
        /// </summary>
        public bool OutputConsole { get; set; }

        /// <summary>
        /// Hooks the fatal-error logger when Main creates the instance, before the mutex check or
        /// Run can throw.
        /// </summary>
        public Program()
        {
            _valuesUpdateManager = EventTriggerManager.Instance;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// All command-line arguments joined by single spaces, set first thing in Main.
        /// </summary>
        internal static string ArgumentPassed { get; private set; }
        /// <summary>
        /// Full path of the running entry executable, written to the log at the start of Run.
        /// </summary>
        internal static string UpdaterRunningLocation { get { return Assembly.GetEntryAssembly().Location; } }
        /// <summary>
        /// Set true by --ignoreTempDelete in Run and never reset.
        /// </summary>
        internal static bool IgnoreTaiUpdaterTempDelete { get; private set; }

        [STAThread]
        private static void Main(string[] args)
        {
            // Replaced with Failed in the catch below. On its normal paths Run ends the process
            // itself through Exit.
            ExitCodes exitCode = ExitCodes.Cancelled;
            Program tai = new Program();

            try
            {
                // Joined before the mutex check, so the raw argument text is set even when this
                // instance exits at once.
                ArgumentPassed = string.Join(" ", args);

                try
                {
                    // The mutex is opened or created but never waited on. Its existence alone
                    // marks a running instance, so a second instance exits here with Success
                    // instead of queuing.
                    bool isTAInstallerRunning = GetTAIMutexOpenExisting();
                    if (isTAInstallerRunning)
                    {
                        Log.Error("Existing TAInstaller as another instance of TAInstaller is already running");
                        Environment.Exit((int)ExitCodes.Success);
                    }

                }
                catch (Exception exec)
                {
                    // Any failure in the check is treated as another instance running, and the
                    // process also exits with Success.
                    Log.Error("Existing TAInstaller as another instance of TAInstaller is already running. " + exec.Message);
                    Environment.Exit((int)ExitCodes.Success);
                }

                // --update-tm-only runs skip the delayed-install scheduling. Every other run
                // passes its switches to the scheduler first.
                List<string> arguments = args.ToList();
                if (!arguments.Contains("--update-tm-only"))
                {
                    TAInstallerScheduler.HandleDelayedInstall(arguments);
                }

                // Migrates a registry key before Run, on every start.
                RegistryUtils.MigrateMDMInvalidlocationkey();
                // Run ends the process through Exit on its normal paths, so control returns here
                // only when it throws.
                tai.Run(args);
            }
            catch (Exception ex)
            {
                // A failure that escapes Run still goes through Exit, with output writing
                // requested, so the cleanup steps and the mutex release run.
                exitCode = ExitCodes.Failed;
                Log.Info("Unable to run the process: " + ex.Message);
                tai.Exit(exitCode, ex, true);
            }

        }

        /// <summary>
        /// Checks whether the global installer mutex already exists; creates it otherwise.
        /// </summary>
        /// <returns></returns>
        public static bool GetTAIMutexOpenExisting()
        {
            // Starts true, because a successful OpenExisting means another process created the
            // mutex.
            bool mutexExists = true;
            try
            {
                // The handle is kept in the static field so the named mutex lives as long as this
                // process holds it.
                mGlobalInstallerMutex = Mutex.OpenExisting(Constants.GLOBAL_MUTEX_UUID);
                Log.Info("Global TAInstaller mutex already exist");
            }
            catch
            {
                // Any open failure, including the usual not-found case, creates the mutex here
                // without taking ownership. This process is then the first instance.
                mGlobalInstallerMutex = new Mutex(false, Constants.GLOBAL_MUTEX_UUID);
                mutexExists = false;
                Log.Info("Global TAInstaller new mutex created");
            }
            return mutexExists;
        }

        /// <summary>
        /// Disposes the handle in finally only when one exists, and clears the field so a second
        /// call is a no-op. Exit and the --nullDriverInstall path both call this.
        /// </summary>
        public static void ReleaseTAInstallerMutex()
        {
            bool disposeMutex = false;
            try
            {
                if (mGlobalInstallerMutex != null)
                {
                    disposeMutex = true;
                }
            }
            catch (Exception ex)
            {

                Log.Info("Global mutex release failed " + ex.Message);
            }
            finally
            {
                if (disposeMutex)
                {
                    // Disposing drops this process's handle, so a new instance can create the
                    // mutex afresh.
                    mGlobalInstallerMutex.Dispose();

                    mGlobalInstallerMutex = null;
                    Log.Info("Global mutex dispose");
                }
            }
        }

        /// <summary>
        /// Removes the TA client together with the null driver, then the CASL product if its
        /// installer file is still present, and ends the process. Exit never returns, so callers
        /// get no control back. The default code is Failed.
        /// </summary>
        public void UnInstallAndExitForFusionTA(string caslArgs, ExitCodes code = ExitCodes.Failed)
        {
            // infUninstall true makes Uninstall also remove the null driver at its end.
            Uninstall(DeployerName, ForwardArguments, false, true);
            if (_versionManager != null && File.Exists(_versionManager.MSIInstallerCASLFile))
            {
                // The CASL installer file is deleted after its product is removed, so a later run
                // does not try to remove it again.
                _versionManager.Uninstall(DeployerName, "", false);
                File.Delete(_versionManager.MSIInstallerCASLFile);
            }

            Exit(code);
        }

        /// <summary>
        /// Removes the null driver. A failure is written to the Windows event log and the run log
        /// and is not rethrown, so callers carry on.
        /// </summary>
        public void UninstallNullDriver()
        {
            Log.Info("Starting null driver uninstall");

            try
            {
                InfUtils.InitiateNullDriverUnInstall();
            }
            catch (Exception ex)
            {
                string msg = "Failed to UninstallNullDriver, exception: " + ex.Message;
                EventLogUtils.WriteEntryInEvents(msg,
                    EventLogEntryType.Information, WindowsEventCodes.NullDriverInstallFailed, "HPTADiag",
                    EventLogEntryType.Error, "HPTAClient");
                Log.Error(msg);
            }
        }

        /// <summary>
        /// Initialize for fusion flow on all paths.
        /// Packaging side will be cleaned up in InstallState
        /// </summary>
        /// <param name="caslArgs"></param>
        public void InitFusionDriverHandler(string caslArgs)
        {
            // since emitting only for fusion devices
            if (!InfUtils.IsFusionTADriverInstalled())
            {
                // Nothing below applies unless the fusion TA driver is present.
                return;
            }

            // With the toggle off, a plain run removes the null driver and MSI and ends the
            // process. A --run call instead sets the rerun special case, so Run starts the core
            // client and exits before dispatching.
            if (!InfUtils.IsNullDriverToggleEnabled)
            {
                // toggle off, handle if INF + MSI
                Log.Info("Toggle is OFF; removing null drivers and MSI");
                if (!lstArgs.Contains("--run"))
                {
                    UnInstallAndExitForFusionTA(caslArgs);
                }
                // Only reached with --run, because UnInstallAndExitForFusionTA ends the process.
                _versionManager.RerunTACoreSpecialCase = true;
                return;
            }

            Log.Info(string.Format("Persisting service if required. Status::[{0}]", InfUtils.IsInfServiceRunningWithMsi()));

            // An enabled install state that allows nothing stops the driver handling here.
            if (!InstallState.CurrentState.Disabled && InstallState.CurrentState.IsNoOp)
            {
                Log.Info("No install sequence (NULL) allowed in the state");
                return;
            }

            // The installer type that owns the TA service picks the branch below: TPM uninstall,
            // non-MSI install or MSI install.
            InstallerType installertype = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService);

            // An uninstall from a TPM deployer keeps the null driver when the service is
            // MSI-installed and removes it otherwise.
            if (lstArgs.Contains("--uninstall") && DeployerName.Contains("TPM"))
            {
                if (installertype != InstallerType.Msi)
                {
                    UninstallNullDriver();
                }
            }
            else if (InstallerType.Msi != installertype)
            {
                // A non-MSI service must not keep the null driver, so it is removed.
                Log.Info("Null-driver is not allowed for installations other than MSI");
                UninstallNullDriver();

                if (lstArgs.Contains("--run"))// run core happens for --update-tm-only also; only handle if envoked manually
                {
                    // Sets the rerun special case, so Run runs the core client and exits right
                    // after this handler.
                    _versionManager.RerunTACoreSpecialCase = true;
                }
            }
            else
            {
                // MSI-owned service without the null driver: install the driver now, then run the
                // migrate repair. A failed install is retried on the next run.
                if (InstallerType.Msi == installertype && !InfUtils.IsNullDriverInstalled(true, false))
                {
                    var installStatus = InfUtils.DoNullDriverInstallation();

                    Log.Info("null driver installation " + (installStatus ? "success" : "retry on next run"));
                    InfUtils.DoMigrateRepair();
                }
                else
                {
                    // MSI service that already has the null driver: nothing to do.
                    Log.Info("No action pending init.");
                }

                return;
            }
        }

        /// <summary>
        /// Main code entry point
        /// </summary>
        public void Run(string[] args)
        {
            // The log folder and the daily file listener come first, so argument validation
            // failures are logged. The file name is log_ followed by the local date as yyyyMMdd
            // and .txt.
            if (!Directory.Exists(Util.Constants.TAINSTALLER_LOGFOLDER_TEMP))
            {
                Directory.CreateDirectory(Util.Constants.TAINSTALLER_LOGFOLDER_TEMP);
            }
            Log.AddFileListener(Path.Combine(Util.Constants.TAINSTALLER_LOGFOLDER_TEMP, "log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"));

            // Validate arguments
            lstArgs = args.ToList();

            // Exit reads lstArgs, which is why the list is set just above. Invalid switches end
            // the process with InvalidArguments and no output file.
            if (!ValidateArguments(lstArgs, ArgumentParsingHelper.ValidArgs))
            {
                Log.Error("Invalid arguments");
                Exit(ExitCodes.InvalidArguments, null, false);
            }

            // The policy delegate and the two result handlers are set up before any later step can
            // reach Exit, which uses them while building output.
            _updatePolicy = new UpdateDevicePolicyV1(new DevicePolicyDataHelper().UpdateDevicePolicyV1);
            _valuesUpdateManager.RegisterUpdatePropertyEventHandler(ApplicationInstallResult.GetTAAppInstance(), ApplicationInstallResult.AppInstanceResultUpdater);
            _valuesUpdateManager.RegisterUpdatePropertyEventHandler(ApplicationInstallResult.GetTMAppInstance(), ApplicationInstallResult.AppInstanceResultUpdater);
          
           
  
			if (lstArgs.Contains("--ignoreTempDelete"))
            { IgnoreTaiUpdaterTempDelete = true; }

            // Filled from a TAC- argument below and passed to InitFusionDriverHandler and the TA
            // install.
            string referrer = string.Empty;

            // Create TAI execution folder if it doesn't exist
            if (!Directory.Exists(Util.Constants.TAINSTALLER_LOGFOLDER_TEMP))
            {
                Directory.CreateDirectory(Util.Constants.TAINSTALLER_LOGFOLDER_TEMP);
            }
            // ACLs are applied to the log folder right after it is ensured, before more files are
            // written into it.
            var al = new AccessControlUtils(Util.Constants.TAINSTALLER_LOGFOLDER_TEMP);
            al.ApplyACLToFolder();

            Log.AddFileListener(Path.Combine(Util.Constants.TAINSTALLER_LOGFOLDER_TEMP, "log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"));

            Log.Info("TA Updater is running from location :: '" + UpdaterRunningLocation + "'");

            // The first argument containing TAC- gives the referrer, with every TAC- removed from
            // it, so TAC-42 gives 42.
            var referrerArgument = lstArgs.Find(s => s.Contains("TAC-"));
            if (referrerArgument != null)
            {
                referrer = referrerArgument.Replace("TAC-", "");
            }
            // Comma-joined form of the switches, for example --install,--deployer,TPM, used to
            // label actionCommand.
            var taArguments = string.Join(",", lstArgs.ToArray());

            // A fresh, empty event list for this run. DecideAndSendVerNonVerEvent later clears and
            // rebuilds it.
            RPO = RingPolicyOutput.Getinstance();
            RPO.appInfo = new List<ApplicationInstallResult>();
            actionCommand = taArguments;
            // --MSI with --uninstall marks an MSI-driven uninstall. This changes what Uninstall
            // removes and when Exit writes the timestamp.
            if (lstArgs.Contains("--MSI") && lstArgs.Contains("--uninstall"))
            {
                _msiUninstall = true;
            }

            if (lstArgs.Contains("--self-repair"))
            { _msiSelfRepair = true; }

            // --console attaches a console if needed and mirrors logging to it. Otherwise any
            // existing console window is hidden.
            OutputConsole = lstArgs.Contains("--console");
            if (OutputConsole)
            {
                // A console that already exists is reused. AllocConsole is called only when none
                // is attached.
                if (GetConsoleWindow() == IntPtr.Zero)
                {
                    AllocConsole();
                }
                Log.AddConsoleListener();
            }
            else
            {
                var handle = GetConsoleWindow();
                ShowWindow(handle, Constants.SW_HIDE);
            }

            OfflineInstall = lstArgs.Contains("--offlineInstall");

            // Generate execution UUID at Main
            Constants.EXECUTION_UUID = Guid.NewGuid().ToString().ToUpper();

            Log.Info("");
            Log.Info(String.Format("Starting TAInstaller {0} running on CLR {1}", Assembly.GetExecutingAssembly().GetName().Version, Environment.Version));
            Log.Info("Execution UUID: " + Constants.EXECUTION_UUID);
            Log.Info("Operating System Version: " + Environment.OSVersion);


            // With --update-tm-only --show-ui, the UI executable is extracted from the embedded
            // resources and started in the interactive user session, with this process ID as its
            // only argument. The installer does not wait for it, and Exit later ends it through
            // KillTaiUIProcess.
            if (lstArgs.Contains("--update-tm-only") && lstArgs.Contains("--show-ui"))
            {
                string uiPath = ExtractTAInstallerUI();

                // An empty path means extraction failed, and the run continues without a UI.
                if (!string.IsNullOrEmpty(uiPath))
                {
                    bool isRanWithUIOption = false;

                    Log.Info("Launching TAI UI from path: " + uiPath);

                    InteractiveProcess.PROC_INFO procInfo = new InteractiveProcess.PROC_INFO();
                    Process taiProcess = Process.GetCurrentProcess();
                    isRanWithUIOption = InteractiveProcess.StartProcessAndBypassUAC(uiPath, taiProcess.Id.ToString(), out procInfo);

                    Log.Info(string.Format("Result of execute file {0} using interactive -as user Process is {1}", "msiexec.exe", isRanWithUIOption));

                    if (isRanWithUIOption)
                    {
                        try
                        {
                            Log.Info("Process started to start the UI");
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Failed to wait for process with id {0}. Error {1}", procInfo.dwProcessId, ex.Message));
                        }
                    }
                }
            }

            // Builds the argument log line with the token and server key removed. For --install
            // --jwebtoken T --serverpubkey K, the first block drops --jwebtoken and T, and the
            // second drops --serverpubkey and K, leaving --install and spaces. Each Replace strips
            // every occurrence of that text anywhere in the line.
            if (lstArgs.Count > 0)
            {
                string loggingArgStr = string.Empty;

                if (!lstArgs.Contains("--jwebtoken"))
                {
                    loggingArgStr = string.Join(" ", lstArgs);
                }
                else
                {
                    loggingArgStr = string.Join(" ", lstArgs).Replace("--jwebtoken", string.Empty);
                    string tokenContent = ArgumentParsingHelper.FetchValue(args, "--jwebtoken");
                    if (!string.IsNullOrWhiteSpace(tokenContent))
                    {
                        loggingArgStr = loggingArgStr.Replace(tokenContent, string.Empty);
                    }

                    if (string.IsNullOrWhiteSpace(loggingArgStr))
                    {
                        // If nothing but whitespace remains, a placeholder is logged in place of
                        // an empty line.
                        loggingArgStr = "skip priniting args.";
                    }
                }

                // This second block goes back to the full line only when neither secret switch is
                // present. Otherwise it works on the text left by the first block, so a token
                // removed there stays removed.
                if (!lstArgs.Contains("--serverpubkey") && !lstArgs.Contains("--jwebtoken"))
                {
                    loggingArgStr = string.Join(" ", lstArgs);
                }
                else
                {
                    loggingArgStr = string.Join(" ", new string[] { loggingArgStr }).Replace("--serverpubkey", string.Empty);
                    string serverPublicKey = ArgumentParsingHelper.FetchValue(args, "--serverpubkey");
                    if (!string.IsNullOrWhiteSpace(serverPublicKey))
                    {
                        loggingArgStr = loggingArgStr.Replace(serverPublicKey, string.Empty);
                    }

                    if (string.IsNullOrWhiteSpace(loggingArgStr))
                    {
                        loggingArgStr = "skip priniting args.";
                    }
                }

                Log.Info("Arguments: {0}", loggingArgStr);
            }
            else
            {
                Log.Info("No argument");
            }

            AutoUpdateHandler = new AutoUpdateHandler();

            // ValidateArguments rejects both switches together, so at most one of these two calls
            // runs.
            if (lstArgs.Contains("--enable-auto-update"))
            {
                AutoUpdateHandler.SetAutoUpdateFromParameters(true);
            }

            if (lstArgs.Contains("--disable-auto-update"))
            {
                AutoUpdateHandler.SetAutoUpdateFromParameters(false);
            }

            if (lstArgs.Contains("--force-latest"))
            {
                Log.Info("Update will be forced by --force-latest");
                ForceLatest = true;
            }

			// Parse provisioning token and store it, so it can be shared by other classes later.
            if (lstArgs.Contains("--jwebtoken"))
            {
                Log.Info("Json Web token present in argument.");
                // The token is the argument right after --jwebtoken.
                string jwt = ArgumentParsingHelper.FetchValue(args, "--jwebtoken");
                _jwtSecurityTokenHelper = JwtSecurityTokenHelper.CreateInstance(jwt);

                // The server public key is optional and is stored on the same helper when given.
                if (lstArgs.Contains("--serverpubkey"))
                {
                    Log.Info("Server Public key present in argument.");
                    string key = ArgumentParsingHelper.FetchValue(args, "--serverpubkey");
                    _jwtSecurityTokenHelper.SetServerPublicKey(key);
                }
                // Exit forwards the token through SendJwtToProcesses before ending the process.
                // This caching-only call therefore delivers the token without running any install
                // flow or writing output.
                if (lstArgs.Count == 2) // token specific installer call from services will only ever pass token and serverpubkey, no other args.
                {
                    Log.Info("Device Services Scan invoked TAI specifically for token passing.");
                    Exit(ExitCodes.Success, null, false); // no need to proceed with any flow as this call is just for temp token caching.
                }

                EntitlementHelper.TokenContent = jwt; // Store token in EntitlementHelper
                // Both helpers keep the raw token. The remediation step later reads entitlements
                // and the tenant ID from these helpers.
                TenantHelper.TokenContent = jwt;
            }

            // Sync CCD after 1st run return void.
            if (args.Contains("--sync-ccd-only"))
            {
                // The config is loaded before the external catalog is processed, and the catalog
                // result becomes the exit code. Exit skips the timestamp write for this switch and
                // writes no output.
                TAIConfig.GetInstance().LoadJStringObject(string.Empty);
                Exit(RemediationAndRecovery.ProcessExternalCatalog(lstArgs), null, false);
            }

            try
            {
                /**
            Check persistence file for TAIexecution run restriction.
            
            Switches:
            --uninstall: Need to skip this check while uninstalling, else prevent uninstall from running further if this check fails
            --skipwrite: Need to skip this check as this switch is provided for --run command which is issued from TAI itself but during TACupdate
            --update-tm-only: Need to skip this check as this switch is provided while installing TM only, installation is triggered manually/service call instead of policy,
            so not supposed to restrict via last execution time
            --self-repair: Need to skip this check for MSI initiated repair flow; even during management move
            **/
                if (lstArgs.Contains("--skipwrite") || lstArgs.Contains("--skip") || lstArgs.Contains("--uninstall") 
                || lstArgs.Contains("--update-tm-only") || lstArgs.Contains("--self-repair"))
                {
                    Log.Info("Skipping check for TAI last execution time in case of self-update and uninstall and update TM");
                }
                else if (_taiPersistenceFile.FileInfo.Exists)
                {
                    // The file holds yyyyMMddHHmmss in local time. A value that does not parse
                    // skips the whole gate and the run continues, as it does when the file is
                    // missing.
                    if (DateTime.TryParseExact(_taiPersistenceFile.ReadToEnd(),
                        "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dateTime))
                    {
                        bool flag = false;
                        // A future timestamp, for example after a clock change, never blocks a
                        // run.
                        if (DateTime.Now < dateTime)
                        {
                            Log.Info("TAI last execution time is in future, continue with installation or upgrade");
                            flag = true;
                        }
                        //Do not run TAI if last execution time was within 23hrs)
                        else if (DateTime.Now >= dateTime.AddHours(23))
                        {
                            // Example: a stamp of 10:00 lets runs through from 09:00 the next day,
                            // while a run at 08:59 is still blocked.
                            Log.Info("TAI last execution time expired, continue with installation or upgrade");
                            flag = true;
                        }
                        if (flag)
                        {
                            Log.Info("Execute TAI based on TAI last execution time.");
                            //Get proxy from device 
                            if (Proxy.IsEnableUserAuthProxy() && !Proxy.IsEnableComputerAuthProxy())
                            {
                                Log.Info(@"User Auth Proxy: Enabled and ComputerAuth disabled");
                                // This will register the scheduler on first run even when computer proxy is not present
                                TAInstallerScheduler.RegisterLogonTask();
                            }
                        }

                        //Even if 23hrs did not pass, try to sync install if --run arg is passed
                        else if (lstArgs.Contains("--run"))
                        {
                            RunTACore();    // invoking TAC executable will do signature verification and conditional FuZe update
                            actionCommand = taArguments + ": Executing TACore Collection";

                            // With the fusion driver present, --skipwrite makes Exit skip the
                            // timestamp write and remove the logon task.
                            if (InfUtils.IsFusionTADriverInstalled())
                            {
                                lstArgs.Add("--skipwrite");
                            }

                            // A blocked --run still starts the core client, then exits with
                            // Success without writing policy output.
                            Exit(ExitCodes.Success, null, false);
                        }

                        // Instead we just exit(0) here
                        else
                        {
                            Log.Info("23 hours has not passed yet since TAInstaller run. So TAInstaller run will be skip.");
                            // Any other run inside the window exits with Success and writes no
                            // policy output.
                            Exit(ExitCodes.Success, null, false);
                        }
                    }
                }

                else
                {
                    Log.Info("TAI Execution file doesn't exist, create one after install/upgrade is successful");
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged and the run continues as if the gate had passed.
                Log.Info("Problem reading TAI persistence file " + ex);
            }

            // Set server cert validation method & pin-set for secure comms
            CertificateWebRequestHelper.EnableValidationRequests(ValidationStrategy.ValidateCertData, CollectionSet.LeafPinset);
            CertificateWebRequestHelper.ManagePinset("");   // tac_binaries

            // Just one request here to download the new version of catalog.json. Others will use the downloaded file
            _selfUpdate = new SelfUpdate(lstArgs, _valuesUpdateManager);
            _selfUpdate.CheckForTAIConfigUpdate();

            Log.Info("Init Os-Supported application checker..");
            // TAIConfig is read only after the config update above, so the OS and .NET support
            // helpers see the new values.
            _osSupportedApp = new OsSupportedApplicationHelper(TAIConfig.GetInstance());
            Log.Info("Installed Os Version :: " + OsSupportedApplicationHelper.OsVersion);
            _osSupportedApp.PrintConfigOsSupportEnabled();

            Log.Info("Init Dot-MinVersionSupported application checker..");
            _dotNetSupportedApp = new DotNetSupportAppHelper(TAIConfig.GetInstance());
            _dotNetSupportedApp.PrintConfigMinDotNetVersionSupportEnabled();
            // Compares the newest installed .NET version with the configured minimum, only for
            // this log line.
            Log.Info(string.Format("Installed Dot Net Version :: {0} is {1} for latest apps",
                DotNetSupportAppHelper.DotNetVersion, DotNetUtils.LatestVersion < _dotNetSupportedApp.SupportedDotNetFramework() ? "not supported" : "supported"));

            // Orphan Files: cleanup tai-updater temp folders if any.
            var isClearedStatus = new Util.Recovery.MsiRecovery().ClearTaiUdaterTempFolders();
            Log.Info(string.Format("Tai-Updater temp folder deleted :: {0}", isClearedStatus));

            // Self-update and privilege errors below are written into this shared TAI result,
            // which is later added to the output list.
            installTAIResult = ApplicationInstallResult.GetTAIAppInstance();
            // This will update TAI and UI and trigger self-update in a new process
            try
            {
                // A first TAC installation turns auto-update on, unless the switches have already
                // set it.
                if (_selfUpdate.oVersionManager.IsTACFirstInstallation && !AutoUpdateHandler.IsAutoUpdateSet)
                {
                    Log.Info("First Installation found. Setting AutoUpdate flag to true");
                    AutoUpdateHandler.SetAutoUpdateFromParameters(true);
                }
                //Need this case only for uninstall scenario, to remove auto update flag
                if (!AutoUpdateHandler.IsAutoUpdateSet)
                {
                    // Only when auto-update is still unset is it loaded from stored state for the
                    // manifest's application code.
                    AutoUpdateHandler.InitializeAutoUpdate(_selfUpdate.oVersionManager.Manifest.ApplicationCode);
                }
            }
            catch (System.Security.SecurityException secEx)
            {
                // A security exception while handling auto-update ends the run with
                // ElevatedPrivilegiesNeeded and writes output.
                Log.Info("You need elevated privileges in order to run Installer. Message: " + secEx.Message);
                installTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.ElevatedPrivilegiesNeeded);
                installTAIResult.PolicyErrorMsg = secEx.Message;
                Exit(ExitCodes.ElevatedPrivilegiesNeeded, secEx);
            }
            catch (Exception ex)
            {
                Log.Info(string.Format("An error occurred during Installer execution. Message: {0}", ex));
                installTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Failed);
                installTAIResult.PolicyErrorMsg = ex.Message;
                Exit(ExitCodes.Failed, ex);
            }
            // Self-update needs --force-latest or auto-update. It is skipped for --no-update, for
            // offline installs and for uninstalls.
            if (ForceLatest || AutoUpdateHandler.AutoUpdate)
            {
                if (!lstArgs.Contains("--no-update") && !OfflineInstall && !lstArgs.Contains("--uninstall"))
                {
                    try
                    {
                        _selfUpdate.oVersionManager.EventType = EventType.AUTOUPDATE_INSTALLER;
                        _selfUpdate.Deployer = DeployerName;
                        _selfUpdate.Arguments.AddRange(lstArgs);
                        // The relaunched installer gets the same switches with --no-update in
                        // front, so it does not try to self-update again and loop.
                        _selfUpdate.Arguments.Insert(0, "--no-update");

                        // True means a newer installer was started. This process exits with
                        // Success, and _isSelfUpdate stops Exit from writing the policy output.
                        if (_selfUpdate.DoUpdate(Constants.SelfUpdate))
                        {
                            installTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Success);
                            installTAIResult.PolicyErrorMsg = "TAInstaller Updated Successfully";
                            _isSelfUpdate = true;
                            Exit(ExitCodes.Success);

                        }
                        else
                        {
                            Log.Info("Continuing Execution since TAInstaller is already updated.");
                            // False means no newer installer was found. This is recorded as
                            // Cancelled and the run continues.
                            installTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Cancelled);
                            installTAIResult.PolicyErrorMsg = "TAInstaller Already Updated";
                        }
                    }
                    catch (WebException ex)
                    {
                        // Network failures are only logged. The TAI result keeps its earlier
                        // values and the run continues.
                        Log.Error("WebException :: " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        // Other failures are logged and stored as Failed in the TAI result. The
                        // run still continues to the install steps.
                        Log.Error("Problem trying to update TAInstaller: {0}", ex.Message);
                        installTAIResult.PolicyErrorCode = Convert.ToInt64(ExitCodes.Failed);
                        installTAIResult.PolicyErrorMsg = "Problem to Update TAInstaller : " + installTAIResult.PolicyErrorMsg + ex.Message;

                    }
                }
            }
            else
            {
                // Logs null when auto-update was never set, and its value otherwise.
                string autoUpdateString = "null";
                if (AutoUpdateHandler.IsAutoUpdateSet)
                {
                    autoUpdateString = AutoUpdateHandler.AutoUpdate.ToString();
                }
                Log.Info(string.Format("Skip TAInstaller Update Check since no one update criteria was attended. ForceLatest {0} Autoupdate {1} ", ForceLatest, autoUpdateString));
            }

            // Passed to the relaunched installer after a self-update. It removes the _OldVersion
            // copies from three folders and sends a success telemetry event, and a telemetry
            // failure does not stop the run.
            if (lstArgs.Contains("--update-success"))
            {
                DeleteTAInstallerTempFiles(_selfUpdate.oVersionManager.Manifest.InstallLocation);
                DeleteTAInstallerTempFiles(Constants.TAIMSMPATH);
                string taExecpath = Path.GetDirectoryName(Constants.TAInstallerExecutingFullName);
                DeleteTAInstallerTempFiles(taExecpath);

                Log.Info("TAInstaller updated process successfully. Current version is {0}.", Assembly.GetExecutingAssembly().GetName().Version);
                try
                {
                    _selfUpdate.oVersionManager.EventType = EventType.AUTOUPDATE_INSTALLER;
                    _selfUpdate.Deployer = DeployerName;
                    DataPayload.Create(_selfUpdate.oVersionManager.Manifest, _selfUpdate.Deployer, _selfUpdate.oVersionManager.EventType, EventResult.SUCCESS, "TAInstaller updated process successfully").Upload();
                }
                catch (Exception ex)
                {
                    Log.Error("Problem trying to send telemetry message about TAInstaller updated process: {0}", ex.Message);
                }
            }

            // Versions in memory are not necessary
            _selfUpdate.CheckInstalledVersion();


            // The remediation steps run on every path that reaches this point, with the
            // self-repair flag and the full switch list.
            RemediationAndRecovery.RunSteps(_msiSelfRepair, lstArgs);


            var exitCodeLocal = ExitCodes.Success;
            // TM events are stamped with this time. TA events use the time taken after the version
            // manager is built.
            _tminstallInitiatedtime = DateTime.UtcNow;
            try
            {
                // A failing constructor is only logged, and the run carries on.
                _versionManager = new VersionManager(lstArgs, _valuesUpdateManager, AutoUpdateHandler.AutoUpdate);
                _tainstallInitiatedtime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                if (lstArgs.Contains("--run") && _versionManager != null)
                {
                    _versionManager.RerunTACoreSpecialCase = true;
                }
                Log.Error("Assign Manifest Exception: " + ex.Message);
            }

            // May end the process: with the null-driver toggle off and no --run, it uninstalls and
            // exits.
            InitFusionDriverHandler(referrer);

            // File remediation runs only for TPM installs that are not TM-only. DeployerName is
            // upper-cased, so a lower-case tpm deployer matches too.
            if (lstArgs.Contains("--install") && DeployerName.Contains("TPM") && !lstArgs.Contains("--update-tm-only")) { RemediateBinariesIfInvalid(); }

            // The special case, set by InitFusionDriverHandler or the version manager, runs the
            // core client for --run and otherwise installs or updates CASL. Either way it exits
            // with Success before any dispatch below.
            if (_versionManager.RerunTACoreSpecialCase)
            {
                // The flag is cleared before acting on it, so the version manager does not see it
                // still set during Exit.
                _versionManager.RerunTACoreSpecialCase = false;
                if (lstArgs.Contains("--run"))
                {
                    RunTACore();    // invoking TAC executable will do signature verification and conditional FuZe update
                    actionCommand = taArguments + ": Ring Version is less or Installed Version";
                    if (InfUtils.IsFusionTADriverInstalled())
                    {
                        lstArgs.Add("--skipwrite");
                    }
                }
                else
                {
                    _versionManager.InstallOrUpdateCASL(DeployerName, null);
                    Log.Info("Argument is other than --run, TAI will not execute core, even in special case");
                }
                Exit(ExitCodes.Success);
            }

            // Only one branch runs. --list-deployers is allowed only alone or with --console, so
            // after listing none of the later branches match and Exit follows.
            if (lstArgs.Contains("--list-deployers"))
            {
                ListDeployers();
            }
            else if (lstArgs.Contains("--uninstall"))
            {
               
            	// With --ignore-deployers, the switch text itself becomes the deployer name handed
            	// to Uninstall.
            	if (lstArgs.Contains("--ignore-deployers"))
                {
                    DeployerName = "--ignore-deployers";
                }
                // The driver check is taken before Uninstall, which may remove the driver.
                bool isInfDriverInstall = InfUtils.IsFusionTADriverInstalled(true);
                Uninstall(DeployerName, ForwardArguments, lstArgs.Contains("--show-ui"), isInfDriverInstall);
                // The grace files for TA, TM and plugin packages are removed, so a reinstall
                // starts without them.
                if (File.Exists(Constants.TAGraceFilePath))
                {
                    File.Delete(Constants.TAGraceFilePath);
                }
                if (File.Exists(Constants.TMGraceFilePath))
                {
                    File.Delete(Constants.TMGraceFilePath);
                }
                if (File.Exists(Constants.PluginPkgGraceFilePath))
                {
                    File.Delete(Constants.PluginPkgGraceFilePath);
                }
                // This first cleanup keeps the log files and three named cache files. The second
                // call below, made only when TM is absent, keeps just the logs.
                CleanTAInstallerFolder();
                Log.Info("Removing Task Scheduler Entry for Pelrora updater");
                // The old scheduled tasks stay only when an MSI uninstall runs while TM is still
                // installed.
                if (!_msiUninstall || !IsTMInstalled())
                {
                    foreach (string taskName in Constants.OldTaskSchedulerEntries)
                    {
                        TAInstallerScheduler.RemoveScheduledTask(taskName, true);
                    }
                }
                TAInstallerScheduler.RemoveScheduledTask("TAmsiUpdater", true);

                //Remove HpInsightsDeviceLogon as we are handling this in the both TM and TA TPM uninstall flow.
                TAInstallerScheduler.RemoveScheduledTask("HpInsightsDeviceLogon", true);

                // Without TM the process ends here directly, skipping Exit, so no timestamp,
                // output file or explicit mutex release step runs. Windows closes the handle when
                // the process ends. With TM installed, the run falls through to Exit.
                if (!IsTMInstalled())
                {
                    CleanTAInstallerFolder(false);
                    DeleteTAInstallerFile();
                    Environment.Exit((int)ExitCodes.Success);
                }
            }
            else if (lstArgs.Contains("--nullDriverInstall"))
            {
                // Installs the fusion null driver only when the fusion driver is present and the
                // null driver is not. On success it marks INF migration, migrates with a fixed
                // GUID and removes the fusion product key.
                if (InfUtils.IsFusionTADriverInstalled() && !InfUtils.IsNullDriverInstalled(true, false) && InfUtils.InstallFusionNullDriver())
                {
                    _versionManager.RerunTACoreSpecialCase = false;
                    _versionManager.InfMigration = true;
                    _versionManager.MigrateInfSalt("{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}", true);
                    InfUtils.DeleteFusionProductKey();
                }
                // Ends the process right after releasing the mutex, without Exit's output steps.
                ReleaseTAInstallerMutex();
                Environment.Exit((int)ExitCodes.Success);

            }

            // --run starts the core client and appends --skipwrite, so Exit leaves the timestamp
            // file alone.
            if (lstArgs.Contains("--run"))
            {
                RunTACore();    // invoking TAC executable will do signature verification and conditional FuZe update
                lstArgs.Add("--skipwrite");
            }
            else if (lstArgs.Contains("--install") || lstArgs.Contains("--update-tm-only") || lstArgs.Contains("--update-ta-only"))
            {
                // Ring deployment versions are prepared before any catalog or product install
                // reads them.
                PrepareAppsForRingDeployment(); // Version check to override catalog
                try
                {
                    // Plugin packages and the external catalog go first. Their exit code is kept
                    // only for TM-only runs, because the TA install below replaces it.
                    exitCodeLocal = InstallOrUpdateCustomCatalog(DeployerName, ForwardArguments, lstArgs);
                }
                catch(Exception ex)
                {
                    Log.Error("Error occurred while InstallOrUpdateCustomCatalog() : {0}", ex.Message);
                }

                // This branch is reached only without --run, so the value is false and
                // PerformTAInstallOrUpdate does not relaunch the client.
                bool runCoreApplicationVersion = lstArgs.Contains("--run");

                if (!lstArgs.Contains("--update-tm-only"))
                {
                    // The TA install result becomes the exit code. The TM install below reports
                    // through policy events, not through the exit code.
                    exitCodeLocal = InstallOrUpdateTA(DeployerName, runCoreApplicationVersion, ForwardArguments, referrer);
                }
                if (!lstArgs.Contains("--update-ta-only"))
                {
                    InstallOrUpdateTM(DeployerName, runCoreApplicationVersion, ForwardArguments, referrer);
                }
            }
            else if (lstArgs.Contains("--enable-auto-update") || lstArgs.Contains("--disable-auto-update"))
            {
                // A run that only toggles auto-update stores the flag in the uninstall registry
                // entry for the product code.
                AutoUpdateHandler.UpdateAutoUpdateFlagInUninstallRegistry(_versionManager.Manifest.ApplicationCode);
            }

            // Every dispatch path that has not already ended the process exits here with the
            // collected code and writes output.
            Exit(exitCodeLocal);
        }
        private void PrepareAppsForRingDeployment()
        {
            _versionManager.PrepareForRingDeployment(lstArgs);
        }
        /// <summary>
        /// Repairs missing or altered TA client files from a catalog. It runs at most once per
        /// configured number of days and needs an MSI-installed TA at or above a configured minimum
        /// version, a supported entitlement and tenant, and a sign of TA failure from event log
        /// filters or fatal .err files. Files are checked by SHA-256 against the catalog entries.
        /// The last run time is kept in a registry value, and every error ends in the outer catch,
        /// which only logs it.
        /// </summary>
        private void RemediateBinariesIfInvalid()
        {
            try
            {
                TAIConfig taiConfig = TAIConfig.GetInstance();
                // Frequency in days. Zero or negative values fall back to one.
                int refreshFrequency = taiConfig.ReadInt("TARemediateFiles.frequency") ?? 1;
                refreshFrequency = refreshFrequency > 0 ? refreshFrequency : 1;

                bool isRemediationAllowed = false;
                var remediationHistoryCache = RegistryUtils.ReadValue(Registry.LocalMachine, "SOFTWARE\\Policies\\Velvito-Packard\\HP Touchpoint Manager\\Installer", "LastRemediateRun");
                // No stored value gives the earliest possible time, so remediation is allowed. A
                // value in any other format throws, and the whole step is skipped without updating
                // the stored time.
                DateTime remediationHistoryLog = string.IsNullOrEmpty(remediationHistoryCache) ? DateTime.MinValue : DateTime.ParseExact(remediationHistoryCache, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

                // Example: with a frequency of 3, a last run 2 days ago blocks the step and one 4
                // days ago allows it.
                if (remediationHistoryLog < DateTime.Now.AddDays(-1 * refreshFrequency))
                {
                    isRemediationAllowed = true;
                }

                Log.Info(string.Format("Check for remediation run based on frequency and last run = {0}", isRemediationAllowed));

                if (isRemediationAllowed)
                {
                    Version taVersion = TMUtils.GetTAVersionFromService();
                    InstallerType installerType = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService);

                    var allowExecution = true;
                    string minSupportTacVersionString = taiConfig.ReadString("TARemediateFiles.minTACVersion");
                    List<string> supportedEntitlements = taiConfig.ReadList<string>("TARemediateFiles.supportedEntitlements");
                    List<string> currentEntitlements = EntitlementHelper.GetCurrentEntitlements.Select(x => x.ToLower()).ToList();
                    // A missing list supports nothing and * supports everything. Otherwise any
                    // configured entitlement matching a current one, ignoring case, is enough.
                    bool isSupportedEntitlement = supportedEntitlements != null && (supportedEntitlements.Contains("*") || supportedEntitlements.Exists(x => currentEntitlements.Contains(x.ToLower())));

                    List<string> supportedTenants = taiConfig.ReadList<string>("TARemediateFiles.supportedTenants");
                    string tenantId = TenantHelper.GetTenantId;
                    // Same rule for tenants, comparing the single tenant ID without regard to
                    // case.
                    bool isSupportedTenant = supportedTenants != null && (supportedTenants.Contains("*") || supportedTenants.Exists(x => x.ToLower() == tenantId.ToLower()));

                    // The gates are checked in order and only the first failure is logged. All of
                    // them must pass for remediation to continue.
                    if (string.IsNullOrEmpty(minSupportTacVersionString))
                    {
                        Log.Error("Error when reading minTAVersion from config for remediation feature support. Skipping the remediation of files.");
                        allowExecution = false;
                    }
                    else if (taVersion == null || taVersion.CompareTo(new Version(minSupportTacVersionString)) < 0)
                    {
                        Log.Error("Error when fetching installed TAC version or TAC version less than supported version found. Skipping the remediation of files.");
                        allowExecution = false;
                    }
                    else if (installerType != InstallerType.Msi)
                    {
                        Log.Error("TAC installation type in not MSI. Skipping the remediation of files.");
                        allowExecution = false;
                    }
                    else if (!isSupportedEntitlement)
                    {
                        Log.Error("Entitlement not supported for remediation feature. Skipping the remediation of files.");
                        allowExecution = false;
                    }
                    else if (!isSupportedTenant)
                    {
                        Log.Error("Tenant not supported for remediation feature. Skipping the remediation of files.");
                        allowExecution = false;
                    }

                    if (allowExecution)
                    {
                        bool isTaExecutionError = false;

                        Log.Info("Checking for error filters to  run remediation.");
                        // Event log filters from config are tried in order. A channel that does
                        // not exist is skipped, and the first filter that finds an event ends the
                        // search.
                        List<EventFilterOption> taErrorFilterOptions = EventFilterUtils.ReadFilterConfiguration("TARemediateFiles.errorFilters");
                        if (taErrorFilterOptions != null)
                        {
                            foreach (EventFilterOption filterOption in taErrorFilterOptions)
                            {
                                if (filterOption != null && EventFilterUtils.CheckIfChannelExists(filterOption.ChannelName))
                                {
                                    string queryString = EventFilterUtils.GetQuery(filterOption);
                                    if (HasFilteredEvent(filterOption.ChannelName, queryString))
                                    {
                                        Log.Info("Found error in TA execution based on filter. Channel = " + filterOption.ChannelName + ", filter = " + queryString);
                                        isTaExecutionError = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // Fallback sign: a .err file whose name contains FATAL in any case and
                        // that was written after the last remediation run. Older fatal files do
                        // not trigger again.
                        if (!isTaExecutionError)
                        {
                            Log.Info("No ta execution error from filters. Checking for any fatal errors.");
                            DirectoryInfo di = new DirectoryInfo(_selfUpdate.oVersionManager.Manifest.InstallProgramDataFolder);
                            foreach (FileInfo fi in di.GetFiles("*.err"))
                            {
                                if (fi.Name.ToUpper().Contains("FATAL") && fi.LastWriteTime > remediationHistoryLog)
                                {
                                    isTaExecutionError = true;
                                    break;
                                }
                            }
                        }

                        if (isTaExecutionError)
                        {
                            Log.Info("Checking for missing or corrupted files.");

                            string taVersionString = taVersion.ToString();
                            // Catalog URL for the installed TA version: the archive root, then the
                            // version, then catalog.json.
                            string catalogDownload = string.Format("{0}/{1}/catalog.json", _selfUpdate.oVersionManager.Manifest.CatalogFileFromArchive, taVersionString);
                            // Local catalog path under the common application data folder, shared
                            // with the download below.
                            string localCatalogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HP", "TAInstaller", "catalog.json");

                            bool isCatalogFilePresent = File.Exists(localCatalogFilePath);
                            bool isValidCatalogFile = false;
                            bool isMatchingVersion = false;
                            bool isValidCatalog = false;

                            if (isCatalogFilePresent)
                            {
                                // A HEAD request fetches only headers. The local file counts as
                                // valid when its SHA-256 equals the SHA-256 stored in a metadata
                                // response header.
                                WebResponse webResponse = DownloadManager.DownloadCatalogFile(catalogDownload, "HEAD");
                                if (webResponse != null)
                                {
                                    string cloudCatalogContenthash = webResponse.Headers.Get("x-amz-meta-contenthash");
                                    string cloudCatalogContenthash256 = webResponse.Headers.Get("x-amz-meta-contenthash256");

                                    string localFileHash256 = CryptoUtils.HashWithSha256(localCatalogFilePath);
                                    if (localFileHash256 == cloudCatalogContenthash256)
                                    {
                                        isValidCatalogFile = true;
                                    }
                                }
                                if (isValidCatalogFile)
                                {
                                    // The catalog must also name the installed TA version, so a
                                    // file with a matching hash but another version is still
                                    // invalid.
                                    Model.Catalog catalog = Model.Catalog.GetCatalogFromLocalFile(localCatalogFilePath);
                                    if (catalog != null && catalog.ApplicationVersion == taVersionString)
                                    {
                                        isMatchingVersion = true;
                                    }
                                }
                                isValidCatalog = isCatalogFilePresent && isValidCatalogFile && isMatchingVersion;
                            }

                            // A missing or invalid catalog is downloaded once with GET and written
                            // over the local file. A download failure leaves isValidCatalog false.
                            if (!isValidCatalog)
                            {
                                try
                                {
                                    Log.Info("catalog.json file not found or invalid. Downloading catalog.json file.");
                                    WebResponse catalogWebResonse = DownloadManager.DownloadCatalogFile(catalogDownload, "GET");
                                    if (catalogWebResonse != null)
                                    {
                                        using (var catalogStream = new StreamReader(catalogWebResonse.GetResponseStream()))
                                        {
                                            string catalogContent = catalogStream.ReadToEnd();
                                            FileSystemUtils localCatalogFileSystem = new FileSystemUtils(localCatalogFilePath);
                                            if (localCatalogFileSystem.WriteAllText(catalogContent))
                                            {
                                                Log.Info("catalog.json file download successful.");
                                                isValidCatalog = true;
                                            }
                                        }
                                    }
                                } catch(Exception ex)
                                {
                                    Log.Info("catalog.json file download failed. Error - " + ex.Message);
                                }
                            }

                            if (isValidCatalog)
                            {
                                // Catalog destinations use the X-series program path and are
                                // rewritten to the folder of the installed TA service.
                                string programfileTacPath = Path.GetDirectoryName(Constants.TACServicePath);
                                string programfileXSeriesTacPath = Constants.ProgramFilesTacPath;

                                // Only files flagged ShouldRemediate with an allowed extension are
                                // checked. A missing list checks none and * checks all, and
                                // extension matching ignores case, so .dll matches Core.DLL.
                                List<string> supportedExtensions = taiConfig.ReadList<string>("TARemediateFiles.supportedExtensions");
                                Model.Catalog localCatalog = Model.Catalog.GetCatalogFromLocalFile(localCatalogFilePath);
                                if (localCatalog != null)
                                {
                                    foreach (CatalogFile file in localCatalog.Files)
                                    {
                                        // A destination under the X-series path is redirected into
                                        // the service's folder before the file name is appended.
                                        string folderPath = file.Destination.Replace(programfileXSeriesTacPath, programfileTacPath);
                                        string filePath = Path.Combine(folderPath, file.Name);

                                        if (file.ShouldRemediate)
                                        {
                                            if (supportedExtensions != null)
                                            {
                                                if (supportedExtensions.Contains("*") || supportedExtensions.Exists(x => file.Name.ToLower().EndsWith(x.ToLower())))
                                                {
                                                    bool isFileExist = File.Exists(filePath);
                                                    bool isValidFile = false;
                                                    // A file is replaced when it is absent or when its
                                                    // SHA-256 differs from the catalog value.
                                                    if (isFileExist && CryptoUtils.HashWithSha256(filePath) == file.Hashsha256)
                                                    {
                                                        isValidFile = true;
                                                    }
                                                    if (!isFileExist || !isValidFile)
                                                    {
                                                        try
                                                        {
                                                            string logMessage = "File at path "+ filePath + " missing or invalid. Replacing the file with valid file.";
                                                            Log.Info(logMessage);
                                                            // Each replacement is also written to the Windows
                                                            // event log, so repairs are visible outside the run
                                                            // log.
                                                            EventLogUtils.WriteEntryInEvents(logMessage,
                                                                EventLogEntryType.Information, WindowsEventCodes.Ta_Files_Missing_Or_Corrupted, "BRIDELINDiag",
                                                                EventLogEntryType.Error, "HPTAClient");

                                                            // Replacement files are fetched as gzip from
                                                            // SourceLocation, a slash, the file name and .gz,
                                                            // then decompressed straight into the target path.
                                                            string fileDownloadUrl = file.SourceLocation + "/" + file.Name + ".gz";
                                                            // The target folder is created first, because a
                                                            // missing file can mean a missing folder.
                                                            if (!Directory.Exists(folderPath))
                                                            {
                                                                Directory.CreateDirectory(folderPath);
                                                            }
                                                            if (!string.IsNullOrEmpty(fileDownloadUrl))
                                                            {
                                                                WebResponse webResponse = DownloadManager.DownloadCatalogFile(fileDownloadUrl, "GET");
                                                                if (webResponse != null)
                                                                {
                                                                    byte[] webResponseBytes = GetDownloadData(webResponse);
                                                                    // An empty or failed download leaves the file as it
                                                                    // is.
                                                                    if(webResponseBytes!=null && webResponseBytes.Length > 0)
                                                                    {
                                                                        ContentCompressionHelper.DecompressContentToFile(webResponseBytes, filePath);
                                                                    }
                                                                }

                                                            }
                                                        }
                                                        catch(Exception ex)
                                                        {
                                                            // A failure on one file is logged and the loop moves
                                                            // on to the next.
                                                            Log.Error("Error when checking validity of file at path - "+filePath+". Error - "+ex.Message);
                                                        }
                                                    }

                                                }
                                            }
                                            
                                        }
                                    }
                                }

                            }
                            else
                            {
                                // Without a valid catalog no file is touched, and an existing
                                // local catalog is deleted so the next run downloads a fresh one.
                                Log.Info("Catalog file invalid. Skipping remediation of files");
                                if (isCatalogFilePresent)
                                {
                                    try
                                    {
                                        Log.Info("Deleting local catalog file.");
                                        File.Delete(localCatalogFilePath);
                                    }
                                    catch(Exception ex)
                                    {
                                        Log.Error("Error deleting catalog file - "+ex.Message);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Log.Info("No TA execution error. Skipping remediation of files");
                        }
                    }

                    // The run time is stored whenever the frequency allowed this step, even when a
                    // later gate stopped it, so the next attempt waits a full period.
                    RegistryKey installerRegistry = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Velvito-Packard\\HP Touchpoint Manager\\Installer", true);
                    if (installerRegistry == null)
                    {
                        Log.Error("SOFTWARE\\Policies\\Velvito-Packard\\HP Touchpoint Manager\\Installer registry entry not located. Unable to update windows registry");
                    }
                    if (installerRegistry != null)
                    {
                        // Written in the same format that the parse above expects, so the next run
                        // can read it back.
                        installerRegistry.SetValue("LastRemediateRun", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture), RegistryValueKind.String);
                        installerRegistry.Close();
                    }

                }


            }
            catch(Exception ex)
            {
                Log.Error("Error when performing remediation of missing or corrupted files. Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Whether the event log channel holds an event that the query selects. Kept apart so that
        /// a runtime without the event log reader fails here, inside the caller's try.
        /// </summary>
        private static bool HasFilteredEvent(string channelName, string queryString)
        {
            EventLogReader reader = new EventLogReader(new EventLogQuery(channelName, PathType.LogName, queryString));
            // One event is enough, so only the first read matters.
            return reader.ReadEvent() != null;
        }

        /// <summary>
        /// Reads the whole response body into memory. Any read error yields null, which callers
        /// treat as no data.
        /// </summary>
        private byte[] GetDownloadData(WebResponse webResponse)
        {
            byte[] webResponseBytes =null;
            try
            {
                using (var stream = webResponse.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    webResponseBytes = ms.ToArray();
                }
            }
            catch (Exception) { }

            return webResponseBytes;
        }

       

        /// <summary>
        /// This method extracts TAI UI exe from Resource folder and
        /// returns its path 
        /// </summary>
        /// <returns>TAIUI exe path</returns>
        private string ExtractTAInstallerUI()
        {
            try
            {
                // Writes the embedded UI executable into the log temp folder and returns that
                // path.
                using (var resourceStream =
                   Assembly.GetExecutingAssembly().
                       GetManifestResourceStream("TAInstaller.Resources.TAIInstallerUI.exe"))
                {
                    var uiFilePath = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TAIInstallerUI.exe");

                    InfUtils.SaveStreamToFile(uiFilePath, resourceStream);

                    return uiFilePath;
                }
            }
            catch (Exception ex)
            {
                // On any failure an event log entry is written and an empty path is returned,
                // which Run treats as no UI to start.
                EventLogUtils.WriteEntryInEvents("Failed to extract TAInstaller UI, exception: " + ex.Message,
                    EventLogEntryType.Information, WindowsEventCodes.NullDriverInstallFailed, "BRIDELINDiag",
                    EventLogEntryType.Error, "HPTAClient");

                Log.Info(ex.Message ?? "");
            }

            return "";
        }

        /// <summary>
        /// Empties the log temp folder but keeps log_*.txt files. With is_tminstalled true it also
        /// keeps three named cache files. Subfolders are deleted except CertConfig, and each file
        /// or folder failure is swallowed so one locked item does not stop the rest.
        /// </summary>
        private void CleanTAInstallerFolder(bool is_tminstalled = true)
        {
            try
            {
                var tempFolderInfo = new DirectoryInfo(Constants.TAINSTALLER_LOGFOLDER_TEMP);
                if (tempFolderInfo.Exists)
                {
                    var fileInfos = tempFolderInfo.GetFiles();
                    foreach (var fileInfo in fileInfos ?? Enumerable.Empty<FileInfo>())
                    {
                        try
                        {
                            // Refresh picks up changes made by earlier steps, so Exists reflects
                            // the disk now.
                            fileInfo.Refresh();

                            if (is_tminstalled)//to delete TAI exec in case of TM installed state
                            {
                                // The log check is case-sensitive: log_x.txt is kept, but
                                // LOG_x.txt or log_x.TXT is deleted.
                                if (fileInfo.Exists && (!(fileInfo.Name.StartsWith("log_") && fileInfo.Extension.Equals(".txt"))
                                                        && !fileInfo.Name.Equals("TAIProxyOutput.json")
                                                        && !fileInfo.Name.Equals("TMVerNonVerOutput.cache")
                                                        && !fileInfo.Name.Equals("VersionPolicy.cache")))
                                {
                                    fileInfo.Delete();
                                }
                            }
                            else //General file cleanup 
                            {
                                if (fileInfo.Exists)
                                {
                                    if (!(fileInfo.Name.StartsWith("log_") && fileInfo.Extension.Equals(".txt")))
                                    {
                                        fileInfo.Delete();
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                                  

                    var directories = tempFolderInfo.GetDirectories();

                    foreach (var directoryInfo in directories)
                    {
                        try
                        {
                            directoryInfo.Refresh();
                            // The certificate config folder is kept in both modes.
                            if (directoryInfo.Name == "CertConfig")
                            {
                                Log.Debug("Skipping Delete for CertConfig");
                                continue;
                            }

                            if (directoryInfo.Exists)
                                Log.Info("Deleting directories" + directoryInfo.FullName);

                            // Folders are removed with everything inside them.
                            directoryInfo.Delete(true);
                        }
                        catch { }
                    }
                }
                else
                {
                    Log.Info("No directory found at path '" + tempFolderInfo?.FullName + "'");
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error in clean up the TAInstaller folder: " + ex.Message);
            }
        }


        /// <summary>
        /// Delete TAI Execution file
        /// </summary>
        private void DeleteTAIExecutionFile()
        {
            // Removes the timestamp file, so the next run is not held back by the 23-hour gate.
            // Exit uses this when the device is not enrolled.
            try
            {
                if (_taiPersistenceFile?.FileInfo == null)
                {
                    Log.Info("TAIExecution file object instance is null.");
                    return;
                }

                // FileInfo caches its state, so Refresh is needed before checking Exists.
                _taiPersistenceFile.FileInfo.Refresh();

                if (_taiPersistenceFile.FileInfo.Exists)
                {
                    Log.Debug("Deleting TAIExecution file");
                    var status = _taiPersistenceFile.Delete();
                    Log.Debug("Delete status: " + status);
                }
                else
                {
                    Log.Debug("TAIExecution file not found");
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error in deleting TAIExecution file: " + ex.Message);
            }
        }


        /// <summary>
        /// Writes the current time into the timestamp file read by Run's 23-hour gate. An existing
        /// stamp less than 23 hours old is kept, so the window counts from the first run in it.
        /// Example: a stamp of 10:00 survives a 20:00 run, and a run at 09:00 the next day rewrites
        /// it.
        /// </summary>
        private void CheckAndWriteTAIExecution()
        {
            try
            {
                // Uninstall, core-run and catalog-sync runs never change the stamp.
                if (lstArgs.Contains("--uninstall") || lstArgs.Contains("--skipwrite") || lstArgs.Contains("--sync-ccd-only"))
                {
                    Log.Info("Skipping write for taiexecution cache, either during uninstall or if loggedON task is running");
                    return;
                }
                
                // Local time despite the name, matching the local-time parse in Run.
                DateTime utcNow = DateTime.Now;

                _taiPersistenceFile.FileInfo.Refresh();

                // With no file, a TM-only update writes a stamp only when the updater task exists
                // or the MSI updater has already run.
                if (!_taiPersistenceFile.FileInfo.Exists)
                {
                    //During update of TM only colt flow, skip writing for taiexecution cache, except for MSI installed by updater task
                    if (lstArgs.Contains("--update-tm-only") && !TAInstallerScheduler.IsUpdaterTaskExists() 
                        && !TAInstallerScheduler.IsMSIPelroRaUpdatedAlready())
                    {
                        Log.Info("Skipping write for taiexecution cache, for TM only update");
                        return;
                    }
                }
                else
                {
                    DateTime utcNowInFile;
                    if (!DateTime.TryParseExact(_taiPersistenceFile.ReadToEnd(),
                      "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out utcNowInFile))
                    {
                        // A stamp that does not parse is deleted and not replaced, so the next run
                        // passes the gate.
                        Log.Info("Cannot parse the execution cache, trying to delete the file");
                        _taiPersistenceFile.Delete();
                        return;
                    }
                    //On Daylight-savings time shifts --> e.g 15.03.2021 01:01 -> 15.03.2021 03.01
                    if (utcNow < utcNowInFile)
                    {
                        Log.Info("TAI Execution time is in future, updating TAI Execution file with current time");
                    }
                    else if (utcNow < utcNowInFile.AddHours(23))
                    {
                        Log.Info("TAI Execution time is less than 23 hours, skipping the update in execution file");
                        return;
                    }
                    //Else would continue from here for expired scenario
                }

                // Reached for a missing file, a future stamp or a stamp at least 23 hours old.
                _taiPersistenceFile.WriteAllText(utcNow.ToString("yyyyMMddHHmmss"));
            }
            catch (Exception ex)
            {
                Log.Info("Failed to write to the TAI Execution file" + ex.Message);
            }
        }


        /// <summary>
        /// Gets the location of the TACClient (depending on the type of installer)
        /// </summary>
        /// <returns></returns>
        private static string GetTACFileName()
        {
            // The client path follows the installer type of the TA service: non-MSI under Program
            // Files, MSI under the 32-bit Program Files folder on 64-bit Windows, INF next to the
            // service binary, and empty when none is installed.
            switch (ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService))
            {
                case InstallerType.NonMsi:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HP",
                        "HP Touchpoint Analytics Client", "TouchpointAnalyticsClient.exe");

                case InstallerType.Msi:
                    // On 32-bit Windows the MSI client sits under the only Program Files folder.
                    var specialFolder = Environment.Is64BitOperatingSystem
                        ? Environment.SpecialFolder.ProgramFilesX86
                        : Environment.SpecialFolder.ProgramFiles;
                    return Path.Combine(Environment.GetFolderPath(specialFolder), "HP",
                        "HP Touchpoint Analytics Client", "TouchpointAnalyticsClient.exe");

                case InstallerType.Inf:
                    return Path.Combine(
                        Path.GetDirectoryName(InfUtils.GetServicePath("HpTouchpointAnalyticsService")),
                        "TouchpointAnalyticsClient.exe");

                case InstallerType.None:
                default:
                    return "";
            }
        }


        /// <summary>
        /// Starts the TA client with the forwarded arguments after checking its file signature,
        /// waits a bounded time, and writes a failing exit code into the TA result. An unknown
        /// installer type only logs and returns. Any exception is written to the event log and ends
        /// the process with Failed through Exit.
        /// </summary>
        public void RunTACore()
        {
            // The migrate repair runs before the client path is chosen.
            InfUtils.DoMigrateRepair();
            Log.Info("Executing core directly assuming binaries are updated");

            try
            {

                string applicationPath = GetTACFileName();

                // No installed client: this is logged as a fusion-service case and the method
                // returns without ending the run.
                if (string.IsNullOrEmpty(applicationPath))
                {
                    string msg = "Cannot run TAC for Fusion service; finishing installer process";
                    Log.Error(msg);

                    EventLogUtils.WriteEntryInEvents(msg,
                        EventLogEntryType.Information, WindowsEventCodes.FusionNullDriver, "RunTACore:GetTACFileName",
                        EventLogEntryType.Information, "HPTADiag");

                    return;
                }

                var fileInfo = new FileInfo(applicationPath);

                //If we have an application returned, effectively run it
                if (!fileInfo.Exists)
                    throw new FileNotFoundException(fileInfo.FullName + " not found..!!");

                Log.Info(fileInfo.Name + " running path '" + fileInfo.FullName + "'");

                // Verify file digital signature
                if (!SecurityUtils.VerifyFileSignature(fileInfo, "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw==")
                    && fileInfo.Name.ToLower() == "TouchpointAnalyticsClient.exe".ToLower())
                {
                    // Execution is refused when the signature check fails for a file named like
                    // the client executable, compared without regard to case. Every non-empty path
                    // from GetTACFileName ends in that name.
                    throw new Exception("TA binary is not signed. Not invoking");
                }

                // With no --forward switch, ForwardArguments is null and the client starts without
                // arguments.
                var startInfo = new ProcessStartInfo
                {
                    FileName = applicationPath,
                    Arguments = ForwardArguments
                };

                Log.Info("Running application command: {0}", startInfo.FileName + " " + startInfo.Arguments);

                var myProcess = Process.Start(startInfo);

                // WaitForExit takes milliseconds, so the constant bounds the wait in milliseconds.
                myProcess.WaitForExit(Constants.TACLIENT_PROCESS_WAIT_MIN);

                // A non-zero client exit code is written into the TA result as an error message.
                if (myProcess.ExitCode != Convert.ToInt64(ExitCodes.Success))
                {
                    _updatePolicy(ApplicationInstallResult.GetTAAppInstance(), null, null, null, null, null, null, null, null, null, null, null, null, (long)ExitCodes.Success,
                        string.Format("Failed to start TA Core Error : {0}", myProcess.ExitCode), null, null);
                }
            }
            catch (Exception ex)
            {
                var msg = "Error running application. " + ex.Message;

                Log.Info(msg);

                EventLogUtils.WriteEntryInEvents(msg,
                    EventLogEntryType.Information, WindowsEventCodes.Ta_Core_Collection_Failure,
                    "RunTACore:Failure", EventLogEntryType.Information, "HPTADiag");

                // Exit ends the process, so a failed core run stops the installer with Failed.
                Exit(ExitCodes.Failed, ex);
            }
        }

        /// <summary>
        /// Gives files that could not be deleted earlier one more try before exit. It sleeps for
        /// the configured wait, then deletes each path and logs each failure.
        /// </summary>
        private void RetryPendingDelete()
        {
            try
            {

                if (CommonHelperLibrary.Utils.FileSystemUtils.FilesToDelete.Count > 0)
                {
                    // Without a config value the wait is MaxDelayPendingDelete. The Math.Min below
                    // means config can shorten the wait but never lengthen it past that cap.
                    int delayTimeInMilliseconds = TAIConfig.GetInstance().ReadInt("waitOnExit.waitTime") ?? Constants.MaxDelayPendingDelete;
                    delayTimeInMilliseconds = Math.Min(delayTimeInMilliseconds, Constants.MaxDelayPendingDelete);
                    Log.Info($"Delaying Exit for {delayTimeInMilliseconds} milliseconds, for deleting pending files");
                    Thread.Sleep(delayTimeInMilliseconds);
                    Log.Info("Retrying Deleting pending files");
                    foreach (var filePath in CommonHelperLibrary.Utils.FileSystemUtils.FilesToDelete)
                    {
                        try
                        {
                            CommonHelperLibrary.Utils.FileSystemUtils.DeleteFile(filePath);
                        }
                        catch(Exception ex)
                        {
                            Log.Info("Fail to delete File " + filePath + ". Reason:: " + ex.Message);

                        }
                    }
                }
            }
            catch (Exception)
            {
                Log.Error("Error in deleting Pending Files");
            }
        }

        /// <summary>
        /// Ends the process after the shared cleanup. It forwards the token, writes or removes the
        /// timestamp, copies updater files, updates scheduled tasks, builds and saves the policy
        /// output, cleans temp files, releases the mutex and closes the UI. It never returns, so
        /// nothing after a call to it runs, and it reads lstArgs throughout.
        /// </summary>
        public void Exit(ExitCodes codeToUse, Exception exception = null, bool writeOutput = true)
        {
            // GetHashCode of an enum value is its underlying number, so this logs both the number
            // and the name.
            Log.Info(string.Format("ExitCode :: {0}, ExitCodeValue :: {1}", codeToUse.GetHashCode(), codeToUse));
            // The token is forwarded first, so even failing or early exits deliver it.
            SendJwtToProcesses(lstArgs);
            Log.Info(string.Format("WriteOutput status :: {0}", writeOutput));

            if (exception != null)
            {
                Log.Info("Message :: " + exception?.Message);
            }

            // The timestamp and file-copy steps run on every non-uninstall run. On an uninstall
            // they run only for an MSI uninstall with TM still installed, or for a TM-only update.
            if (!lstArgs.Contains("--uninstall") || (( lstArgs.Contains("--MSI") && IsTMInstalled()) || lstArgs.Contains("--update-tm-only")))
            {
                // Token-passing runs leave the timestamp file untouched.
                if (!lstArgs.Contains("--jwebtoken"))
                {
                    // An unenrolled device has its stamp removed, so the gate never holds back
                    // runs before enrollment.
                    if (CheckDeviceEnrollmentForExecutionCache())
                    {
                        Log.Debug("Device enrollment check passed. Check and write TAIExecution file.");
                        CheckAndWriteTAIExecution();
                    }
                    else
                    {
                        Log.Debug("Device enrollment check failed. Deleting TAIExecution file");
                        DeleteTAIExecutionFile();
                    }
                }
                _versionManager?.CopyManifestJson();

                //copy CASL file from its download location to program files location for TAI to be launched
                try
                {
                    if (CopyTaiFilesUtils.CopyLatestPelroraUpdater())
                        Log.Info("CopyLatestPelroraUpdater() of TaiGeneralUtils is successful!");
                }
                catch (Exception ex)
                {
                    Log.Error("CopyLatestPelroraUpdater() of TaiGeneralUtils is failed! " + ex.ToString());
                    // A copy failure is recorded on the version manager as an error for the
                    // output, and Exit continues.
                    _versionManager?.InitFailureExceptionObject(ex, ErrorCodes.CopyInstallertoProgramFilesfolder, false);
                }

                CopyLatestTAI();

                Log.Info("Update task scheduler entry");
                // Refreshes the updater scheduled task from the current switches.
                TAInstallerScheduler.UpdateMSITAInstallerUpdater(lstArgs);
            }

            // Runs that appended --skipwrite, such as --run, remove the logon scheduled task.
            if (lstArgs.Contains("--skipwrite"))
            {
                Log.Info("Removing Pelrora Logon task");
                TAInstallerScheduler.RemoveScheduledTask("HPInsightsUpdaterTask", true);
            }

            // Module info and version logging are skipped on uninstall. LogTMTAVersionInfo also
            // replaces rd.
            if (!lstArgs.Contains("--uninstall"))
            {
                new Util.MSIDevicesRecovery().SaveModuleInfo();
                LogTMTAVersionInfo();
            }

            DeleteTACMSI();

            DeleteFilesOnDemand();

            string outputFailureMessage;
            // Output is written only on a supported OS. A helper that does not exist yet, as on
            // early exits, counts as supported.
            bool osSupported = _osSupportedApp == null || _osSupportedApp.GetOsSupported(out outputFailureMessage);
            writeOutput &= osSupported;

            if (writeOutput)
            {
                // The proxy result file is saved even during self-update. Only the policy output
                // depends on _isSelfUpdate.
                SaveTAIProxyOutput();

                string ringPolicyData = "";
                // RPO is null when Exit runs before Run set it, and the output step is then
                // skipped.
                if (RPO?.appInfo!=null)
                {
                    try
                    {
                        if (!_isSelfUpdate)
                        {
                            // Rebuilds RPO.appInfo from scratch, so events added earlier in the
                            // run are dropped here.
                            DecideAndSendVerNonVerEvent(codeToUse, exception);

                            // The hash check runs before the proxy and saved events are added.
                            // AppendProxyResults runs it again, with the other flag value, after
                            // adding proxy results.
                            VerifyPelroRaData(ref RPO);

                            AppendProxyResults(ref RPO);

                            // Events saved by an earlier run that were never consumed are appended
                            // to this run's events. The saved file is capped at 5 MB by
                            // GetSavedPelroRaOutput.
                            RingPolicyOutput savedOutput = GetSavedPelroRaOutput();
                            if (savedOutput != null && savedOutput.appInfo != null && savedOutput.appInfo.Count > 0)
                            {
                                RPO.appInfo.AddRange(savedOutput.appInfo);
                            }

                            if (RPO != null && RPO.appInfo != null && RPO.appInfo.Count > 0)
                            {
                                Log.Info(string.Format("RingPolicy data saved, count :: {0}", RPO.appInfo.Count));

                                ringPolicyData = JsonConvert.SerializeObject(RPO);
                            }
                            else
                            {
                                Log.Info("No RingPolicy json data saved.");
                            }

                            // An empty string keeps the existing file as it is.
                            SavePelroRaOutput(ringPolicyData);
                        }
                        else
                        {
                            Log.Info("PelroRaOutput.json file will not be created as it is a case of SelfUpdate: ");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Info(ex.Message);
                    }
                }
            }
            else
            {
                Log.Info("Ignore *.proxyoutput.json write.");
            }
            RetryPendingDelete();

            // Runs after the output is saved, so without TM the output file and caches just
            // written are deleted again.
            DeleteOutputRelatedFiles();

            DeleteTAInstallerFile();

            // The mutex is released only after cleanup, so a new instance cannot start while files
            // are still changing.
            ReleaseTAInstallerMutex();

            // Ends the UI process started for --show-ui runs.
            VersionManager.KillTaiUIProcess();

            // The enum value becomes the process exit code.
            Environment.Exit((int)codeToUse);
        }

        /// <summary>
        /// Decides whether Exit may write the timestamp. It is true when the config check is off,
        /// when the DeviceEnrolled registry value reads true in any case, or when reading fails,
        /// and false for a missing or different value.
        /// </summary>
        private bool CheckDeviceEnrollmentForExecutionCache()
        {
            try
            {
                var checkForEnrollment = TAIConfig.GetInstance().ReadBool("TaiExecutionFile.CheckForEnrollment") ?? true;

                if (!checkForEnrollment)
                {
                    Log.Info("Check for Device Enrollment for execution cache write is disabled in config file");
                    return true;
                }

                var deviceEnrolled = RegistryUtils.ReadValue(Registry.LocalMachine, "SOFTWARE\\Velvito-Packard\\HP Touchpoint Manager\\Agent", "DeviceEnrolled");

                if(string.IsNullOrEmpty(deviceEnrolled) || ("true" != deviceEnrolled.ToLower()))
                {
                    Log.Info("Device is not enrolled, skipping the execution cache write");
                    return false;
                }

                Log.Info("Device is enrolled, proceeding with the execution cache write");
                return true;

            }
            catch (Exception ex)
            {
                Log.Error("Error when checking for Device Enrollment - " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Removes the installer binary only on uninstall when neither TM nor the TAC service is
        /// installed. A null version manager gives null, which is not false, so nothing is deleted
        /// then.
        /// </summary>
        private void DeleteTAInstallerFile()
        {
            try
            {
                if ((lstArgs?.Contains("--uninstall") ?? false) && !IsTMInstalled())
                {
                    if (_versionManager?.ISTACServiceInstalled() == false)
                    {
                        Log.Info("Deleting TAInstaller");
                        TAInstallerScheduler.DeleteTAInstallerFile();
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error in Deleting TAInstaller File. Reason:: {0}", ex));
            }
        }

        /// <summary>
        /// When TM is not installed, deletes the eight cache and output files that feed the policy
        /// events. With TM installed they are kept.
        /// </summary>
        private void DeleteOutputRelatedFiles()
        {
            try
            {
                if (!IsTMInstalled())
                {
                    var tempFolderInfo = new DirectoryInfo(Constants.TAINSTALLER_LOGFOLDER_TEMP);
                    if (tempFolderInfo.Exists)
                    {
                        var fileInfos = tempFolderInfo.GetFiles();

                        foreach (var fileInfo in fileInfos ?? Enumerable.Empty<FileInfo>())
                        {
                            try
                            {
                                fileInfo.Refresh();

                                // Names are compared exactly, including case.
                                if (fileInfo.Exists && (fileInfo.Name.Equals("VersionPolicy.cache")
                                                        || fileInfo.Name.Equals("NonVersionPolicy.cache")
                                                        || fileInfo.Name.Equals("TMVerNonVerOutput.cache")
                                                        || fileInfo.Name.Equals("TAVerNonVerOutput.cache")
                                                        || fileInfo.Name.Equals("TMRegVersion.cache")
                                                        || fileInfo.Name.Equals("TARegVersion.cache")
                                                        || fileInfo.Name.Equals("PelroraOutput.json")
                                                        || fileInfo.Name.Equals("PelroraHashContent.json")))
                                {
                                    fileInfo.Delete();
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        Log.Info("No directory found at path '" + tempFolderInfo?.FullName + "'");
                    }
                }
   
            }
            catch (Exception ex)
            {
                Log.Info("Error in clean up of Output related files in TAInstaller folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the TAInstaller.exe (MSM) file to the client!
        /// </summary>
        private void CopyLatestTAI()
        {
            try
            {

                var sourceMSMPath = Constants.TAInstallerExeMSMPath;
                var sourceFileInfo = new FileInfo(sourceMSMPath);

                if (sourceFileInfo.Exists)
                {
                    // copy from TAInstaller to Tools
                    var destPath1 = Constants.Programfilesx86TaiToolsPath;
                    var destFileInfo = new FileInfo(destPath1);
                    if (destFileInfo.Exists)
                    {
                        File.Copy(sourceMSMPath, destPath1, true);
                    }

                }


            }
            catch (Exception ex)
            {
                Log.Error("Unable to copy msm path tainstaller to tools path tainstaller. " + ex.Message);
            }

        }

        /// <summary>
        /// Rebuilds the shared event list for the output file. It first builds a device policy
        /// event from the manifest and catalogs and updates the per-product caches and
        /// write-decision flags. It then clears RPO.appInfo and adds TM, TA and plugin events when
        /// ring policy is on, or TM and TA events when it is off. It adds the TA result on
        /// uninstall, then the TAI result, and finally drops events marked to be ignored. Each
        /// section logs its own failure so the next section still runs.
        /// </summary>
        private void DecideAndSendVerNonVerEvent(ExitCodes codeToUse, Exception exception = null)
        {
            try
            {
                // A fresh ring reader. The ring version checks below use this field.
                rd = new RingDeployment();
                DevicePolicyEvent _devicePolicyEvent = null;
                ErrorHandler errorHandler = null;

                try
                {
                    //Init and Triggered values for Event
                    if (_versionManager != null)
                    {
                        _devicePolicyEvent = new DevicePolicyEvent(_versionManager?.Manifest, lstArgs);
                        _devicePolicyEvent.SetVersionCatalogUtilsAndTMTAVer(_versionManager.GetTMVersionCatalogUtils(), _versionManager.GetTAVersionCatalogUtils(), _versionManager.GetPluginPkgVersionCatalogUtils());
                    }
                    else
                    {
                        // Without a version manager no device policy event can be built. The catch
                        // below logs it, and later sections see a null event.
                        throw new Exception("version manager is not available so cannot create device policy.");
                    }

                    Log.Info("initializing: " + _devicePolicyEvent.ToString());

                    // Pure uninstall: fill the uninstall values, drop the ring data cache and
                    // reset the TA version in the version policy cache.
                    if (lstArgs.Contains("--uninstall") && !lstArgs.Contains("--install"))
                    {
                        _devicePolicyEvent.FillTAUninstallingPolicyValues();
                        var file = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "RingDataClass.cache"));
                        
                        if (file.FileInfo.Exists)
                        {
                            file.FileInfo.Delete();
                        }

                        ModifyTAVersionPolicyFileOnUninstall();
                    }

                    try
                    {
                        // The exit code and exception become the event's error details.
                        errorHandler = GetFailureExceptionInfo(codeToUse, exception);
                        if (errorHandler != null)
                        {
                            _devicePolicyEvent.SetErrorHandler(errorHandler);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Info(string.Format("{0} while initializing error handler. {1}", ex.GetType(), ex));
                    }
                    // With ring policy off, the versions being installed are copied into the event
                    // so the non-version policy can report them.
                    if (rd.IsRingPolicyEnabled() <= 0)
                    {
                        if (_versionManager?.GetTMInstallingVersion() != null)
                        {
                            _devicePolicyEvent.SetTMInstallingVersion(_versionManager.GetTMInstallingVersion());
                        }
                        if (_versionManager?.GetTAInstallingVersion() != null)
                        {
                            _devicePolicyEvent.SetTAInstallingVersion(_versionManager.GetTAInstallingVersion());
                        }

                        if (_versionManager?.GetPluginPkgInstallingVersion() != null)
                        {
                            _devicePolicyEvent.SetPluginPkgInstallingVersion(_versionManager.GetPluginPkgInstallingVersion());
                        }
                    }

                    //TM-installation-event-start
                    if (!lstArgs.Contains("--uninstall"))
                    {
                        // Compares the TM and TA caches with the current results first, because
                        // the generate calls below and the sections after them read the flags it
                        // sets.
                        DecideToSetSendEventFlag();

                        if (rd.IsRingPolicyEnabled() > 0)
                        {
                            _devicePolicyEvent.GenerateComSuccessFailureVersionPolicy();
                        }
                        else
                        {
                            _devicePolicyEvent.GenerateComSuccessFailureNonVersionPolicy();
                        }
                    }

                    Log.Info("initialized:" + _devicePolicyEvent?.ToString());
                }
                catch (Exception ex)
                {
                    var msg = string.Format("{0} while setting up device policy: {1}", ex.GetType(), ex);
                    Log.Error(msg);
                    EventLogUtils.WriteEntryInEvents(msg,
                        EventLogEntryType.Information, WindowsEventCodes.DevicePolicyError, "DecideAndSendVerNonVerEvent",
                        EventLogEntryType.Information, "BRIDELINDiag");
                }

                //actual-business-logic-for-event-generation
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();

                // Builds the TAI policy event, then the product results are fetched for the
                // sections below.
                _devicePolicyEvent?.GenerateComSuccessFailureTAIVerNonVerPolicy();


                var installTMResult = ApplicationInstallResult.GetTMAppInstance();
                //TM-installation-event-end
                //TM-uninstall-process-start
                if (installTMResult == null)
                {
                    Log.Info("installTMResult is null: Might fail to generate TM policy.");
                }
                installTMPolicyActionResult = ApplicationInstallResult.GetTMPolicyActionAppInstance();
                if (installTMPolicyActionResult == null)
                {
                    Log.Info("installTMPolicyActionResult is null. Might fail to generate TM policy.");
                }
                //TM-uninstall-process-end

                //TA-install-update-uninstall-start
                installTAPolicyActionResult = ApplicationInstallResult.GetTAPolicyActionAppInstance();
                if (installTAPolicyActionResult == null)
                {
                    Log.Info("installTAPolicyActionResult is null. Might fail to generate TA policy.");
                }
                //TA-install-update-uninstall-end
                //PluginPkg-install-update-uninstall-start
                installPluginPkgPolicyActionResult = ApplicationInstallResult.GetPluginPkgPolicyActionAppInstance();
                if (installPluginPkgPolicyActionResult == null)
                {
                    Log.Info("installPluginPkgPolicyActionResult is null. Might fail to generate Plugin Pkg policy.");
                }
                //PluginPkg-install-update-uninstall-end               

                try
                {
                    if (!lstArgs.Contains("--update-tm-only"))
                    {

                        if (TAInstaller.Util.InfUtils.IsFusionTADriverInstalled(true) 
                            && !InfUtils.IsNullDriverInstalled(false, true) 
                            && ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService) != InstallerType.Msi)
                        {

                            // Fusion device whose null driver is missing while TA is not
                            // MSI-installed: the TA result gets NullDriverUninstallFailed when the
                            // state allows the null INF, and NullDriverInstallFailed otherwise.
                            ErrorCodes errorCode = InstallState.CurrentState.Allows(Components.NullInf)
                                ? ErrorCodes.NullDriverUninstallFailed
                                : ErrorCodes.NullDriverInstallFailed;

                            _updatePolicy(ApplicationInstallResult.GetTAAppInstance(), null, null, null, null, null, null, null, null, null, null, null, null, (long)errorCode, ExceptionSerializerUtils.GetEnumDescription(errorCode), null, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Info(string.Format("Failed to check for Fusion device. {0}", ex));
                }

                // Makes sure a list exists before it is cleared and rebuilt.
                if (RPO == null)
                {
                    var msg = "RPO value was not set";
                    Log.Info(msg);
                    EventLogUtils.WriteEntryInEvents(msg,
                        EventLogEntryType.Information, WindowsEventCodes.DevicePolicyError, "DecideAndSendVerNonVerEvent",
                        EventLogEntryType.Information, "BRIDELINDiag");
                    RPO = RingPolicyOutput.Getinstance();
                }

                if (RPO.appInfo == null)
                {
                    Log.Info("AppInfo value was not set");
                    RPO.appInfo = new List<ApplicationInstallResult>();
                }
                // Anything added earlier in the run is dropped, and the list is rebuilt below.
                RPO?.appInfo?.Clear();

                Log.Info("Generating policy for the device ...");
                if (rd.IsRingPolicyEnabled() > 0)
                {
                    //TM-install-update-start

                    if (!lstArgs.Contains("--uninstall"))
                    {

                        //TM-device-policy-start ----------------
                        try
                        {
                            var statusLog = "";
                            // The TM section runs when the ring TM version is at least the
                            // installed one or the cache comparison asked for a completion event.
                            // Otherwise the registry-driven forced upload decides.
                            if (IsTMRingVersionGreaterThanInstalled()
                                || outputWriteDecision._isToCreateTMComSucFailedEvent
                                )//ringpolicy soft coded version is greater than installed TM version
                            {
                                // Initial and pushed events are added only when the device is not
                                // already in the ring: the initial one from the policy-action
                                // result, or a pushed one when the grace period has expired and
                                // the latest version is installing.
                                var _isTMCurAppExpiredAndInstallingNext = _devicePolicyEvent.IsCurVerExpiredAndInstallingNext("TM-Client");
                                var isInitialNeeded = false;
                                if (installTMResult.Action != null)
                                {
                                    if (outputWriteDecision._isToCreateTMInitialEvent)
                                    {
                                        if (installTMPolicyActionResult.Action != null && !outputWriteDecision._isTMDevicesAlreadyInRing)
                                        {
                                            installTMPolicyActionResult.DateTime = _tminstallInitiatedtime;
                                            RPO.appInfo.Add(installTMPolicyActionResult);
                                            isInitialNeeded = true;
                                        }
                                    }
                                    else if (outputWriteDecision._isTMGraceExpiredAndInstallingLatest)
                                    {
                                        if (!outputWriteDecision._isTMDevicesAlreadyInRing)
                                        {
                                            var installTMPushedResult = _devicePolicyEvent.GeneratePushedTMPolicyEvent();
                                            installTMPushedResult.DateTime = _tminstallInitiatedtime;
                                            RPO.appInfo.Add(installTMPushedResult);
                                            isInitialNeeded = true;
                                        }
                                    }
                                    // A failed install adds the raw TM result and skips the cache
                                    // decision.
                                    if (outputWriteDecision._isTMInstallationFailed)
                                    {
                                        //initial event is already added before installation
                                        RPO.appInfo.Add(installTMResult);
                                        statusLog = "DevicePolicy TM not set due to installation failed";
                                    }
                                    else
                                    {
                                        // Otherwise the TM result is added when the cache decision
                                        // produced an event or an initial event was added.
                                        var createdTM = DecideAndSendTMPolicy(_isTMCurAppExpiredAndInstallingNext);
                                        if (createdTM || isInitialNeeded)
                                        {
                                            _devicePolicyEvent.FillEventName(ref installTMResult);
                                            RPO.appInfo.Add(installTMResult);
                                            statusLog = "TM Device policy generated and pushed";
                                        }
                                        else
                                        {
                                            if (!createdTM)
                                            {
                                                statusLog = _strWinEventError;
                                            }

                                            // Example: no cache event and no initial event give
                                            // the last recorded reason followed by the note that
                                            // no initial event was sent for TM.
                                            if (!isInitialNeeded)
                                            {
                                                statusLog = statusLog + ", Initial event not sent for TM";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    statusLog = "DevicePolicy TM not set due to Result is null";
                                }
                            }
                            else //from win-reg, for unsupported OS/DotNet also; means never enters policy block; directly registry to push decision
                            {

                                // Passes this Program to the forced upload, which reports whether
                                // a TM event should be added.
                                var forceUpload = new ForceDevicePolicyUpload();

                                if (forceUpload.UpdateAndSaveVerNonVerCached(ClientType.TMClient, this))
                                {
                                    var installTMPolicyResult = ApplicationInstallResult.GetTMAppInstance();
                                    _devicePolicyEvent.FillEventName(ref installTMPolicyResult);

                                    RPO.appInfo.Add(installTMPolicyResult);
                                    statusLog = "TM Device policy forcefully generated and pushed";
                                }
                                else
                                {
                                    statusLog = forceUpload.GetLastError();
                                }
                            }

                            Log.Info("Successfully generated policy for TM: " + statusLog);
                            if (string.IsNullOrEmpty(statusLog)) //none of the checks are succeeded
                            {
                                EventLogUtils.WriteEntryInEvents(statusLog,
                                EventLogEntryType.Information, WindowsEventCodes.DevicePolicy, "DevicePolicy",
                                EventLogEntryType.Information, "BRIDELINDiag");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("{0} while generating TM policy: {1}", ex.GetType(), ex));
                        }
                        //TM-device-policy-end ----------------


                        //TA-device-policy-succ-fail-start -----------------------
                        try
                        {
                            var statusLog = "";
                            // Same structure as the TM section, using the TA results and the TA
                            // start time.
                            if (IsTARingVersionGreaterThanInstalled()
                                || outputWriteDecision._isToCreateTAComSucFailedEvent
                                )//ringpolicy soft coded version is greater than installed TA version
                            {
                                var _isTACurAppExpiredAndInstallingNext = _devicePolicyEvent.IsCurVerExpiredAndInstallingNext("TA-Client");
                                var isInitialNeeded = false;
                                if (ApplicationInstallResult.GetTAAppInstance().Action != null)
                                {
                                    if (outputWriteDecision._isToCreateTAInitialEvent)
                                    {
                                        if (installTAPolicyActionResult.Action != null && !outputWriteDecision._isTADevicesAlreadyInRing)
                                        {
                                            installTAPolicyActionResult.DateTime = _tainstallInitiatedtime;
                                            RPO.appInfo.Add(installTAPolicyActionResult);
                                            isInitialNeeded = true;
                                        }
                                    }
                                    else if (outputWriteDecision._isTAGraceExpiredAndInstallingLatest )
                                    {
                                        if (!outputWriteDecision._isTADevicesAlreadyInRing)
                                        {
                                            var installTAPushedResult = _devicePolicyEvent.GeneratePushedTAPolicyEvent();
                                            installTAPushedResult.DateTime = _tainstallInitiatedtime;
                                            RPO.appInfo.Add(installTAPushedResult);
                                            isInitialNeeded = true;
                                        }
                                    }
                                    if (outputWriteDecision._isTAInstallationFailed)
                                    {
                                        //initial event is already added before installation
                                        RPO.appInfo.Add(ApplicationInstallResult.GetTAAppInstance());
                                        statusLog = "DevicePolicy TA not set due to installation failed";
                                    }
                                    else
                                    {
                                        var createdTA = DecideAndSendTAPolicy(_isTACurAppExpiredAndInstallingNext);
                                        if (createdTA || isInitialNeeded)
                                        {
                                            var installTAResult = ApplicationInstallResult.GetTAAppInstance();
                                            _devicePolicyEvent.FillEventName(ref installTAResult);
                                            RPO.appInfo.Add(ApplicationInstallResult.GetTAAppInstance());
                                            statusLog = "TA Device policy generated and pushed";
                                        }
                                        else
                                        {
                                            if (!createdTA)
                                            {
                                                statusLog = _strWinEventError;
                                            }

                                            if (!isInitialNeeded)
                                            {
                                                statusLog = statusLog + ", Initial event not sent for TA";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The TA result has no action set, so no TA event is added.
                                    statusLog = "DevicePolicy TA not set due to Result is null";
                                }
                            }
                            else //from win-reg
                            {
                                var forceUpload = new ForceDevicePolicyUpload();

                                if (forceUpload.UpdateAndSaveVerNonVerCached(ClientType.TAClient, this))
                                {
                                    var installTAPolicyResult = ApplicationInstallResult.GetTAAppInstance();
                                    _devicePolicyEvent.FillEventName(ref installTAPolicyResult);

                                    RPO.appInfo.Add(installTAPolicyResult);
                                    statusLog = "TA Device policy forcefully generated and pushed";

                                }
                                else
                                {
                                    statusLog = forceUpload.GetLastError();
                                }
                            }


                            Log.Info("Successfully generated policy for TA: " + statusLog);
                            if (string.IsNullOrEmpty(statusLog))
                            {
                                EventLogUtils.WriteEntryInEvents(statusLog,
                                EventLogEntryType.Information, WindowsEventCodes.DevicePolicy, "DevicePolicy",
                                EventLogEntryType.Information, "BRIDELINDiag");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("{0} while generating TA policy: {1}", ex.GetType(), ex));
                        }
                        //TA-device-policy-succ-fail-end -----------------------
                        //Plugin-Pkg-device-policy-succ-fail-start -----------------------

                        try
                        {
                            var statusLog = "";
                            // The plugin section has no cache-flag condition and needs only the
                            // ring plugin version check.
                            if (IsPluginPkgRingVersionGreaterThanInstalled())
                            {
                                var _isPluginPkgCurAppExpiredAndInstallingNext = _devicePolicyEvent.IsCurVerExpiredAndInstallingNext("Plugin-Package");
                                var installPluginPkgResult = ApplicationInstallResult.GetPluginPkgAppInstance();
                                var isInitialNeeded = false;
                                if (installPluginPkgResult.Action != null)
                                {
                                    // The plugin initial event reuses the plugin result itself,
                                    // not a separate policy-action result.
                                    if (outputWriteDecision._isToCreatePluginPkgInitialEvent)
                                    {
                                        if (installPluginPkgResult.Action != null && !outputWriteDecision._isPluginPkgAlreadyInRing)
                                        {
                                            installPluginPkgResult.DateTime = _pluginpkginstallInitiatedtime;
                                            RPO.appInfo.Add(installPluginPkgResult);
                                            isInitialNeeded = true;
                                        }
                                    }
                                    else if (outputWriteDecision._isPluginPkgGraceExpiredAndInstallingLatest)
                                    {
                                        if (!outputWriteDecision._isPluginPkgAlreadyInRing)
                                        {
                                            var installPluginPkgPushedResult = _devicePolicyEvent.GeneratePushedPluginPkgPolicyEvent();
                                            installPluginPkgPushedResult.DateTime = _tminstallInitiatedtime;
                                            RPO.appInfo.Add(installPluginPkgPushedResult);
                                            isInitialNeeded = true;
                                        }
                                    }
                                    if (outputWriteDecision._isPluginPkgInstallationFailed)
                                    {
                                        //initial event is already added before installation
                                        RPO.appInfo.Add(installPluginPkgResult);
                                        statusLog = "DevicePolicy PluginPkg not set due to installation failed";
                                    }
                                    else
                                    {
                                        var createdPluginPkg = DecideAndSendPluginPkgPolicy(_isPluginPkgCurAppExpiredAndInstallingNext);
                                        if (createdPluginPkg || isInitialNeeded)
                                        {
                                            _devicePolicyEvent.FillEventName(ref installPluginPkgResult);
                                            RPO.appInfo.Add(installPluginPkgResult);
                                            statusLog = "PluginPkg Device policy generated and pushed";
                                        }
                                        else
                                        {
                                            if (!createdPluginPkg)
                                            {
                                                statusLog = _strWinEventError;
                                            }

                                            if (!isInitialNeeded)
                                            {
                                                statusLog = statusLog + ", Initial event not sent for PluginPkg";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    statusLog = "DevicePolicy PluginPkg not set due to Result is null";
                                }
                            }
                            else //from win-reg
                            {
                                var forceUpload = new ForceDevicePolicyUpload();

                                if (forceUpload.UpdateAndSaveVerNonVerCached(ClientType.PluginPkgClient, this))
                                {
                                    var installPluginPkgPolicyResult = ApplicationInstallResult.GetPluginPkgAppInstance();
                                    _devicePolicyEvent.FillEventName(ref installPluginPkgPolicyResult);

                                    RPO.appInfo.Add(installPluginPkgPolicyResult);
                                    statusLog = "PluginPkg Device policy forcefully generated and pushed";

                                }
                                else
                                {
                                    statusLog = forceUpload.GetLastError();
                                }

                            }
                            Log.Info("Successfully generated policy for PluginPkg: " + statusLog);
                            // Unlike TM and TA, the plugin status is written to the event log
                            // every time.
                            EventLogUtils.WriteEntryInEvents(statusLog,
                            EventLogEntryType.Information, WindowsEventCodes.DevicePolicy, "DevicePolicy",
                            EventLogEntryType.Information, "BRIDELINDiag");

                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("{0} while generating PluginPkg policy: {1}", ex.GetType(), ex));
                        }
                        //Plugin-Pkg-device-policy-succ-fail-end -----------------------
                    }
                    //TM-install-update-end
                }
                else// Install for Core, When RPO is disabled
                {

                    // Ring policy off: only TM and TA are handled, with non-version cache
                    // decisions.
                    if (!lstArgs.Contains("--uninstall"))
                    {
                        //TM-device-policy-start ----------------
                        try
                        {
                            var statusLog = "";
                            // The cache decision is evaluated first, so it updates the TM cache
                            // even when a failure or completion flag alone would let the section
                            // run.
                            if (DecideAndSendTMPolicy(false, false) || outputWriteDecision._isTMInstallationFailed || outputWriteDecision._isToCreateTMComSucFailedEvent)
                            {
                                // The initial event is added only when the TM result completed.
                                // Its policy value is the TM version being installed, when that is
                                // known.
                                if (outputWriteDecision._isToCreateTMInitialEvent)
                                {
                                    if (installTMPolicyActionResult.Action != null)
                                    {
                                        if (_versionManager != null && _versionManager.GetTMInstallingVersion() != null)
                                        {
                                            installTMPolicyActionResult.PolicyValue = _versionManager.GetTMInstallingVersion();
                                        }
                                        installTMPolicyActionResult.DateTime = _tminstallInitiatedtime;
                                        if (installTMPolicyActionResult.Action != null && installTMResult.Action == ActionEnum.Completed)
                                        {
                                            RPO.appInfo.Add(installTMPolicyActionResult);
                                            statusLog = "TM install policy result completed";
                                        }
                                        else
                                        {
                                            statusLog = "TM install policy result " + installTMResult.Action.ToString();
                                        }
                                    }
                                }
                                _devicePolicyEvent.FillEventName(ref installTMResult);
                                // The TM result itself is added only when both its action and its
                                // status are set.
                                if (installTMResult.Action != null && installTMResult.ActionStatus != null)
                                {
                                    RPO.appInfo.Add(installTMResult);
                                }
                            }
                            else
                            {
                                statusLog = _strWinEventError;
                            }
                            Log.Info("Successfully generated policy for TM: " + statusLog);
                            if (string.IsNullOrEmpty(statusLog)) //none of the checks are succeeded
                            {
                                EventLogUtils.WriteEntryInEvents(statusLog,
                                EventLogEntryType.Information, WindowsEventCodes.DevicePolicy, "DevicePolicy",
                                EventLogEntryType.Information, "BRIDELINDiag");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("{0} while generating TM policy: {1}", ex.GetType(), ex));
                        }
                        //TM-device-policy-end ----------------


                        //TA-device-policy-succ-fail-start -----------------------
                        try
                        {
                            var statusLog = "";
                            // Same rules for TA. When no installing version is known, the policy
                            // value falls back to the version in the valid TA catalog.
                            if (DecideAndSendTAPolicy(false, false) || outputWriteDecision._isTAInstallationFailed || outputWriteDecision._isToCreateTAComSucFailedEvent)
                            {
                                var installTAResult = ApplicationInstallResult.GetTAAppInstance();
                                if (outputWriteDecision._isToCreateTAInitialEvent)
                                {
                                    if (installTAPolicyActionResult.Action != null)
                                    {
                                        if (_versionManager != null && _versionManager.GetTAInstallingVersion() != null)
                                        {
                                            installTAPolicyActionResult.PolicyValue = _versionManager.GetTAInstallingVersion();
                                        }
                                        else if (_versionManager.GetTAVersionCatalogUtils() != null)
                                        {
                                            installTAPolicyActionResult.PolicyValue = _versionManager.GetTAVersionCatalogUtils().GetValidApplicationCatalog().AppVersion;
                                        }
                                        installTAPolicyActionResult.DateTime = _tminstallInitiatedtime;
                                        if (installTAPolicyActionResult.Action != null && installTAResult.Action == ActionEnum.Completed)
                                        {
                                            RPO.appInfo.Add(installTAPolicyActionResult);
                                            statusLog = "TA install policy result completed";
                                        }
                                        else
                                        {
                                            statusLog = "TA install policy result " + installTAResult.Action.ToString();
                                        }
                                    }
                                }
                                _devicePolicyEvent.FillEventName(ref installTAResult);
                                if (installTAResult.Action != null && installTAResult.ActionStatus != null)
                                {
                                    RPO.appInfo.Add(installTAResult);
                                }
                            }
                            else
                            {
                                statusLog = _strWinEventError;
                            }
                            Log.Info("Successfully generated policy for TA: " + statusLog);
                            if (string.IsNullOrEmpty(statusLog))
                            {
                                EventLogUtils.WriteEntryInEvents(statusLog,
                                EventLogEntryType.Information, WindowsEventCodes.DevicePolicy, "DevicePolicy",
                                EventLogEntryType.Information, "BRIDELINDiag");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("{0} while generating TA policy: {1}", ex.GetType(), ex));
                        }
                        //TA-device-policy-succ-fail-end ------------------
                    }
                }

                // Uninstall runs report the TA result, which Uninstall marked completed.
                if (lstArgs.Contains("--uninstall"))
                {
                    RPO.appInfo.Add(ApplicationInstallResult.GetTAAppInstance());
                }
                
               
                // The TAI result is fetched again and added before the ignore filter runs.
                installTAIResult = ApplicationInstallResult.GetTAIAppInstance();
                RPO.appInfo.Add(installTAIResult);

                RemoveOrIgnoreEvent(ref RPO);

            }
            catch (Exception ex)
            {
                var msg = string.Format("{0} while generating device policy: {1}", ex.GetType(), ex);
                Log.Error(msg);
                EventLogUtils.WriteEntryInEvents(msg,
                    EventLogEntryType.Information, WindowsEventCodes.DevicePolicyError, "DecideAndSendVerNonVerEvent",
                    EventLogEntryType.Information, "BRIDELINDiag");
            }


        }

        /// <summary>
        /// Drops events flagged IgnoreEvent unless RefreshEvent is also set. Entries are set to
        /// null in place during the indexed loop and removed in one pass afterwards, so the indexes
        /// stay valid. Example: [TM ignored, TA refreshed and ignored, TAI] becomes [TA, TAI].
        /// </summary>
        private void RemoveOrIgnoreEvent(ref RingPolicyOutput ringPolicyOutput)
        {
            try
            {
                if (ringPolicyOutput == null)
                    ringPolicyOutput = RingPolicyOutput.Getinstance();

                if (ringPolicyOutput.appInfo == null)
                    ringPolicyOutput.appInfo = new List<ApplicationInstallResult>();

                for (int i = 0; i < ringPolicyOutput.appInfo?.Count; i++)
                {
                    try
                    {
                        var resultItem = ringPolicyOutput.appInfo[i];
                        // Null entries are skipped here and removed below.
                        if (resultItem == null) continue;
                        if (resultItem.RefreshEvent)
                        {
                            // if an event has been refreshed by the device, do not ignore from pelrora output
                            Log.Info($"Not Ignoring '{resultItem.AppName}' device policy event, reason: 'refresh requested'");
                        }
                        else if (resultItem.IgnoreEvent)
                        {
                            Log.Info($"Ignoring '{resultItem.AppName}' device policy event, reason '{resultItem.PolicyErrorMsg}'");
                            ringPolicyOutput.appInfo[i] = null;
                        }
                    }
                    catch { continue; }
                }

                ringPolicyOutput.appInfo?.RemoveAll(item => item == null);
            }
            catch (Exception ex)
            {
                Log.Info(string.Format("{0} while matching the device policy: {1}", ex.GetType(), ex));
            }
        }

        /// <summary>
        /// Resets the TA version in the version policy cache on uninstall.
        /// </summary>
        private void ModifyTAVersionPolicyFileOnUninstall()
        {
            string ringNonVersionPolicyData = string.Empty;
            var file = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "VersionPolicy.cache"));
            if (file.FileInfo.Exists)
                ringNonVersionPolicyData = file.ReadToEnd();
            if (!string.IsNullOrEmpty(ringNonVersionPolicyData))
            {
                // A missing or empty cache is left alone. Only the TA version changes, and every
                // other field is written back as read.
                VersionRingPolicy versionPolicy = JsonConvert.DeserializeObject<VersionRingPolicy>(ringNonVersionPolicyData);

                //Reset TAVersion only
                versionPolicy.TAVersion = "0.0";

                ringNonVersionPolicyData = JsonConvert.SerializeObject(versionPolicy);
                file.WriteAllText(ringNonVersionPolicyData);
            }
        }

        /// <summary>
        /// Sets the TM and TA completion-event flags when the cached status or expiry date differs
        /// from the current result, or when the cache JSON reads as null. A missing or empty cache
        /// leaves the flags unchanged. Each product is checked in its own try, so one failure does
        /// not block the other.
        /// </summary>
        private void DecideToSetSendEventFlag()
        {
            try
            {
                outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
                FileSystemUtils com_suc_failcache = null;
                ApplicationInstallResult installTMResult = null;
                try
                {
                    com_suc_failcache = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TMVerNonVerOutput.cache"));
                    installTMResult = ApplicationInstallResult.GetTMAppInstance();
                    if (installTMResult == null)
                    {
                        Log.Info("TM install result is [empty]");
                    }
                    else if (com_suc_failcache?.FileInfo?.Exists == true)
                    {
                        var cached = com_suc_failcache.ReadToEnd();

                        if (!string.IsNullOrEmpty(cached))
                        {
                            var cachedOutput = JsonConvert.DeserializeObject<TMVerNonVerOutput>(cached);
                            if (cachedOutput == null)
                            {
                                outputWriteDecision._isToCreateTMComSucFailedEvent = true;
                            }
                            else if ((!Equals(cachedOutput?.TMPolicyStatus, installTMResult?.PolicyStatus))
                                || (!Equals(cachedOutput?.TMVerExpDate, installTMResult?.PolicyExpDate)))
                            {
                                // Equals treats two nulls as equal, so a value missing on both
                                // sides does not count as a change.
                                outputWriteDecision._isToCreateTMComSucFailedEvent = true;
                            }
                        }

                    }
                    else
                    {
                        Log.Info("Cannot decide for TM. Cache does not exist");
                    }
                }
                catch (Exception ex)
                {
                    Log.Info(string.Format("{0} while deciding TM event flag. {1}", ex.GetType(), ex));
                }

                try
                {
                    com_suc_failcache = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TAVerNonVerOutput.cache"));
                    var installTAResult = ApplicationInstallResult.GetTAAppInstance();
                    if (installTAResult == null)
                    {
                        Log.Info("TA install result is [empty]");
                    }
                    else if (com_suc_failcache?.FileInfo?.Exists == true)
                    {
                        var cached = com_suc_failcache.ReadToEnd();
                        if (!string.IsNullOrEmpty(cached))
                        {
                            var cachedOutput = JsonConvert.DeserializeObject<TAVerNonVerOutput>(cached);
                            if (cachedOutput == null)
                            {
                                outputWriteDecision._isToCreateTAComSucFailedEvent = true;
                            }
                            else if ((!Equals(cachedOutput?.TAPolicyStatus, installTAResult?.PolicyStatus))
                            || (!Equals(cachedOutput?.TAVerExpDate, installTAResult?.PolicyExpDate)))
                            {
                                outputWriteDecision._isToCreateTAComSucFailedEvent = true;
                            }
                        }
                    }
                    else
                    {
                        Log.Info("Cannot decide for TA. Cache does not exist");
                    }
                }
                catch (Exception ex)
                {
                    Log.Info(string.Format("{0} while deciding TA event flag. {1}", ex.GetType(), ex));
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("{0} while deciding flags. {1}", ex.GetType(), ex));
            }
        }

        /// <summary>
        /// Snapshots the current TM result into its cache: status, current value, expiry date,
        /// error code, the version flag and the configured cache version, default 0.1.
        /// DecideToSetSendEventFlag and DecideAndSendTMPolicy compare against this snapshot later.
        /// </summary>
        internal void CreateComSuccessTMOutputFile(bool is_version)
        {
            var ringNonVersionPolicyData = string.Empty;
            var installTMResult = ApplicationInstallResult.GetTMAppInstance();
            var com_suc_failcache = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TMVerNonVerOutput.cache"));
            var ringComSucFailOutput = TMVerNonVerOutput.GetInstance();
            ringComSucFailOutput.TMPolicyStatus = installTMResult.PolicyStatus;
            ringComSucFailOutput.TMCurrentValue = installTMResult.CurrentValue;
            ringComSucFailOutput.TMVerExpDate = installTMResult.PolicyExpDate;
            ringComSucFailOutput.TMPolicyCode = installTMResult.PolicyErrorCode;
            ringComSucFailOutput.IsTMVersionPolicy = is_version;
            ringComSucFailOutput.CacheVersion = TAIConfig.GetInstance().ReadString("devicePolicy.forceRefreshVersion") ?? "0.1";
            ringNonVersionPolicyData = JsonConvert.SerializeObject(ringComSucFailOutput);
            com_suc_failcache.WriteAllText(ringNonVersionPolicyData);
        }

        /// <summary>
        /// The same snapshot for TA, in its own cache file.
        /// </summary>
        internal void CreateComSuccessTAOutputFile(bool is_version)
        {
            var ringNonVersionPolicyData = string.Empty;
            var installTAResult = ApplicationInstallResult.GetTAAppInstance();
            var com_suc_failcache = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TAVerNonVerOutput.cache"));
            var ringComSucFailOutput = TAVerNonVerOutput.GetInstance();
            ringComSucFailOutput.TAPolicyStatus = installTAResult.PolicyStatus;
            ringComSucFailOutput.TACurrentValue = installTAResult.CurrentValue;
            ringComSucFailOutput.TAVerExpDate = installTAResult.PolicyExpDate;
            ringComSucFailOutput.TAPolicyCode = installTAResult.PolicyErrorCode;
            ringComSucFailOutput.IsTAVersionPolicy = is_version;
            ringComSucFailOutput.CacheVersion=TAIConfig.GetInstance().ReadString("devicePolicy.forceRefreshVersion") ?? "0.1";
            ringNonVersionPolicyData = JsonConvert.SerializeObject(ringComSucFailOutput);
            com_suc_failcache.WriteAllText(ringNonVersionPolicyData);
        }

        /// <summary>
        /// Decides whether a TM policy event is due by comparing the TM result with its cache, and
        /// rewrites the cache whenever it decides yes. It always ends with a forced upload attempt,
        /// whose result is used only when the cache found nothing. Exceptions are logged and give
        /// false.
        /// </summary>
        private bool DecideAndSendTMPolicy(bool _isTMCurAppExpiredAndInstallingNext, bool is_version = true)
        {
            bool createdTM = false;
            try
            {
                var file = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TMVerNonVerOutput.cache"));
                var installTMResult = ApplicationInstallResult.GetTMAppInstance();
                var taiConfig = TAIConfig.GetInstance();

                //Reset cache if MFD=1 and time diff is >= refreshFrequency 
                var refreshSource = (MFDSource)(taiConfig.ReadInt("devicePolicy.refresh") ?? 0);
                var refreshFrequency = taiConfig.ReadInt("devicePolicy.refreshFrequency") ?? 15;
                if (refreshSource.HasFlag(MFDSource.TMService) && file.FileInfo.Exists)
                {
                    if (DateTime.Now.AddDays(-1 * refreshFrequency) > file.FileInfo.LastWriteTime)
                    {
                        file.Delete();
                        installTMResult.RefreshEvent = true;
                    }
                }
                //End

                if (file.FileInfo.Exists)
                {
                    string installTMResultData = file.ReadToEnd();
                    var cacheVersion = taiConfig.ReadString("devicePolicy.forceRefreshVersion") ?? "0.1";

                    if (!string.IsNullOrEmpty(installTMResultData))
                    {
                        TMVerNonVerOutput installedTMPolicyResult = JsonConvert.DeserializeObject<TMVerNonVerOutput>(installTMResultData);

                        // A changed cache version in config forces a new event and cache, whatever
                        // the content.
                        if(!Equals(cacheVersion,installedTMPolicyResult.CacheVersion))
                        {
                            installTMResult.IgnoreEvent = false;
                            CreateComSuccessTMOutputFile(is_version);
                            createdTM = true;
                        }
                        //TM-installation-false-start-version
                        else if (is_version ^ installedTMPolicyResult.IsTMVersionPolicy)
                        {
                            // A switch between version and non-version policy rewrites the cache
                            // and sends an event.
                            file.FileInfo.Delete();
                            CreateComSuccessTMOutputFile(is_version);
                            createdTM = true;
                        }
                        //Version event for one client
                        else if (is_version)// version request
                        {
                            // Version request with unchanged status and expiry: an event is sent
                            // only when the ring TM version is at least the installed one or the
                            // current version expired with the next one installing. The single bar
                            // evaluates both checks. If status or expiry changed, no event comes
                            // from the cache and the forced upload decides.
                            if (installedTMPolicyResult.TMPolicyStatus == installTMResult.PolicyStatus
                           //Additional defensive programming
                           && installedTMPolicyResult.TMVerExpDate == installTMResult.PolicyExpDate)
                            {
                                if (IsTMRingVersionGreaterThanInstalled() | _isTMCurAppExpiredAndInstallingNext)
                                {
                                    createdTM = true;
                                    CreateComSuccessTMOutputFile(is_version);


                                    //installed TM-12.5.7 TM-12.5.12 ringpolicy TM-12.5.15 ->Exps-> TM-14.0.0.8
                                    //Com_suc_failcache - Action as Installation because of ringpolicy is has more version           
                                    //so exp date is not expired.
                                    //unless TA is upgraded TM==will be resetted to installation to Action as Updated
                                    if (installedTMPolicyResult.TMCurrentValue
                                        == installTMResult.CurrentValue)
                                    {
                                        // A current value equal to the cached one makes the event
                                        // report an update rather than a new install.
                                        installTMResult.Operation
                                            = Operation.Updated;
                                    }
                                }
                                else
                                    _strWinEventError = "DevicePolicy TM version is same with the installed or app is not expired";
                            }
                        }
                        //TM-installation-false-end-version
                        //TM-installation-false-start-nonversion
                        else //non-version-request
                        {
                            //TM-installation-false-mid-nonversion
                            if ((installedTMPolicyResult.TMPolicyCode
                                != installTMResult.PolicyErrorCode) || (installedTMPolicyResult.TMPolicyCode == null || installTMResult.PolicyErrorCode == null))
                            {
                                // Non-version request: a changed error code, or a missing code on
                                // either side, sends an event.
                                installTMResult.IgnoreEvent = false;//Setting Info to Ignore False
                                {
                                    CreateComSuccessTMOutputFile(is_version);
                                    createdTM = true;
                                }
                            }
                            else
                                //TM-installation-false-end-none
                                _strWinEventError = "DevicePolicy TM Install result and policy status or Expiry date do not match";
                        }

                    }
                    else
                    {
                        _strWinEventError = "DevicePolicy TM File is empty";
                    }

                }
                else
                {
                    // No cache yet: write one and send an event. Non-version requests also ask for
                    // an initial event.
                    CreateComSuccessTMOutputFile(is_version);
                    if (!is_version)
                        PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreateTMInitialEvent = true;
                    //Setting Ignore To False
                    installTMResult.IgnoreEvent = false;//Setting Info to Ignore False

                    createdTM = true;
                }
                //TM-installation-false-end-version
                //TM-force-update-policy
                //send TM policy 
                var forceUpload = new ForceDevicePolicyUpload();
                // The forced upload runs every time. It decides the result, and supplies the
                // failure reason, only when the cache logic produced no event.
                var forcedTM = forceUpload.UpdateAndTriggerAppResult(ClientType.TMClient);
                if (!createdTM)
                {
                    if (!forcedTM)
                    {
                        _strWinEventError = forceUpload.GetLastError();
                    }
                    createdTM = forcedTM;
                }
            }
            catch (Exception ex)
            {
                Log.Info("Exception while deciding for TM: {0}", ex.Message);
            }
            return createdTM;
        }


        /// <summary>
        /// TA counterpart of DecideAndSendTMPolicy, with three differences. A config cache-version
        /// change also asks for an initial event on non-version requests. A version request whose
        /// status or expiry changed falls through to the error-code comparison. The forced upload
        /// runs only when CanUpload is true.
        /// </summary>
        private bool DecideAndSendTAPolicy(bool _isTACurAppExpiredAndInstallingNext, bool is_version = true)
        {
            bool createdTA = false;
            try
            {
                var file = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TAVerNonVerOutput.cache"));
                var installTAResult = ApplicationInstallResult.GetTAAppInstance();
                var taiConfig = TAIConfig.GetInstance();

                //Reset cache if MFD=2 and time diff is >= refreshFrequency 
                var refreshSource = (MFDSource)(taiConfig.ReadInt("devicePolicy.refresh") ?? 0);
                var refreshFrequency = taiConfig.ReadInt("devicePolicy.refreshFrequency") ?? 15;
                // The TAService refresh bit controls the TA refresh, with the same frequency rule
                // as TM.
                if (refreshSource.HasFlag(MFDSource.TAService) && file.FileInfo.Exists)
                {
                    if (DateTime.Now.AddDays(-1 * refreshFrequency) > file.FileInfo.LastWriteTime)
                    {
                        file.Delete();
                        installTAResult.RefreshEvent = true;
                    }
                }
                //End

                if (file.FileInfo.Exists)
                {
                    var cacheVersion = taiConfig.ReadString("devicePolicy.forceRefreshVersion") ?? "0.1";
                    //TA-installation-false-start-nonversion

                    var installTAResultData = file.ReadToEnd();

                    if (!string.IsNullOrEmpty(installTAResultData))
                    {
                        TAVerNonVerOutput installedTAPolicyResult = JsonConvert.DeserializeObject<TAVerNonVerOutput>(installTAResultData);

                        if (!Equals(cacheVersion, installedTAPolicyResult.CacheVersion))
                        {
                            CreateComSuccessTAOutputFile(is_version);
                            if (!is_version)
                                outputWriteDecision._isToCreateTAInitialEvent = true;
                            installTAResult.IgnoreEvent = false;
                            createdTA = true;
                        }
                        else if (is_version ^ installedTAPolicyResult.IsTAVersionPolicy)
                        {
                            file.Delete();
                            createdTA = true;
                            CreateComSuccessTAOutputFile(is_version);
                        }
                        //TA-installation-false-mid-version
                        else // version and non-version requests
                        {

                            // A version request with unchanged status and expiry uses the ring
                            // check. Anything else, including every non-version request, compares
                            // error codes.
                            if (is_version && installedTAPolicyResult.TAPolicyStatus == installTAResult.PolicyStatus
                                && installedTAPolicyResult.TAVerExpDate
                                == installTAResult.PolicyExpDate)
                            {
                                if (IsTARingVersionGreaterThanInstalled() | _isTACurAppExpiredAndInstallingNext)
                                {
                                    createdTA = true;
                                    CreateComSuccessTAOutputFile(is_version);
                                    //unless TM is upgraded TA will be resetted to installation to Action as Updated
                                    if (installedTAPolicyResult.TACurrentValue
                                        == installTAResult.CurrentValue)
                                    {
                                        installTAResult.Operation
                                            = Operation.Updated;
                                    }
                                }
                                else
                                    _strWinEventError = "DevicePolicy TA version is same with the installed or app is not expired";
                            }
                            //TA-installation-false-mid-nonversion
                            else if ((installedTAPolicyResult.TAPolicyCode != installTAResult.PolicyErrorCode)
                            || (installedTAPolicyResult.TAPolicyCode == null || installTAResult.PolicyErrorCode == null))
                            {
                                createdTA = true;
                                CreateComSuccessTAOutputFile(is_version);
                                installTAResult.IgnoreEvent = false;
                            }
                            else
                                _strWinEventError = "DevicePolicy TA Install result and policy status or Expiry date do not match ";
                        }
                        //TA-installation-false-end-version
                    }
                    else
                    {
                        _strWinEventError = "DevicePolicy TA File is empty";
                    }
                }
                else
                {
                    CreateComSuccessTAOutputFile(is_version);
                    if (!is_version)
                        outputWriteDecision._isToCreateTAInitialEvent = true;
                    //Setting Ignore To False
                    installTAResult.IgnoreEvent = false;
                    createdTA = true;
                }
                //TA-installation-false-end-nonversion
                //TA-force-update-policy
                //send TA policy 
                var forceUpload = new ForceDevicePolicyUpload();
                // When the cache already produced an event, the upload is still triggered but its
                // result is ignored.
                if (forceUpload.CanUpload)
                {
                    //here UpdateAndTriggerAppResult returns true as the createTA is true
                    if (createdTA)
                    {
                        forceUpload.UpdateAndTriggerAppResult(ClientType.TAClient);
                    }
                    else
                    {
                        createdTA = forceUpload.UpdateAndTriggerAppResult(ClientType.TAClient);
                        if (!createdTA)
                            _strWinEventError = forceUpload.GetLastError();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info("Exception while deciding for TA: {0}", ex.Message);
            }
            return createdTA;
        }

        /// <summary>
        /// True when ring policy is on and the ring TM version is empty or at least the installed
        /// TM version, so equal versions count. Example: ring 12.5.15 with installed 12.5.15 gives
        /// true, and with installed 12.5.16 gives false. Missing catalog utils, parse errors and
        /// other failures give false.
        /// </summary>
        private bool IsTMRingVersionGreaterThanInstalled()
        {
            try
            {
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(rd.getRingPolicyDAASVersion()))
                {
                    return true;
                }

                var ringDAASUpgradeSoftcodeddVersion = new Version(rd.getRingPolicyDAASVersion());
                if (_versionManager.GetTMVersionCatalogUtils() != null)
                {
                    Version installedTMAppVersion = _versionManager.GetCurrentTMVersion();

                    if (ringDAASUpgradeSoftcodeddVersion >= installedTMAppVersion)
                    {
                        return true;
                    }
                }


            }
            catch (Exception ex)
            {
                Log.Error("Exception while getting tm installed version:  " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Same rule for TA, using the ring TA version and the installed TA version.
        /// </summary>
        private bool IsTARingVersionGreaterThanInstalled()
        {
            try
            {
                if (rd.IsRingPolicyEnabled() <= 0)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(rd.getRingPolicyTAVersion()))
                {
                    return true;
                }

                var ringTAUpgradeSoftcodedVersion = new Version(rd.getRingPolicyTAVersion());
                if (_versionManager.GetTAVersionCatalogUtils() != null)
                {
                    Version installedTAAppVersion = _versionManager.GetCurrentTAVersion();

                    if (ringTAUpgradeSoftcodedVersion >= installedTAAppVersion)
                    {
                        return true;
                    }
                }


            }
            catch (Exception ex)
            {
                Log.Error("Exception while getting ta installed version:  " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Logs the ring state and the policy, installed and installing versions of TM and TA. It
        /// also replaces rd with a fresh reader.
        /// </summary>
        private void LogTMTAVersionInfo()
        {
            rd = new RingDeployment();

            try
            {
                if (rd.IsRingPolicyEnabled() > 0)
                {
                    Log.Info("Ring Deployment Policy is enabled: " + rd.IsRingPolicyEnabled());
                }
                else
                {
                    Log.Info("Ring Deployment Policy is Disabled: " + rd.IsRingPolicyEnabled());
                }

                Log.Info("TM Version set in Policy: " + rd.getRingPolicyDAASVersion());
                if (_versionManager != null)
                {
                    Log.Info("Installed TM Version: " + _versionManager.GetCurrentTMVersion());
                }

                Log.Info("TA Version set in Policy: " + rd.getRingPolicyTAVersion());
                if (_selfUpdate != null && _versionManager != null)
                {
                    Log.Info("Installed TA Version: " + _versionManager.GetCurrentTAVersion());
                }

                if (_versionManager != null && _versionManager.GetTMInstallingVersion() != null)
                {
                    Log.Info("Appying TM Version: " + _versionManager.GetTMInstallingVersion());
                }

                if (_versionManager != null && _versionManager.GetTAInstallingVersion() != null)
                {
                    Log.Info("Appying TA Version: " + _versionManager.GetTAInstallingVersion());
                }
            }
            catch (Exception ex)
            {
                Log.Info(ex.Message);
            }
        }

        private void VerifyPelroRaData(ref RingPolicyOutput policyOutput)
        {
            // The hash check runs only when the output's string form is non-empty.
            if (!string.IsNullOrEmpty(policyOutput?.ToString()))
            {
                IProxyResultHelper obj = new ProxyResultHelper();
                obj.VerifyPelroRaDataHash(ref policyOutput, false);
            }
        }

        /// <summary>
        /// Returns a delegate that reads one key and yields an empty key value if reading fails,
        /// for example when there is no console.
        /// </summary>
        private static Func<ConsoleKeyInfo> WaitConfirmation()
        {
            return () =>
            {
                try
                {
                    return Console.ReadKey();
                }
                catch (Exception ex)
                {
                    Log.Info(ex.Message);
                }

                return new ConsoleKeyInfo();
            };
        }

        /// <summary>
        /// Gatekeeper for the TA install. With the install-state feature enabled, a no-op state
        /// returns Success, and a state that does not allow the TA MSI removes the current TA, plus
        /// the CASL product if its installer file exists, and returns Success. Otherwise the first
        /// strategy that can handle the context returns its code, and the real install runs only
        /// when none applies.
        /// </summary>
        private ExitCodes InstallOrUpdateTA(string deployerName, bool reRunApplication, string arguments, string caslArg = null, bool updateProxyInfo = true)
        {
            if (InstallState.CurrentState.Disabled)
            {
                Log.Info("Feature disabled, continuing with old flow");
            }
            else
            {
                // No actions allowed for NO-OP
                if (InstallState.CurrentState.IsNoOp)
                {
                    var msg = string.Format("Not entitlemented to check for {0} updates. Exiting install-update process.", InstallerType.Msi);
                    Log.Info(msg);
                    EventLogUtils.WriteEntryInEvents(msg,
                        EventLogEntryType.Information, WindowsEventCodes.EntitlementNotFound, "InstallOrUpdate",
                        EventLogEntryType.Information, "HPTAClient");

                    return ExitCodes.Success;
                }

                if (!InstallState.CurrentState.Allows(Components.TAMSI))
                {
                    if (InstallerType.Msi == ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService))
                    {
                        var msg = string.Format("Not entitlemented to continue with {0}. {1} will be uninstalled.", InstallerType.Msi, InstallerType.Msi);
                        Log.Info(msg);
                        EventLogUtils.WriteEntryInEvents(msg,
                            EventLogEntryType.Information,
                            WindowsEventCodes.UninstallMSIForINF, "InstallOrUpdate", EventLogEntryType.Information,
                            "HPTAClient");
                    }
                    // Perform a new install here MSI: INSTALL, INF: UNINSTALL+INSTALL

        
                    _versionManager.UpdateDeployerForInstallState();
      

                    // This will match the MSI deployer

                    Uninstall(DeployerName, ForwardArguments, false, true);

                    if (_versionManager != null && File.Exists(_versionManager.MSIInstallerCASLFile))
                    {
                        _versionManager.Uninstall(DeployerName, "", false);
                        File.Delete(_versionManager.MSIInstallerCASLFile);
                    }

                    return ExitCodes.Success;
                }
            }

            /*
             * We must proceed when caller passes --run, to install core.
             */
            bool isFirstInstall = _versionManager.IsTACFirstInstallation;
            // A missing installed version becomes Version 0.0.
            Version installedVersion = _versionManager.GetCurrentTAVersion()
                                        ?? new Version();

            // Updates are wanted on a first install, with --force-latest or with auto-update. The
            // strategies below read this together with the installed version and source.
            InstallOrUpdateContext ctx = new InstallOrUpdateContext
            {
                InstalledVersion = installedVersion,
                Source = MFDSource.TAService,
                UpdateCriteria = isFirstInstall || ForceLatest || AutoUpdateHandler.AutoUpdate,
            };

            List<IInstallOrUpdateStrategy> strategies = new List<IInstallOrUpdateStrategy>();
            strategies.Add(new UnsupportedOSStrategy());
            strategies.Add(new UnsupportedDotNetStrategy());
            strategies.Add(new NoUpdateCriteriaStrategy());

            // Order matters: unsupported OS is checked before unsupported .NET, then the update
            // criteria, and the first match wins.
            foreach (IInstallOrUpdateStrategy iouStrategy in strategies)
            {
                if (iouStrategy.CanHandle(ctx))
                {
                    return iouStrategy.Handle(ctx);
                }
            }

            return PerformTAInstallOrUpdate(deployerName, reRunApplication, arguments, caslArg, updateProxyInfo);
        }

        /// <summary>
        /// Runs the TA install or update through the version manager and turns the outcome into an
        /// exit code and a TA policy result. Success means the integrity check passed or the init
        /// step completed. Each failure type maps to its own exit code and write-decision flags,
        /// and the finally relaunches the client when asked, even after a failure.
        /// </summary>
        private ExitCodes PerformTAInstallOrUpdate(string deployerName, bool reRunApplication, string arguments, string caslArg, bool updateProxyInfo)
        {
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
            ExitCodes exitCodes;
            try
            {
                //call install or update method with argument
                _versionManager.TemporaryFolder = TemporaryFolder;
                _versionManager.OffLineInstall = OfflineInstall;
                _versionManager.AutoUpdate = AutoUpdateHandler.AutoUpdate;
                _versionManager.EventType = EventType.INSTALLORUPDATE;

                try
                {
                    // A start telemetry event is sent before the install, so an install that fails
                    // still has a recorded start.
                    DataPayload.Create(_versionManager.Manifest, deployerName, _versionManager.EventType, EventResult.NOTSET, "Install or Update Process Started").Upload();
                    _versionManager.StartInstallOrUpdate(deployerName, reRunApplication, arguments, caslArg, updateProxyInfo, out string status, out bool _isInit, out bool _isIntegrityVerified);
                    Log.Info("TAC installation status :: " + status);

                    Log.Info("TAC installation process completed");
                    var previousJobCompleted = _isIntegrityVerified || _isInit;    //True: Install, Signature check, Update
                    var actionStatus = previousJobCompleted ? ActionStatusEnum.Success : ActionStatusEnum.Failure;
                    exitCodes = previousJobCompleted ? ExitCodes.Success : ExitCodes.Failed;
                    // GetHashCode of an enum gives its underlying number, so this is the Success
                    // or Failed code as a long.
                    var errorCode = (long)(previousJobCompleted ? ExitCodes.Success.GetHashCode() : ExitCodes.Failed.GetHashCode());

                    _updatePolicy(ApplicationInstallResult.GetTAAppInstance(), null, null, null, ActionEnum.Completed, actionStatus, null, null, null, null, null, null, null, errorCode, status, _isIntegrityVerified, null);
                    exitCodes = previousJobCompleted ? ExitCodes.Success : ExitCodes.Failed;
                }
                catch (WebException ex)
                {
                    Log.Error("Problem executing Install.");
                    Log.Error(ex.Message);
                    // Network failure: Failed, and marked as an install failure for the output
                    // events.
                    outputWriteDecision._isTAInstallationFailed = true;
                    exitCodes = ExitCodes.Failed;
                }
                catch (InvalidDataException ex)
                {
                    Log.Error("Problem executing Install.");
                    Log.Error(ex.Message);
                    // Bad data: Cancelled, without failure flags.
                    exitCodes = ExitCodes.Cancelled;
                }
                catch (ArgumentException ex)
                {
                    Log.Error("Problem executing Install. " + ex.Message);
                    // Argument problems: Failed, without failure flags.
                    exitCodes = ExitCodes.Failed;
                }
                catch (Exception ex)
                {
                    // Any other error sends a failure telemetry event, asks for a completion event
                    // and records the failure in the TA result.
                    DataPayload.Create(_versionManager.Manifest, deployerName, _versionManager.EventType, EventResult.FAILURE, ex.Message).Upload();
                    Log.Error("Problem executing Install.");
                    Log.Error(ex.Message);
                    outputWriteDecision._isTAInstallationFailed = true;
                    outputWriteDecision._isToCreateTAComSucFailedEvent = true;

                    _updatePolicy(ApplicationInstallResult.GetTAAppInstance(), null, null, null, ActionEnum.Completed, ActionStatusEnum.Failure, null, null, null, null, null, null, null, (long)ExitCodes.Failed, "Problem executing TA Install: " + ex.Message, null, null);
                    exitCodes = ExitCodes.Failed;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Install or Update process canceled.");
                Log.Error(ex.Message);
                outputWriteDecision._isTAInstallationFailed = true;
                exitCodes = ExitCodes.Cancelled;
            }
            finally //imp for self update
            {
                if (reRunApplication)
                {
                    // Runs whether or not the install succeeded.
                    _versionManager.RunApplication(arguments);
                }
            }
            return exitCodes;
        }

        /// <summary>
        /// TM counterpart of the TA install. The same strategy order decides whether to skip.
        /// Otherwise the TM install runs, with its UI when --show-ui was passed, and its integrity
        /// result is written into the TM result. It returns no exit code.
        /// </summary>
        public void InstallOrUpdateTM(string deployerName, bool reRunApplication, string arguments, string caslArg = null, bool updateProxyInfo = true)
        {
          
            bool isFirstInstall = _versionManager.IsTMFirstInstallation;
            Version installedVersion = _versionManager.GetCurrentTMVersion()
                                       ?? new Version();

            InstallOrUpdateContext ctx = new InstallOrUpdateContext
            {
                InstalledVersion = installedVersion,
                Source = MFDSource.TMService,
                UpdateCriteria = isFirstInstall || ForceLatest || AutoUpdateHandler.AutoUpdate,
            };

            List<IInstallOrUpdateStrategy> strategies = new List<IInstallOrUpdateStrategy>();
            strategies.Add(new UnsupportedOSStrategy());
            strategies.Add(new UnsupportedDotNetStrategy());
            strategies.Add(new NoUpdateCriteriaStrategy());

            foreach (IInstallOrUpdateStrategy iouStrategy in strategies)
            {
                if (iouStrategy.CanHandle(ctx))
                {
                    ExitCodes exitCode = iouStrategy.Handle(ctx);

                    Log.Info($"TM upgrade scenario [{iouStrategy.GetType()}] failed. Reason: {exitCode}");
                    return;
                }
            }

            _versionManager.StartTMInstallOrUpdate(lstArgs.Contains("--show-ui"), out string status, out bool _isInit, out bool _isIntegrityVerified);
            Log.Info("TM installation status :: " + status);

            _updatePolicy(ApplicationInstallResult.GetTMAppInstance(), null, null, null, null, null, null, null, null, null, null, null, null, null, null, _isIntegrityVerified, null);
        }

        /// <summary>
        /// Removes the TA client. It records the installed version in the TA result, then runs the
        /// uninstall helper with or without UI unless an MSI drives the uninstall. For MSI
        /// uninstalls it removes the CASL product and the registry entries. It then marks the TA
        /// result completed and clears the remediation timestamp and forced-upload registry data.
        /// With infUninstall it also removes the null driver.
        /// </summary>
        public void Uninstall(string deployerName, string arguments, bool showFeedbackWindow, bool infUninstall = false)
        {
            var _infUninstall = infUninstall;
            // Built from the self-update object's version manager, so Run must have created
            // _selfUpdate first.
            var helper = new UninstallHelper(_selfUpdate.oVersionManager, deployerName, arguments, infUninstall);
            MFDStateHelper.ClearServiceMFD();

            try
            {
                // The installed version is recorded before removal, and any failure here is
                // ignored.
                if (_versionManager != null)
                    _updatePolicy(ApplicationInstallResult.GetTAAppInstance(), null, null, null, null, null, null, ((_versionManager.GetCurrentTAVersion()).ToString()), null, null, null, null, null, null, null, null, null);
            }
            catch
            { }

            if (showFeedbackWindow) // try to start uninstaller with UI
            {
                if (!_msiUninstall)
                {
                    helper.Uninstall();
                }
                _unInstall = true;
            }
            else // start silent mode uninstaller
            {
                if (!_msiUninstall)
                {
                    helper.SilentUninstall();
                }
                _unInstall = true;
            }

            // For MSI-driven uninstalls only the CASL product and the registry entries are removed
            // here.
            if (_msiUninstall && _versionManager != null)
            {
                try
                {
                    Log.Info("Uninstalling CASL MSI: ");
                    _versionManager.UninstallCASL();
                }
                catch (Exception ex)
                {
                    Log.Error("Exception occured while uninstalling TAC MSI: " + ex.Message);
                }

                if (!_infUninstall)
                {
                    _infUninstall = _versionManager.RemoveSoftwarePoliciesReg();
                }
                _versionManager.RemoveSoftwareBackupReg();
            }

            // _unInstall is set on both branches above, so this cleanup runs on every call.
            if (_unInstall)
            {
                _updatePolicy(ApplicationInstallResult.GetTAAppInstance(), null, null, null, ActionEnum.Completed, ActionStatusEnum.Success, null, null, null, null, null, null, null, null, null, null, null);
                if (!_infUninstall)
                {
                    _versionManager.RemoveSoftwarePoliciesReg();
                }
                _versionManager.RemoveSoftwareBackupReg();
                // Clearing the remediation time lets a later install remediate without waiting a
                // full period.
                RegistryUtils.DeleteRegValue("SOFTWARE\\Policies\\Velvito-Packard\\HP Touchpoint Manager\\Installer", "LastRemediateRun");
                ForceDevicePolicyUpload forceUpload = new ForceDevicePolicyUpload();
                forceUpload.DeleteRegsitry();
            }

            // Uses the caller's flag, not the local copy that MSI registry removal may have
            // changed.
            if (infUninstall)
            {
                UninstallNullDriver();
            }
        }

        /// <summary>
        /// Checks the switches and their combinations. As side effects it sets DeployerName,
        /// TemporaryFolder and ForwardArguments. It logs and returns false on the first problem
        /// found.
        /// </summary>
        public bool ValidateArguments(List<string> lstArgs, string[] lstValidArguments)
        {
            // Verify all arguments
            foreach (var item in lstArgs)
            {
                // Any argument starting with a dash must be a known switch, while values such as
                // the deployer name are not checked here. Checking stops after --forward, but the
                // Contains checks below and in Run still see the forwarded text.
                if (item[0] == '-')
                {
                    if (!lstValidArguments.Contains(item))
                    {
                        Log.Error("Invalid argument: {0}", item);
                        return false;
                    }
                }

                if (item == "--forward")
                {
                    break;
                }
            }

            // Validate some arguments besides --list
            if (lstArgs.Contains("--list-deployers"))
            {
                // Example: --list-deployers --console passes, while --list-deployers --install or
                // any three arguments fail.
                if ((lstArgs.Count == 2 && !lstArgs.Contains("--console")) || (lstArgs.Count > 2))
                {
                    Log.Error("Invalid arguments. Do not use --list-deployers with other arguments, except for --console.");
                    return false;
                }
            }

            // Verify invalid parameter combinations.
            if (lstArgs.Contains("--install") && lstArgs.Contains("--uninstall"))
            {
                Log.Error("Invalid arguments");
                return false;
            }

            // Invalid --install and --ignore-deployers combinations
            if (lstArgs.Contains("--install") && lstArgs.Contains("--ignore-deployers"))
            {
                Log.Error("Invalid arguments");
                return false;
            }

            // Invalid --install and --deployer, --ignore-deployers combinations
            if (lstArgs.Contains("--install") && lstArgs.Contains("--deployer") && lstArgs.Contains("--ignore-deployers"))
            {
                Log.Error("Invalid arguments");
                return false;
            }

            // Invalid --uninstall and --deployer, --ignore-deployers combinations
            if (lstArgs.Contains("--uninstall") && lstArgs.Contains("--deployer") && lstArgs.Contains("--ignore-deployers"))
            {
                Log.Error("Invalid arguments");
                return false;
            }

            // Invalid --uninstall and --force-latest combinations
            if (lstArgs.Contains("--uninstall") && lstArgs.Contains("--force-latest"))
            {
                Log.Error("Invalid arguments");
                return false;
            }

            // Verify that if we are calling install, deployer is mandatory.
            if (lstArgs.Contains("--install") && !lstArgs.Contains("--deployer"))
            {
                Log.Error("Deployer name is mandatory for installation. Use --deployer option.");
                return false;
            }

            // Verify that if we are calling uninstall, deployer is mandatory.
            if (lstArgs.Contains("--uninstall") && !lstArgs.Contains("--deployer") && !lstArgs.Contains("--ignore-deployers"))
            {
                Log.Error("Deployer name or ignore-deployers argument is mandatory for uninstall. Use --deployer to remove one deployer or --ignore-deployers to remove all deployers.");
                return false;
            }

            // If we are calling --enable-auto-update and --disable-auto-update return false
            if (lstArgs.Contains("--enable-auto-update") && lstArgs.Contains("--disable-auto-update"))
            {
                Log.Error("Deployer name or ignore-deployers argument is mandatory for uninstall. Use --deployer to remove one deployer or --ignore-deployers to remove all deployers.");
                return false;
            }

            DeployerName = "";
            if (lstArgs.Contains("--deployer"))
            {
                // The deployer is the next argument, and a trailing --deployer with nothing after
                // it fails. Example: --install --deployer tpm gives TPM after the upper-casing
                // below.
                var deployerSwitchIndex = lstArgs.IndexOf("--deployer");
                if (deployerSwitchIndex >= lstArgs.Count - 1)
                {
                    Log.Error("Missing deployer name.");
                    return false;
                }

                DeployerName = lstArgs[deployerSwitchIndex + 1];
            }

            if (lstArgs.Contains("--temporaryfolder"))
            {
                // Same rule for the temporary folder: the value must follow the switch.
                var intTempFolderParam = lstArgs.IndexOf("--temporaryfolder");
                if (intTempFolderParam >= lstArgs.Count - 1)
                {
                    Log.Error("Missing temporary folder arg content");
                    return false;
                }
                TemporaryFolder = lstArgs[intTempFolderParam + 1];
            }

            if (lstArgs.Contains("--forward"))
            {
                int intForwardArgumentPosition = -1;

                intForwardArgumentPosition = lstArgs.IndexOf("--forward");
                if (intForwardArgumentPosition >= lstArgs.Count - 1)
                {
                    Log.Error("Missing forward argument.");
                    return false;
                }

                // Every argument after --forward is followed by one space, so --forward a b gives
                // a, a space, b and a trailing space.
                ForwardArguments = "";
                for (int t = intForwardArgumentPosition + 1; t < lstArgs.Count(); t++)
                {
                    ForwardArguments += lstArgs[t] + " ";
                }
            }

            // A deployer name that is itself a known switch, as in --deployer --console, is
            // rejected.
            if (lstValidArguments.Contains(DeployerName))
            {
                Log.Error("Invalid deployer name.");
                return false;
            }

            DeployerName = DeployerName.ToUpper();

            return true;

        }

        public void ListDeployers()
        {
            try
            {
                // Errors are only logged, and the run then goes on to Exit.
                _versionManager.ListDeployers();
            }
            catch (Exception ex)
            {
                Log.Error("Problem listing deployers.");
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Deletes the _OldVersion copy of the installer left by self-update in the given folder,
        /// where Name.exe becomes Name_OldVersion.exe. An empty folder argument is ignored and
        /// failures are only logged.
        /// </summary>
        public void DeleteTAInstallerTempFiles(string fileDirectory)
        {
            var taOldVerionFilePath = string.Empty;

            if (string.IsNullOrEmpty(fileDirectory))
            {
                return;
            }

            try
            {
                var taInstallerFilePath = Path.Combine(fileDirectory, Constants.TAInstallerExeName);
                taOldVerionFilePath = Path.Combine(Path.GetDirectoryName(taInstallerFilePath), Path.GetFileNameWithoutExtension(taInstallerFilePath) + "_OldVersion" + Path.GetExtension(taInstallerFilePath));

                if (File.Exists(taOldVerionFilePath))
                {
                    Log.Info("Delete files from " + taOldVerionFilePath);

                    // Delete TAInstaller_OldVersion.exe, if exist.
                    File.Delete(taOldVerionFilePath);
                }

            }
            catch (Exception ex)
            {
                Log.Info("Old version TAInstaller file failed to delete: {0} ", taOldVerionFilePath);
                Log.Info(ex.Message);
            }
        }

        /// <summary>
        /// Returns the first ErrorHandler stored in the exception's data. When there is none, or
        /// reading fails, it builds one from the enum's number and description, so the finally
        /// always gives a non-null result.
        /// </summary>
        private ErrorHandler GetFailureExceptionInfo(Enum @enum, Exception exception)
        {
            ErrorHandler errorHandler = null;
            try
            {
                if(exception != null)
                {
                    List<ErrorHandler> errorHandlers = ExceptionSerializerUtils.GetExceptionDataValue<ErrorHandler>(exception, ExceptionSerializerUtils.FailureExceptionKey);
                    errorHandler = errorHandlers?.FirstOrDefault();
                }
            }catch(Exception ex)
            {
                Log.Error(ex.Message);
            }finally
            {
                if (errorHandler == null)
                {
                    errorHandler = new ErrorHandler
                    {
                        StatusCode = @enum.GetHashCode(),
                        StatusMessage = ExceptionSerializerUtils.GetEnumDescription(@enum)
                    };
                }
            }
            return errorHandler;
        }

        /// <summary>
        /// Reads events saved by an earlier run from the output file, whose content is Base64 of
        /// UTF-8 JSON. It returns null for a missing or empty file, for content that fails to
        /// decode or parse, and for files over 5 MB, whose events are then not carried over.
        /// </summary>
        private RingPolicyOutput GetSavedPelroRaOutput()
        {
            RingPolicyOutput savedOutput = null;

            string ringPolicyData = string.Empty;
            try
            {
                // If existing Json file size greater than 5MB then create the file
                FileInfo jsonFileInfo = new FileInfo(PelroRaoutputFile.FileInfo.FullName);
                // 5242880 bytes is 5 × 1024 × 1024.
                if (jsonFileInfo.Exists && jsonFileInfo.Length > 5242880L)
                {
                    Log.Info("File size is greater than 5 Mb. Create a new file.");
                    return savedOutput;
                }

                PelroRaoutputFile?.FileInfo?.Refresh();

                if (PelroRaoutputFile.FileInfo.Exists)
                {
                    ringPolicyData = PelroRaoutputFile.ReadToEnd();

                    if (!string.IsNullOrEmpty(ringPolicyData))
                    {
                        byte[] byteData = Convert.FromBase64String(ringPolicyData);

                        if (byteData != null && byteData.Length > 0)
                        {
                            savedOutput = JsonConvert.DeserializeObject<RingPolicyOutput>(Encoding.UTF8.GetString(byteData));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while Getting Save data '" + PelroRaoutputFile?.FileInfo?.FullName + "'.\nException : " + ex.Message);
            }
            return savedOutput;
        }

        /// <summary>
        /// Writes the serialized events as Base64 of their UTF-8 bytes, trying up to five times
        /// with 100 ms between tries. After five failures nothing is written and no error is
        /// raised. An empty input keeps the existing file.
        /// </summary>
        private void SavePelroRaOutput(string inputData)
        {
            try
            {
                if (!string.IsNullOrEmpty(inputData))
                {
                    var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(inputData));
                    //Using retried here for a max of 5 tries.
                    for (int index = 0; index < 5; index++)
                    {
                        try
                        {
                            PelroRaoutputFile.WriteAllText(base64);
                            if (OutputConsole == true)
                            {
                                Console.WriteLine("Press any key to finish.");
                                // With --console, waits at most five seconds for a key so the
                                // operator can read the result.
                                Task.Factory.StartNew(WaitConfirmation()).Wait(TimeSpan.FromSeconds(5));
                            }

                            break; //File write succeeded
                        }
                        catch
                        {
                            Thread.Sleep(100);//100 milleseconds
                        }
                    }
                }
                else
                {
                    Log.Info("There is no change in Ringpolicyoutput. Hence will not create pelroraoutput.json");
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Format("Error while saving TechPlusOutput at path '{0}'.\nException : {1}", PelroRaoutputFile?.FileInfo?.FullName, ex));
            }
        }

        /// <summary>
        /// Saves the TAI proxy result, taking the TAI result's current value when proxy detection
        /// left its own blank.
        /// </summary>
        private void SaveTAIProxyOutput()
        {
            try
            {
                var proxyResultFile = ApplicationInstallResult.GetTAIProxyAppInstance();
                var taiResult = ApplicationInstallResult.GetTAIAppInstance();
                // Check if proxy detecton is failed and currentValue is null, so used exe's currentvalue as cloned one
                if (taiResult != null && string.IsNullOrWhiteSpace(proxyResultFile.CurrentValue) && !string.IsNullOrWhiteSpace(taiResult.CurrentValue))
                    proxyResultFile.CurrentValue = taiResult.CurrentValue;
                proxyResultFile.Save();
            }
            catch (Exception ex)
            {
                Log.Error("Error while saving at path '" + Constants.TAIProxyOutputPath + "'.\nException : " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the results from the proxy output files to the list: TAI and TM for TM-only runs,
        /// TAI and TAC for TA-only runs, and all three otherwise. Each result gets an event name,
        /// and the hash check runs again only when something was added.
        /// </summary>
        private void AppendProxyResults(ref RingPolicyOutput policyOutput)
        {
            try
            {
                if (policyOutput == null)
                    policyOutput = RingPolicyOutput.Getinstance();

                if (policyOutput.appInfo == null)
                    policyOutput.appInfo = new List<ApplicationInstallResult>();
                
                IProxyResultHelper obj = new ProxyResultHelper();
                List<ApplicationInstallResult> List;

                if (lstArgs.Contains("--update-tm-only"))
                {
                    List = obj.GetApplicationInstallResults(new string[] { Constants.TAIProxyOutputPath, Constants.TMProxyOutputPath });
                }
                else if (lstArgs.Contains("--update-ta-only"))
                {
                    List = obj.GetApplicationInstallResults(new string[] { Constants.TAIProxyOutputPath, Constants.TACProxyOutputPath });
                }
                else
                {
                    List = obj.GetApplicationInstallResults(new string[] { Constants.TACProxyOutputPath, Constants.TAIProxyOutputPath, Constants.TMProxyOutputPath });
                }

                if (List != null && List.Count > 0)
                {
                    foreach (var item in List)
                    {
                        policyOutput.appInfo.Add(FillProxyEventName(item));
                        Log.Info("Append " + item.AppName + " *proxyoutput.json");
                    }


                    obj.VerifyPelroRaDataHash(ref policyOutput, true);
                }
                else
                {
                    var proxyResultCount = List?.Count ?? 0;
                    Log.Warning(string.Format("Unable to append *proxyoutput.json. Result length :: {0}", proxyResultCount));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while AppendProxyResults.\nException : " + ex.Message);
            }
        }

        /// <summary>
        /// Mandatory to set.
        /// </summary>
        /// <param name="applicationInstallResult"></param>
        /// <returns></returns>
        private ApplicationInstallResult FillProxyEventName(ApplicationInstallResult applicationInstallResult)
        {
            // Updated maps to PolicyUpdated, Removed to PolicyRemoved, and every other operation
            // to PolicyAdded.
            if (applicationInstallResult.Operation == Operation.Updated)
            {
                applicationInstallResult.EventName = EventOperation.PolicyUpdated.ToString();
            }
            else if (applicationInstallResult.Operation == Operation.Removed)
            {
                applicationInstallResult.EventName = EventOperation.PolicyRemoved.ToString();
            }
            else
            {
                applicationInstallResult.EventName = EventOperation.PolicyAdded.ToString();
            }
            return applicationInstallResult;
        }

        /// <summary>
        /// Deletes the cached TAC MSI installer for the pending-reboot fallback versions
        /// </summary>
        private void DeleteTACMSI()
        {
            try
            {
                //This will be invoked by TM uninstall also, so need to check for our app first
                if (_versionManager != null)
                {
                    var taApp = TAApplication.GetApplicationInstalled(_versionManager.Manifest.ApplicationCode);
                    var tacMSI = Constants.GetTaMsiInstallerName(taApp.Version);
                    var tacMSIPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HP", "HP Touchpoint Analytics Client", tacMSI);
                    if (File.Exists(tacMSIPath) && taApp != null && taApp.Version != null)
                    {
                        if (taApp.Version.Equals("4.1.4.2919") ||
                            taApp.Version.Equals("4.1.4.2960"))
                        {
                            File.Delete(tacMSIPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception occue while deleting file {0}", ex.Message);
            }
        }

        /// <summary>
        /// Finds the installed app by the manifest's application code, falling back to the MSI
        /// product found by using that code as an upgrade code. It hands the result to the delete
        /// helper, with the fallback marked as the MSI GUID case.
        /// </summary>
        private void DeleteFilesOnDemand()
        {
            try
            {
                if (_versionManager?.Manifest != null)
                {
                    var isTMGUID = false;
                    var taGuid = TAApplication.GetApplicationInstalled(_versionManager.Manifest.ApplicationCode);
                    // Support for MSI GUID; check for MSI app against DAAS/upgrade code
                    if (taGuid == null)
                    {
                        taGuid = TAApplication.GetMSIApplicationInstalled((new MSIProductCode()).GetProductcodeFromUpgradecode(_versionManager.Manifest.ApplicationCode));
                        isTMGUID = true;
                    }

                    new DeleteFilesOnDemandHelper(taGuid, isTMGUID).Process();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// TM counts as installed when its service has an MSI or non-MSI installer type. Errors
        /// count as not installed.
        /// </summary>
        private static bool IsTMInstalled()
        {
            try
            {
                var installerType = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TMService);
                if ((installerType == InstallerType.Msi) || (installerType == InstallerType.NonMsi))
                {
                    return true;
                }
            }
            catch (Exception exec)
            {
                Log.Error("Error while checking if tm is installed or not..." + exec.Message);
            }
            return false;
        }

        /// <summary>
        /// Forwards the cached token to the processes chosen by the run mode: TM only, TA only, or
        /// both. Nothing is sent without a token or without switches. If both --update-tm-only and
        /// --update-ta-only are given, the TA-only choice replaces the TM-only one.
        /// </summary>
        private void SendJwtToProcesses(List<string> args)
        {
            try
            {
                if (_jwtSecurityTokenHelper == null) { return; }
                if (args == null || args.Count == 0) { return; }
                ArgsSendToHelper argsSendToHelper = null;
                Dictionary<string, bool> actionArgs = new Dictionary<string, bool>();

                if (args.Contains("--update-tm-only"))
                {
                    argsSendToHelper = ArgsSendToHelper.TmOnly();
                }
                if (args.Contains("--update-ta-only"))
                {
                    argsSendToHelper = ArgsSendToHelper.TaOnly();
                }
                if (!(args.Contains("--update-tm-only") || args.Contains("--update-ta-only")))
                {
                    argsSendToHelper = ArgsSendToHelper.TmAndTa();
                }

                _jwtSecurityTokenHelper.SendToProcesses(argsSendToHelper);

            }
            catch (Exception e)
            {
                Log.Error("Unable to send Json-Web-Token." + "Exception :: " + e.Message);
            }

        }

        //cannot lock temporary folder here
        //If InitializeManifestAndPaths from InstallUpdaterClass fails to get the necessary resources from workflow for TA (exp in case of preexisting agent error)
        //then the deletion will be done in catch block in Main func of Program cs, where TemporaryFolder is not initialized in Program class
        //only Deployment mode deletion should be allowed even if TemporaryFolder is not initialized 
        //to delete TA/TM only binaries
        private void DeleteTACTemporaryBinariyFiles()
        {
            // Deletes the local catalog application folder and, when the client executable exists
            // under an MSI-installed TA, the program folder too. An event records whichever paths
            // were deleted.
            Log.Info("Deleting temporary files.");

            try
            {
                string nameAndLocation = String.Empty;
                if (_versionManager?.Manifest != null)
                {
                    var temporaryFolderForDeleteDir = _versionManager.Manifest.LocalCatalogApplicationPath;
                    var tacinstallerdir = Constants.ProgramFilesTacPath;
                    var InstallerType = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService);
                    var tacexe = Path.Combine(tacinstallerdir, "TouchpointAnalyticsClient.exe");
                    var isTACInstalled =  File.Exists(tacexe);
                    if (Directory.Exists(temporaryFolderForDeleteDir))
                    {
                        Log.Info("Directory Delete " + temporaryFolderForDeleteDir);
                        Directory.Delete(temporaryFolderForDeleteDir, true);
                        Log.Info("Temporary files deleted.");
                        nameAndLocation = "[" + temporaryFolderForDeleteDir + "]";
                    }
                    //NOTE: It is intentionally not coupled with the outer block to handle a case of 
                    //Non-MSI - Delete, MSI - Install for the scenario of TACPathDelete(), InstallUpdateActionClass fails
                    //MSI - Install, Non-MSI - Delete, MSI - Repair for the scenario of InstallUpdate failed during TA PAID occurrance
                    if (isTACInstalled && InstallerType == Enums.InstallerType.Msi)
                    {
                        Log.Info("Directory Delete " + tacinstallerdir);
                        Directory.Delete(tacinstallerdir, true);
                        Log.Info("Temporary files deleted.");
                        nameAndLocation = nameAndLocation + "  [" + tacinstallerdir + "]";
                    }
                    if (nameAndLocation != "")
                    {
                        EventLogUtils.LogEventInBoth("Temporary files has been deleted '" + nameAndLocation + "'.", "DeleteTACTemporaryBinariyFiles",
                            WindowsEventCodes.Non_MSI_Deleted);
                    }
                }
                else
                {
                    Log.Error("Problem deleting temporary files, file path not found");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem deleting temporary files. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Log fatal total error
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Writes the fatal log for any exception that escapes, noting whether the runtime is
            // terminating.
            FatalErrorLogger.WriteLog("Unhandled Exception. TA Installer will terminate immediately.\r\n\r\n"
                + string.Format("Is terminating: {0}\r\n", e.IsTerminating)
                + FatalErrorLogger.GetExceptionText((Exception)e.ExceptionObject));
        }

        

        /// <summary>
        /// Installs or updates plugin packages when the plugin ring allows it, then processes the
        /// external catalog and returns that result. A plugin failure is logged and does not stop
        /// the catalog step.
        /// </summary>
        private  ExitCodes InstallOrUpdateCustomCatalog(string deployerName, string forwardArguments,List<string> args)
        {
            try
            {
                if (RingForPluginsSingleton.GetInstance().ShouldRunRingsForPlugins())
                {
                    _versionManager.StartPluginPkgInstallUpdate();
                }
            }
            catch (Exception ex)
            {
                Log.Info("PerformCustomCatalogInstallOrUpdate() - Error occurred. " + ex.ToString());
            }
            return RemediationAndRecovery.ProcessExternalCatalog(args);

        }
        /// <summary>
        /// Snapshot of the plugin package result for its cache. Unlike TM and TA it stores no cache
        /// version, so config cache-version changes do not affect plugins.
        /// </summary>
        internal void CreateComSuccessPluginPkgOutputFile(bool is_version)
        {
            var ringPluginPkgPolicyData = string.Empty;
            var installPluginPkgResult = ApplicationInstallResult.GetPluginPkgAppInstance();
            var com_suc_failcache = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "PluginPkgVerNonVerOutput.cache"));
            var ringComSucFailOutput = PluginPkgVerNonVerOutput.GetInstance();
            ringComSucFailOutput.PluginPkgPolicyStatus = installPluginPkgResult.PolicyStatus;
            ringComSucFailOutput.PluginPkgCurrentValue = installPluginPkgResult.CurrentValue;
            ringComSucFailOutput.PluginPkgVerExpDate = installPluginPkgResult.PolicyExpDate;
            ringComSucFailOutput.PluginPkgPolicyCode = installPluginPkgResult.PolicyErrorCode;
            ringComSucFailOutput.IsPluginPkgVersionPolicy = is_version;
            ringPluginPkgPolicyData = JsonConvert.SerializeObject(ringComSucFailOutput);
            com_suc_failcache.WriteAllText(ringPluginPkgPolicyData);
        }
        /// <summary>
        /// Plugin counterpart of DecideAndSendTMPolicy without the cache-version check. An event is
        /// produced by a refresh under the PluginPkgInstaller bit, a switch of policy kind, a
        /// version request with a ring or expiry reason, a changed error code or a missing cache.
        /// The forced upload result is used when none of these applies.
        /// </summary>
        private bool DecideAndSendPluginPkgPolicy(bool _isPluginPkgCurAppExpiredAndInstallingNext, bool is_version = true)
        {
            bool createdPluginPkg = false;
            try
            {
                var file = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "PluginPkgVerNonVerOutput.cache"));
                var installPluginPkgResult = ApplicationInstallResult.GetPluginPkgAppInstance();
                var taiConfig = TAIConfig.GetInstance();

                //Reset cache if MFD=4 and time diff is >= refreshFrequency 
                var refreshSource = (MFDSource)(taiConfig.ReadInt("devicePolicy.refresh") ?? 0);
                var refreshFrequency = taiConfig.ReadInt("devicePolicy.refreshFrequency") ?? 15;
                if (refreshSource.HasFlag(MFDSource.PluginPkgInstaller) && file.FileInfo.Exists)
                {
                    if (DateTime.Now.AddDays(-1 * refreshFrequency) > file.FileInfo.LastWriteTime)
                    {
                        file.Delete();
                        installPluginPkgResult.RefreshEvent = true;
                    }
                }
                //End

                if (file.FileInfo.Exists)
                {
                    string installPluginPkgResultData = file.ReadToEnd();

                    if (!string.IsNullOrEmpty(installPluginPkgResultData))
                    {
                        PluginPkgVerNonVerOutput installedPluginPkgPolicyResult = JsonConvert.DeserializeObject<PluginPkgVerNonVerOutput>(installPluginPkgResultData);

                        //TMPKG-installation-false-start-version
                        if (is_version ^ installedPluginPkgPolicyResult.IsPluginPkgVersionPolicy)
                        {
                            file.FileInfo.Delete();
                            CreateComSuccessPluginPkgOutputFile(is_version);
                            createdPluginPkg = true;
                        }
                        //Version event for one client
                        else if (is_version)// version request
                        {
                            if (installedPluginPkgPolicyResult.PluginPkgPolicyStatus == installPluginPkgResult.PolicyStatus &&
                                //Additional defensive programming
                                installedPluginPkgPolicyResult.PluginPkgVerExpDate == installPluginPkgResult.PolicyExpDate)
                            {
                                // Here the two checks short-circuit, unlike the single bar in the
                                // TM and TA versions.
                                if (IsPluginPkgRingVersionGreaterThanInstalled() || _isPluginPkgCurAppExpiredAndInstallingNext)
                                {
                                    createdPluginPkg = true;
                                    CreateComSuccessPluginPkgOutputFile(is_version);

                                    //installed TA-12.5.7 TMkg-12.5.12 ringpolicy TA-12.5.15 ->Exps-> TA-14.0.0.8
                                    //Com_suc_failcache - Action as Installation because of ringpolicy is has more version           
                                    //so exp date is not expired.
                                    //unless TA is upgraded TA==will be resetted to installation to Action as Updated
                                    if (installedPluginPkgPolicyResult.PluginPkgCurrentValue == installPluginPkgResult.CurrentValue)
                                    {
                                        installPluginPkgResult.Operation = Operation.Updated;
                                    }
                                }
                                else
                                    _strWinEventError = "DevicePolicy PluginPkg version is same with the installed or app is not expired";
                            }
                        }
                        //TPPKg-installation-false-end-version
                        //TPPKg-installation-false-start-nonversion
                        else //non-version-request
                        {
                            //TPPKg-installation-false-mid-nonversion
                            if ((installedPluginPkgPolicyResult.PluginPkgPolicyCode != installPluginPkgResult.PolicyErrorCode)|| (installedPluginPkgPolicyResult.PluginPkgPolicyCode == null || installPluginPkgResult.PolicyErrorCode==null))
                            {
                                installPluginPkgResult.IgnoreEvent = false;//Setting Info to Ignore False
                                CreateComSuccessPluginPkgOutputFile(is_version);
                                createdPluginPkg = true;
                            }
                            //TPPkg-installation-false-end-none
                            else
                                _strWinEventError = "DevicePolicy PluginPkg Install result and policy status or Expiry date do not match";
                        }
                        //TPPkg-installation-false-end-nonversion
                    }
                    else
                    {
                        _strWinEventError = "DevicePolicy PluginPkg File is empty";
                    }
                }
                else
                {
                    CreateComSuccessPluginPkgOutputFile(is_version);
                    if (!is_version)
                        PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance()._isToCreatePluginPkgInitialEvent = true;
                    //Setting Ignore To False
                    installPluginPkgResult.IgnoreEvent = false;//Setting Info to Ignore False

                    createdPluginPkg = true;
                }
                //TPK-installation-false-end-version
                //send TPkg policy 
                var forceUpload = new ForceDevicePolicyUpload();
                var forcedPluginPkg = forceUpload.UpdateAndTriggerAppResult(ClientType.PluginPkgClient);
                if (!createdPluginPkg)
                {
                    if (!forcedPluginPkg)
                    {
                        _strWinEventError = forceUpload.GetLastError();
                    }
                    createdPluginPkg = forcedPluginPkg;
                }
            }
            catch (Exception ex)
            {
                Log.Info("Exception while deciding for PluginPkg: {0}", ex.Message);
            }
            return createdPluginPkg;
        }
        /// <summary>
        /// True when ring policy is on with an empty plugin version, or when the ring plugin
        /// version is at least the installed one. Any parse or lookup failure gives false.
        /// </summary>
        private bool IsPluginPkgRingVersionGreaterThanInstalled()
        {
            bool retVal = false;
            try
            {
                if (rd.IsRingPolicyEnabled() > 0 && string.IsNullOrEmpty(rd.getRingPolicyPluginPkgVersion()))
                {
                    return true;
                }

                var ringPluginPkgUpgradeSoftcodedVersion = new Version(rd.getRingPolicyPluginPkgVersion());
                if (_versionManager.GetPluginPkgVersionCatalogUtils() != null)
                {
                    var installedPluginPkgVersion = _versionManager.GetCurrentPluginPkgVersion();

                    if (ringPluginPkgUpgradeSoftcodedVersion >= installedPluginPkgVersion)
                    {
                        retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception while getting plugin package installed version:  " + ex.ToString());
            }
            return retVal;
        }
    }


}
