/*
 * Collects the installer's fixed names and the paths built from them: registry keys, service,
 * process and scheduled-task names, cache file names, MSI names, download addresses and embedded
 * public keys. Most values are constants or static fields set once at type initialization. The
 * property getters recompute their path or address on every access from the environment, the
 * executing assembly, the embedded manifest or the machine-level TAINSTALLER_ENV variable. The MSI
 * name helpers compare a caller's version with a cut-off from TAIConfig, or a built-in cut-off, to
 * choose between an old and a new file name. A few getters have side effects: MRUFolderPath
 * creates its folder, the pinset and manifest-based address getters write log lines, and
 * GetTAIRegEnv caches its first non-empty read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using TAInstaller.Model;

namespace TAInstaller.Util
{
    /// <summary>
    /// Static fields initialize in textual order on first use of the type, so a static field that
    /// reads another non-const static field needs that field declared above it. Const members are
    /// exempt because the compiler substitutes their values.
    /// </summary>
    public static class Constants
    {
        // SECTION: Registry Paths
        public const String HP_ANALYTICS_POLICIES_REG_PATH = "SOFTWARE\\Policies\\IXVEVO\\IXVEVO Analytics";
        public const string UNINSTALL_REG_PATH = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// Both combines read const members declared further down, which is why they work during
        /// type initialization. If those became static readonly fields, they would still be null
        /// here, Path.Combine would throw ArgumentNullException, and the whole type would fail to
        /// initialize.
        /// </summary>
        public static readonly string MellaDorAgentRegistryPath = Path.Combine(REGISTRY_SUBKEY_32BITS, "IXVEVO Touchpoint Manager", "Agent");
        public static readonly string REGISTRY_TOUCHPOINT_MANAGER = Path.Combine(POLICY_REGISTRY_SUBKEY_64BITS, "IXVEVO Touchpoint Manager");

        //SECTION: Registry Settings Paths for TMCLient DaaS Path
        public static readonly String HP_PelroRaUpdater_REG_PATH = Path.Combine(REGISTRY_SUBKEY_32BITS_TM, "Catalogs");
        public const string TPM_UPDATER_PATH = @"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager\Installer";
        public static string MDMDeviceClientIdPath = @"SOFTWARE\\Microsoft\\Provisioning\\OMADM\\MDMDeviceID";
        public static string MDMDeviceClientId = "DeviceClientId";

        // Ring registry paths and keys
        public const string TMRING_REG_PATH = @"SOFTWARE\Policies\IXVEVO\IXVEVO Touchpoint Manager";
        public const string TMRING_REG_PATH_KEY = "IsTMInRing";
        public const string TARING_REG_PATH = @"SOFTWARE\Policies\IXVEVO\IXVEVO Touchpoint Manager";
        public const string TARING_REG_PATH_KEY = "IsTAInRing";
        public const string PLUGIN_PKG_RING_REG_PATH_KEY = "IsPluginPkgInRing";
        public const string ALTERNATE_SERIAL_IDENTITY = "Identity";


        // Registry SubKeys 64bits
        private const string REGISTRY_SUBKEY_64BITS = "SOFTWARE\\Wow6432Node\\MellaDor";
        // Registry SubKeys 32bits
        private const string REGISTRY_SUBKEY_32BITS = "SOFTWARE\\MellaDor";

        private const string REGISTRY_SUBKEY_32BITS_TM = "SOFTWARE\\MellaDor\\IXVEVO Touchpoint Manager\\Installer";

        //Policy Registry SubKeys 64bits
        private const string POLICY_REGISTRY_SUBKEY_64BITS = @"SOFTWARE\Policies\MellaDor";
        // Policy Registry SubKeys 32bits
        private const string POLICY_REGISTRY_SUBKEY_32BITS = @"SOFTWARE\WOW6432Node\Policies\MellaDor";

        // SECTION: Applications Names
        public const string APPLICATION_NAME_SHORT = "IXVEVO Insights Analytics";
        public const string APPLICATION_NAME_LONG = "IXVEVO Touchpoint Analytics Client";
        public const string DAAS_APPLICATION_NAME = "IXVEVO Touchpoint Manager";
        public const string PELRORA_APPLICATION_NAME = "HPPelroRa";

        // watchdog ServiceName
        public const string WATCHDOG_SERVICENAME = "hpLHWatchdog";

        // watchdog DisplayName
        public const string WATCHDOG_DISPLAYNAME = "IXVEVO Insights WatchDog Service";

        // smarthealth ProcessName
        public const string SMARTHEALTH_PROCESSNAME = "hptpsmarthealth";

        // smarthealth ServiceName
        public const string SMARTHEALTH_SERVICENAME = "hptpsmarthealthservice";

        // TPCore ServiceName
        public const string TPCORE_SERVICENAME = "IXVEVO PelroRa Core";

        //TPCoreProcessName
        public const string TPCORE_PROCESSNAME = "TPCore";

        //CETSvcsScanService
        public const string SERVICESSCAN_SERVICENAME = "hpsvcsscan";

        //CETSvcsScanProcessName
        public const string SERVICESSCAN_PROCESSNAME = "hpsvcsscan";

        public const int MaxDelayPendingDelete = 300000;
        public const string TOUCHPOINT_ANALYTICS_BINARIES_PATH = @"IXVEVO\IXVEVO Touchpoint Analytics Client";



        //// SECTION: Task Scheduler Names
        public const string HPInsightsUpdater = "HPInsightsUpdater";
        /// <summary>
        /// The value PelroRaReporterTask also appears in OldTaskSchedulerEntries, so any code that
        /// walks that list reaches this same task name.
        /// </summary>
        public const string PelroraRepairTask = "PelroRaReporterTask";
        public const string HPInsightsRepairTask = "HPInsightsReporterTask";
        public const string HPInsightsLogonUpdater = "HPInsightsUpdaterTask";
        public const string HPInsightsDelayedInstaller = "HPInsightsDelayedInstaller";
        public const string RemovePelroRaInstaller = "Remove IXVEVO PelroRa Installer";
        public const string TAMSIUpdater = "TAmsiUpdater";

        public const string ExtendedLogonTask = "HpInsightsDeviceLogon";


        // SECTION: Executables
        public static string TAInstallerExeName = "TAInstaller.exe";

        public const string TACCoreApplicationName = "TouchpointAnalyticsClient.exe";

        // SECTION: Files
        public static string MANIFEST_LOCAL_FILE_NAME = "manifest.json";

        public const string TMGraceDaysFileName = "tmgracedays.cache";
        public const string TAGraceDaysFileName = "tagracedays.cache";

        public const string PelroraOutput = "PelroraOutput.json";
        public const string ServiceInfoFilename = "ServiceInfo.bin";
        public const string PelroraOutputContentHash = "PelroraHashContent.json";
        public const string TAIExecution = "TAIExecution.cache";
        public const string TAIProxyOutput = "TAIProxyOutput.json";
        public const string RingDataClassFileName = "RingDataClass.cache";
        public const string VersionPolicyFileName = "VersionPolicy.cache";
        public const string NonVersionPolicyFileName = "NonVersionPolicy.cache";

        //Persisted Succeeded Non version policy settings path of IXVEVO Insights and IXVEVO Analytics
        public const string PersistedTMComSucFileName = "TMVerNonVerOutput.cache";
        public const string PersistedTAComSucFileName = "TAVerNonVerOutput.cache";
        public const string PersistedPluginPkgComSucFileName = "PluginPkgVerNonVerOutput.cache";

        // Persisted registry versions
        public const string PersistedTMRegVersion = "TMRegVersion.cache";
        public const string PersistedTARegVersion = "TARegVersion.cache";
        public const string PersistedPluginPkgRegVersion = "PluginPkgRegVersion.cache";

        public static string MANIFEST_LOCAL_FILE_FULLNAME
        {
            get
            {
                // The manifest is expected beside the running assembly: for an assembly loaded
                // from C:\X\TAInstaller.exe this yields C:\X\manifest.json.
                // MANIFEST_LOCAL_FILE_NAME is a mutable static, so reassigning it changes the
                // result.
                return Path.Combine(Path.GetDirectoryName(TAInstallerExecutingFullName), MANIFEST_LOCAL_FILE_NAME);
            }
        }

        // SECTION: Folders
        public static string CMD_EXE = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.System), "\\cmd.exe ");
        public static string APPLICATIONDATA = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        public static string PROGRAMFILEX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        /// <summary>
        /// Returns the MellaDor key without the Wow6432Node segment.
        /// </summary>
        public static string DAAS_REGISTRY_PATH { get { return REGISTRY_SUBKEY_32BITS; } }

        // policy reg path 64BIT
        public static string MellaDorPolicyRegistryPath { get { return POLICY_REGISTRY_SUBKEY_64BITS; } }
        // policy reg path 64BIT
        public static string MellaDorPolicyRegPath64 { get { return POLICY_REGISTRY_SUBKEY_64BITS; } }

        /// <summary>
        /// Shared working folder under ProgramData. Many getters combine file names onto it on each
        /// access, so reassigning it at run time redirects them. The static fields
        /// CATALOG_BASE_PATH, CATALOG_Temp_PATH, PINSET_FOLDER, DATA_BIN_PATH and CACHED_PPV_PATH
        /// keep the value captured at initialization. It must stay below APPLICATIONDATA, or it
        /// would combine a null value.
        /// </summary>
        public static string TAINSTALLER_LOGFOLDER_TEMP = Path.Combine(APPLICATIONDATA, "IXVEVO", "TAInstaller");

        // TAinstaller process Id path
        public static string TAIProcessIDPath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, TAIProcessID); } }

        /// <summary>
        /// Declared after its use in TAIProcessIDPath, which works because it is const.
        /// </summary>
        public const string TAIProcessID = "tempprocess.info";

        // TAInstaller Execution Path
        public static string TAIExecutionPath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, TAIExecution); } }
        /// <summary>
        /// Grace-day cache files sit in the working folder, one per product. The plugin-package one
        /// is PluginPkgGraceFilePath near the end.
        /// </summary>
        public static string TAGraceFilePath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, TAGraceDaysFileName); } }
        public static string TMGraceFilePath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, TMGraceDaysFileName); } }

        /// <summary>
        /// Captured once at initialization, so these three do not follow later changes to
        /// TAINSTALLER_LOGFOLDER_TEMP.
        /// </summary>
        public static string CATALOG_BASE_PATH = Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, "Catalogs");
        public static string CATALOG_UPDATES_DIR = Path.Combine(APPLICATIONDATA, "IXVEVO", "ExternalApps", "CatalogUpdates");
        public static string CATALOG_Temp_PATH = Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, "Temp_ExternalBinaries");

        // DaaS MSI path
        public static string DaaSSetupLocalPath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, GetTmMsiInstallerName()); } }
        public static string ServiceBackupPath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, "_backup"); } }
        /// <summary>
        /// Yields SOFTWARE\Policies\MellaDor\HPPelroRa\GPO.
        /// </summary>
        public static string PelroRaAppGPOPolicyPath { get { return Path.Combine(MellaDorPolicyRegistryPath, PELRORA_APPLICATION_NAME, "GPO"); } }

        // DaaS EXE path
        public static string DaaSEXESetupLocalPath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, DaaSInstallerExeName); } }
        public static string DaaSSetupSignLocalPath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, DaaSInstallerExeSign); } }

        /// <summary>
        /// One list instance is shared by the whole process; readonly fixes only the reference, so
        /// an item added by any caller is seen by all callers.
        /// </summary>
        public static readonly List<string> OldTaskSchedulerEntries = new List<string>
        {
            "PelroRaUpdater",
            "MSIPelroRaUpdater",
            "PelroRaUpdaterTask",
            "PelroRaDelayedInstaller",
            "PelroRaReporterTask"
        };

        public static string TAIProxyOutputPath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, TAIProxyOutput); } }
        // TAClient proxy output JSON path
        public static string TACProxyOutputPath { get { return Path.Combine(APPLICATIONDATA, "IXVEVO", APPLICATION_NAME_LONG, "TACProxyOutput.json"); } }
        // TMClient proxy output JSON path
        public static string TMProxyOutputPath { get { return Path.Combine(APPLICATIONDATA, MellaDorName, DAAS_APPLICATION_NAME, "TMProxyOutput.json"); } }


        // SECTION: MSI Update Codes
        public const string TMMSIUpgradeCode = @"{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}";
        public const string TAMSIUpgradeCode = @"{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}";
        public const string VCRedistUpgradeCode = @"{65E5BD06-6392-3027-8C26-853107D3CF1A}";

        // SECTION: Process and Services
        private const string TAC_MSI = "HPInsightsAnalytics.msi";
        private const string TM_MSI = "HPInsights.msi";
        private const string Old_TAC_MSI = "HPTouchpointAnalyticsClient.msi";
        private const string Old_TM_MSI = "HPPelroRa.msi";

        private const string NameChangesLastOldSupportedVersion_TA = "4.2.1696.0";
        private const string NameChangesLastOldSupportedVersion_TM = "4.23.278";

        /// <summary>
        /// Case-sensitive substring test, so a full path ending in either TA MSI name matches, as
        /// does a longer name containing one. A null value throws NullReferenceException instead of
        /// returning false.
        /// </summary>
        public static bool ContainsTaMsiInstallerName(string value)
        {
            return (value.Contains(TAC_MSI) || value.Contains(Old_TAC_MSI));
        }

        /// <summary>
        /// Exact, case-sensitive equality, so only a bare file name matches, never a path. A null
        /// value throws NullReferenceException.
        /// </summary>
        public static bool EqualsTaMsiInstallerName(string value)
        {
            return (value.Equals(TAC_MSI) || value.Equals(Old_TAC_MSI));
        }

        public static string GetTaMsiInstallerName(string version = null)
        {
            try
            {
                if (version == null)
                {
                    return TAC_MSI;
                }

                var lastSupportedVersion = TAIConfig.GetInstance().ReadString("NameChanges.lastSupportedTAVersion")
                                                ?? NameChangesLastOldSupportedVersion_TA;

                // Numeric comparison, part by part, when both strings parse as versions; otherwise
                // a culture-sensitive string comparison. Example: "4.2.1696.0" against "4.2.1700.0"
                // gives 1696 < 1700, so the first is older. A version equal to the cut-off also
                // takes the old name.
                if (CompareVersionStrings(version, lastSupportedVersion) <= 0)
                {
                    return Old_TAC_MSI;
                }

                return TAC_MSI;
            }
            catch (Exception e)
            {
                Log.Error("Exception while getting TA Installer MSI Version " + e.Message);
            }
            return TAC_MSI;
        }
        public static string GetTmMsiInstallerName(string version = null)
        {
            try
            {
                if (version == null)
                {
                    return TM_MSI;
                }

                var lastSupportedVersion = TAIConfig.GetInstance().ReadString("NameChanges.lastSupportedTMVersion")
                                                ?? NameChangesLastOldSupportedVersion_TM;

                // Same comparison as in the TA method. A version equal to the cut-off still
                // maps to the old file name.
                if (CompareVersionStrings(version, lastSupportedVersion) <= 0)
                {
                    return Old_TM_MSI;
                }

                return TM_MSI;
            }
            catch (Exception e)
            {
                Log.Error("Exception while getting TM Installer MSI Version " + e.Message);
            }
            return TM_MSI;
        }

        /// <summary>
        /// Version.TryParse accepts two to four numeric parts. If either string fails, such as
        /// "10.0-x", the text comparison orders character by character, so "10.0-x" comes before
        /// "9.0" and counts as older. A negative result means a is earlier; callers screen out a
        /// null a before calling.
        /// </summary>
        private static int CompareVersionStrings(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
            {
                return va.CompareTo(vb);
            }
            return a.CompareTo(b);
        }

        // Processes Time-outs
        public static int TACLIENT_PROCESS_WAIT_MIN = 3600000;
        public const int PROCESSWAIT_MILLISECONDS = 30000;
        public const int PROCESSWAIT_SHORT_MILLISECONDS = 5000;

        /// <summary>
        /// These match the Win32 ShowWindow command values for hiding and for showing a window.
        /// </summary>
        public const int SW_HIDE = 0;
        public const int SW_SHOW = 5;

        // Miscellaneous
        public const int TRY_REMOVE_PROGRAMFILES = 5;
        public const int TRY_REMOVE_PROGRAMFILES_WAIT_MILLISECONDS = 5000;

        public const string TMAppDisplayName = "IXVEVO Insights Agent";

        // TAIConfig.json
        public const string TAIConfigFilename = "taiconfig.json";
        public const string TAIConfigHeaderLeafMetaName = "taiconfig-headerinfo-v1";
        public const string TMRepairCriticalFilesListKey = "repairCondition.criticalFiles";
        public const string TouchpointGpuInfoProcessName = "TouchpointGpuInfo";

        public const String MSISetup = "HPPelroRa";
        public const String VCRedistPath = @"C:\PROG\external\MSVCRedistributable\VS2019";
        public const String LHAGENTMSI = "LHAgent.msi";
        public const String MinTMVCRdistVER = "14.0.24211.0";
        public const String VCRdistName = "mfc140u.dll";
        public const String TMVCRedistURL = "https://downloads.vendor.example/master/windows/hptpsmarthealth/latest/VC_redist.x86.exe";

        public const int MAX_DEVICE_POLICY_SIZE = 5242880;
        public const string DotnetFrameworkPath = @"C:\PROG\external\MicrosoftDotNetFramework\";
        public const String TMRegistryLocation = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
        public const String MsiExecExe = "msiexec.exe";

        //new constants added for TA constant file refactoring for DaaS R11.3
        public const string TA_APP_SHORT_NAME = "TouchpointAnalyticsClient";
        public const string TM_APP_SHORT_NAME = "Techpluse";
        public const string TM_APP_TRAY_NAME = "HPTouchpointManagerTray";
        public const string SERVICE_NAME = "HPTouchpointAnalyticsService";
        public const string TAMSI_SERVICE_NAME = "HpTouchpointAnalyticsService";
        public const string TM_SERVICE_NAME = "hpLHAgent";
        public const string TM_TRAY_NAME = "HPTouchpointManagerTray";
        /// <summary>
        /// Starts as an empty string. As a mutable static, it holds whatever was last assigned in
        /// the process.
        /// </summary>
        public static string EXECUTION_UUID = "";
        /// <summary>
        /// The first format gives fourteen digits from year to second, with hours in 24-hour form.
        /// The grace format keeps only the eight-digit day.
        /// </summary>
        public const string EXECUTION_DATETIME_FORMAT = "yyyyMMddHHmmss";
        public const string GRACE_DATETIME_FORMAT = "yyyyMMdd";
        /// <summary>
        /// The Global\ prefix puts a named kernel object in the global namespace, where it is
        /// visible across all sessions on the machine.
        /// </summary>
        public static String GLOBAL_MUTEX_UUID = @"Global\{A8F2D5BC-748A-4B85-8995-90CBDC29CDC9}";
        public static string TM_AGENT_PATH = System.IO.Path.Combine(APPLICATIONDATA, "MellaDor", "IXVEVO Touchpoint Manager", "Agent");

        public static string TACLIENT_ACTIVEHEALTH_FILE_NAME = "ActiveHealth.exe";
        public static string TACLIENT_DEPENDENCIES_PRODUCT_CODE = "{71A42BEF-F706-4DEB-881A-4CF51EE889BC}";
        public static string TACLIENT_DEPENDENCIES_FILE_NAME = "HPInsightsAnalyticsDependencies.msi";

        private const string ProgramFiles86EnvVariable = "ProgramFiles(x86)";
        private const string ProgramFilesEnvVariable = "ProgramFiles";
        /// <summary>
        /// Uses the ProgramFiles field captured at initialization. TACServicePath instead picks a
        /// folder by OS bitness on each access, so the two can name different Program Files
        /// folders, depending on the process bitness.
        /// </summary>
        public static string ProgramFilesTacPath
        {
            get
            {
                return Path.Combine(ProgramFiles, "IXVEVO", APPLICATION_NAME_LONG);
            }
        }

        public static string TACServicePath
        {
            get
            {
                String regKey = string.Empty;
                // On a 64-bit OS this chooses ProgramFilesX86, otherwise ProgramFiles. It then
                // appends IXVEVO, the long application name and SERVICE_FILE_NAME, a static
                // declared further down but read only when the getter runs.
                return Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles), "IXVEVO", APPLICATION_NAME_LONG, SERVICE_FILE_NAME);

            }
        }

        public static string TMServicePath
        {
            get
            {
                String regKey = string.Empty;
                // Always ProgramFilesX86, whatever the OS bitness, giving ...\MellaDor\IXVEVO
                // Touchpoint Manager\Agent\LHAgent.exe.
                regKey = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

                return Path.Combine(regKey, MellaDorName, DAAS_APPLICATION_NAME, "Agent", TM_SERVICE_FILE_NAME);
            }
        }

        public static string TMTrayPath
        {
            get
            {
                String regKey = string.Empty;
                // Same base as TMServicePath, ending in the tray executable name instead.
                regKey = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

                return Path.Combine(regKey, MellaDorName, DAAS_APPLICATION_NAME, "Agent", TM_TRAY_FILE_NAME);
            }
        }

        // R11.3 TAClient TMClient Service file paths
        public static string SERVICE_FILE_NAME = "TouchpointAnalyticsClientService.exe";
        public static string TMToolsFolder
        {
            get
            {
                // PROGRAMFILEX86 was captured at initialization, so the TM folder getters share
                // one fixed base, unlike the getters that call GetFolderPath themselves.
                return Path.Combine(PROGRAMFILEX86, MellaDorName, DAAS_APPLICATION_NAME, "Tools");
            }
        }

        /// <summary>
        /// Being const, this is usable by the getters and static initializers declared above it.
        /// </summary>
        private const string MellaDorName = "MellaDor";
        public static string TMAgentFolder
        {
            get
            {
                return Path.Combine(PROGRAMFILEX86, MellaDorName, DAAS_APPLICATION_NAME, "Agent");
            }
        }
        public static string TMProviderFolder { get { return Path.Combine(PROGRAMFILEX86, MellaDorName, DAAS_APPLICATION_NAME, "Providers"); } }

        public static string TM_SERVICE_FILE_NAME = "LHAgent.exe";
        public static string WATCHDOG_SERVICE_FILE_NAME = "WatchDogService.exe";
        public static string TM_TRAY_FILE_NAME = "HPTouchpointManagerTray.exe";


        //Updated for R11.4
        // TA Installer path in Program Files x86
        public static string Programfilesx86TaiToolsPath { get { return Path.Combine(PROGRAMFILEX86, MellaDorName, DAAS_APPLICATION_NAME, "Tools", TAInstallerExeName); } }

        public static string TMAgentPath
        {
            get { return Path.Combine(PROGRAMFILEX86, MellaDorName, DAAS_APPLICATION_NAME, "Agent", TM_SERVICE_FILE_NAME); }
        }

        public static string WatchDogPath
        {
            get { return Path.Combine(PROGRAMFILEX86, MellaDorName, DAAS_APPLICATION_NAME, "Tools", WATCHDOG_SERVICE_FILE_NAME); }
        }

        // SECTION: Registry Paths
        public static string UninstallLocation { get { return "Software\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Uninstall"; } }
        public static string UninstallLocation32 { get { return "Software\\\\WOW6432Node\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Uninstall"; } }
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE, this is the standard key under which Windows keeps each
        /// service's configuration.
        /// </summary>
        public static string ServiceRegistryPath { get { return "SYSTEM\\CurrentControlSet\\Services"; } }

        public static string MFDStatusRegKey { get { return "MFDStatus"; } }
        public static string ForceRepairStatusRegKey { get { return "ForceStatus"; } } // TPCore ForceRepairStatus Key

        public static string TMUpgradeCode { get { return "{24CB35EB-F445-4061-8C3A-67D5631996C5}"; } }

        public static string TAInstallerExecutingFullName
        {
            get
            {

                // The file location of the assembly holding this code.
                // MANIFEST_LOCAL_FILE_FULLNAME derives its folder from it.
                return Assembly.GetExecutingAssembly().Location;
            }
        }

        public static Version TAInstallerExecutingVersion
        {
            get
            {
                // Comes from the assembly identity metadata, not from the file's version resource.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public static string TAInstallerExeMSMPath
        {
            get
            {
                // The same folder as TAIMSMPATH plus TAInstallerExeName. Both choose
                // ProgramFilesX86 on a 64-bit OS.
                return Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles),
                                    "IXVEVO", "IXVEVO Touchpoint Analytics Client Installer", TAInstallerExeName);
            }
        }


        //smarthealthppath
        private static string _tai_reg_env;

        public static string SmartHealthExePath
        {
            get
            {

                // On a 64-bit OS this picks ProgramFiles, the opposite choice from TACServicePath.
                string programFilesPath = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.ProgramFilesX86);
                string exePath = @"" + Path.Combine(programFilesPath, @"IXVEVO", @"IXVEVO PelroRa SmartHealth", @"hptpsmarthealth.exe");
                // hptpsmarthealth.exe is preferred. If it is missing, the hpsvcsscan.exe path in
                // the same folder is returned without checking that it exists.
                if (File.Exists(exePath))
                    return exePath;
                return Path.Combine(programFilesPath, @"IXVEVO", @"IXVEVO PelroRa SmartHealth", @"hpsvcsscan.exe");

            }
        }

        public static string SmartHealthFolderPath
        {
            get
            {

                string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // A fixed ProgramData folder; nothing checks or creates it.
                return Path.Combine(programDataPath, @"IXVEVO", @"IXVEVO PelroRa SmartHealth");

            }
        }

        //added for TAR 11.5 verison technical fix , to get TPCorePath
        public static string TPCoreExePath
        {
            get
            {
                String regKey = string.Empty;
                // Candidates are tried in order: TPCore.exe in the SmartHealth folder, then the
                // lookups for the scanner service and the core service by registry view, then the
                // two InfUtils lookups. The first candidate that exists on disk is returned.
                regKey = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.ProgramFilesX86);

                string sampleEXEPath = Path.Combine(regKey, @"IXVEVO", @"IXVEVO PelroRa SmartHealth", @"TPCore.exe");
                if (File.Exists(sampleEXEPath))
                    return sampleEXEPath;
                else
                {
                    // The registry view matches the OS bitness and is passed to both ProcessInfo
                    // lookups.
                    var regView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                    //try new way
                    sampleEXEPath = ProcessInfo.GetExecutablePathForService(SERVICESSCAN_SERVICENAME, regView); //scanner service
                    if (File.Exists(sampleEXEPath))
                        return sampleEXEPath;
                    sampleEXEPath = ProcessInfo.GetExecutablePathForService(TPCORE_SERVICENAME, regView);
                    if (File.Exists(sampleEXEPath))
                        return sampleEXEPath;
                    //try old way
                    sampleEXEPath = InfUtils.GetServicePath(TPCORE_SERVICENAME);
                    if (File.Exists(sampleEXEPath))
                        return sampleEXEPath;
                    //try another old way
                    sampleEXEPath = InfUtils.GetServicePath(SERVICESSCAN_SERVICENAME); //scanner service
                    // The last candidate is returned without a File.Exists check, so the caller
                    // may receive a path that does not exist.
                    return sampleEXEPath;
                }
            }
        }

        public static string TAIMSMPATH
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles),
                                    "IXVEVO", "IXVEVO Touchpoint Analytics Client Installer");
            }
        }

        public const string TMAppName = "TM-Client";

        public const string TAAppName = "TA-Client";

        public const string PluginsPkgName = "Plugin-Package";

        public static string DeployerFusionName { get { return "Fusion"; } }

        public static string DeployerTPMName { get { return "TPM"; } }



        /// <summary>
        /// Mutable statics, read on each access by DaaSEXESetupLocalPath and
        /// DaaSSetupSignLocalPath.
        /// </summary>
        public static String DaaSInstallerExeName = "setup.exe";
        public static String DaaSInstallerExeSign = "setup.exe.hpsign";

        #region MRU Constants to get Stored File paths

        private static string _ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static string _MRUFolderPath = "\\IXVEVO\\TAInstaller\\MRU";

        public static string MRUFolderPath
        {
            get
            {
                // Uses plain concatenation because _MRUFolderPath starts with a backslash;
                // Path.Combine would treat it as rooted and drop the ProgramData part. Format with
                // no arguments returns the text unchanged unless it contains braces. Each access
                // creates the folder when it is missing.
                var dirPath = string.Format(_ProgramDataPath + _MRUFolderPath);
                if (!CommonHelperLibrary.Utils.FileSystemUtils.DirectoryExist(dirPath))
                {
                    CommonHelperLibrary.Utils.FileSystemUtils.CreateDirectory(dirPath);
                }


                return dirPath;
            }
        }

        public static string CheckTAInstallerLatestVersion
        {
            get
            {
                // Each of these getters returns a fixed bare file name with no folder.
                // StartDownloadCASLDependency is the one name without the MRU suffix.
                return "CheckTAInstallerLatestVersionMRU.xml";
            }
        }
        public static string DownloadVersionCatalog
        {
            get
            {
                return "DownloadVersionCatalogMRU.xml";
            }
        }

        public static string DownloadTAIConfig
        {
            get
            {
                return "DownloadTAIConfigMRU.xml";
            }
        }
        public static string DownloadPelroRaConfig
        {
            get
            {
                return "DownloadPelroRaConfigMRU.xml";
            }
        }

        public static string CatalogFromUrlFile
        {
            get
            {
                return "CatalogFromUrlFileMRU.xml";
            }
        }
        public static string SelfUpdate
        {
            get
            {
                return "SelfUpdateMRU.xml";
            }
        }
        public static string VersionManager
        {
            get
            {
                return "VersionManagerMRU.xml";
            }
        }
        public static string InstallFirstVersionManifestCatalogFiles
        {
            get
            {
                return "InstallFirstVersionManifestCatalogFilesMRU.xml";
            }
        }
        public static string StartDownloadCASLDependency
        {
            get
            {
                return "StartDownloadCASLDependency.xml";
            }
        }
        public static string UpdateCurrentVersionCriticalDependency
        {
            get
            {
                return "UpdateCurrentVersionCriticalDependencyMRU.xml";
            }
        }
        public static string UpdateCurrentVersionLastChangedFiles
        {
            get
            {
                return "UpdateCurrentVersionLastChangedFilesMRU.xml";
            }
        }
        public static string StartDownloadCatalog
        {
            get
            {
                return "StartDownloadCatalogMRU.xml";
            }
        }

        public static string CertPinningPinset
        {
            get
            {
                return "CertPinningPinsetMRU.xml";
            }
        }

        public static string TMDependency
        {
            get
            {
                return "TMDependencyMRU.xml";
            }
        }

        #endregion

        public static String GetTAIRegEnv
        {
            get
            {
                // Only a non-empty result is cached. While the machine-level TAINSTALLER_ENV is
                // unset, every access reads the environment again and returns null.
                if (String.IsNullOrEmpty(_tai_reg_env))
                {
                    _tai_reg_env = Environment.GetEnvironmentVariable("TAINSTALLER_ENV", EnvironmentVariableTarget.Machine);
                }

                return _tai_reg_env;
            }
        }

        public static readonly string PINSET_FOLDER = Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, "CertConfig");

        // Cert Pinning Pinset constants
        public static String TACertConfigFolder
        {
            get
            {
                return Path.Combine(APPLICATIONDATA,
                                    "IXVEVO",
                                    APPLICATION_NAME_LONG,
                                    "CertConfig");
            }
        }
        /// <summary>
        /// The environment fills both {0} slots and the pinset name fills {1}.
        /// </summary>
        private static readonly string BASE_PINSET_URL = "https://downloads.vendor.example/{0}/microsoft/{1}-{0}-pinset.json";
        public static string GetPinsetEnvironment()
        {
            string pinsetEnv;
            if (!String.IsNullOrEmpty(GetTAIRegEnv))
            {
                // Matching ignores case: "Stable" maps to master, "STAGING" to staging, and any
                // other non-empty value, such as "dev", to production. An unset variable also
                // gives production. Each call writes one log line.
                switch (GetTAIRegEnv.ToLower())
                {
                    case "stable":
                        pinsetEnv = "master";
                        break;
                    case "staging":
                        pinsetEnv = "staging";
                        break;
                    default:
                        pinsetEnv = "production";
                        break;
                }

                Log.Info("Getting pinset for [" + GetTAIRegEnv + "] environment : " + pinsetEnv);
            }
            else
            {
                pinsetEnv = "production";
                Log.Info("Getting pinset for [default] environment : " + pinsetEnv);
            }
            return pinsetEnv;
        }

        public static string RootPinset { get { return "root"; } }
        public static string RootPinsetURL
        {
            get
            {
                var environment = GetPinsetEnvironment();
                // Each access calls GetPinsetEnvironment, so it logs again. For the staging
                // environment the file part becomes root-staging-pinset.json.
                return String.Format(BASE_PINSET_URL, environment, RootPinset);
            }
        }
        /// <summary>
        /// The local file name carries no environment, so pinsets downloaded for different
        /// environments are saved under the same name.
        /// </summary>
        public static readonly string ROOT_PINSET_FILENAME = "root-pinset.json";


        public static string LeafPinset { get { return "leaf"; } }
        public static string LeafPinsetURL
        {
            get
            {
                var environment = GetPinsetEnvironment();
                // Built the same way as RootPinsetURL, with leaf in the {1} slot, giving
                // leaf-staging-pinset.json for staging.
                return String.Format(BASE_PINSET_URL, environment, LeafPinset);
            }
        }
        public static readonly string LEAF_PINSET_FILENAME = "leaf-pinset.json";

        public static string TAIConfigHeaderURL
        {
            get
            {
                var url = TAInstaller.Model.Manifest.GetEmbeddedManifest().InstallerLatestVersionUrl;
                // Replace is case-sensitive and changes every occurrence. A manifest address
                // ending in /latestversion/TAInstaller.exe becomes /latestconfig/taiconfig.json.
                // Text without those pieces passes through unchanged.
                url = url.Replace("latestversion", "latestconfig");
                url = url.Replace("TAInstaller.exe", TAIConfigFilename);
                Log.Info("TAIConfigHeaderURL url : " + url);
                return url;
            }
        }

        public static string DATA_BIN_URL
        {
            get
            {
                var url = TAInstaller.Model.Manifest.GetEmbeddedManifest().InstallerLatestVersionUrl;
                // Drops the whole latestversion segment, so /x/latestversion/TAInstaller.exe
                // becomes /x/data.bin.
                url = url.Replace("/latestversion/", "/");
                url = url.Replace("TAInstaller.exe", "data.bin");
                Log.Info("data.bin url : " + url);
                return url;
            }
        }

        public static string DATA_BIN_PATH = Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, "Data_Bin", "data.bin");

        // TM Shutdown Edits Removing Leftover Files to avoid .cachefiles not deleted on fail error

        public static List<string> LIST_TM_FILES_TO_DELETE
        {
            get
            {
                // A new list is built on each access, so a caller can change its copy without
                // affecting others. The files sit in the TM agent folder under ProgramData.
                return new List<string>()
                {
                    Path.Combine(TM_AGENT_PATH, "cloud_queue_up_v1.bin"),
                    Path.Combine(TM_AGENT_PATH, "cloud_queue_iot_up_v1.bin"),
                    Path.Combine(TM_AGENT_PATH, "cloud_queue_job_iot_up_v1.bin"),
                };
            }
        }

        // Cached File paths for PPV.json

        public static string CACHED_PPV_PATH = Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, "ppv.json");
        /// <summary>
        /// CACHED_PPV_PATH spells ppv.json with its own literal, so changing this constant does not
        /// move that path.
        /// </summary>
        public const string PluginPkgVersionFilename = "ppv.json";
        public const string PluginPkgGraceDaysFileName = "pluginpkggracedays.cache";

        public static string PluginPkgGraceFilePath { get { return Path.Combine(TAINSTALLER_LOGFOLDER_TEMP, PluginPkgGraceDaysFileName); } }
        //Pub keys
        public static string INSTALLER_PUBLIC_KEY = "<RSAKeyValue><Modulus>+bRhM1tpkg1w/Pk0PEha+n+k8MUcI1xfCQ5SgG5vEZOZ5Sr1BPkt8QEpNRF0mHBYZ3zJDuNkXHpzbU3ofDM1ZUGJnXW2si9JNLg2YlWHgpmpTQaiSRvmxrctT6eU/h+FKrpCgZP113uPHqv98W+t1zlxhVVQD9rKntD4EW6t10U=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The public key is in the XML RSAKeyValue form that RSA.FromXmlString accepts. As a
        /// mutable static, reassigning it changes what any code reading it receives.
        /// </summary>
        public static string CLIENT_PUBLIC_KEY = "<RSAKeyValue><Modulus>tYFP0GoAjXvNYK3Cx8HZcxP23FMNkdx6WK5HczXoFq1w25/6GjVeIQW9zshJftyCgA5HFO4j8zPhQX9ufFoE7dtrzA9n01P6oQdEfeyzYiaKGqq1dkNFm8cmb1y2BgG/nQ5NU+XQ/YkGQhbGfF7TvbfptJ6AAAFPrCwC4HZjfPU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static string DAASCLIENT_PUBLIC_KEY = "<RSAKeyValue><Modulus>q9vXGsCWAnec0YXT8JDRYwz5WHzpzxv2gJ0ySyjNqhWJR897QbhkIfhmbchbai5X3V5Iev4ufWN97DIESzgGyc69ws8PvX5l3Kjaaq4VPcnCJ8roJhNdv+XjB/0CUogwwRvIz7pvp7g6CiQLinPFFtAqGi6+kTfbDA+vnxheTM0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public enum CONFIGURATION_TYPE
        {
            DEBUG,
            RELEASE
        }

        /// <summary>
        /// Defaults to RELEASE, and nothing in this class switches it.
        /// </summary>
        public static CONFIGURATION_TYPE CURRENT_CONFIGURATION = CONFIGURATION_TYPE.RELEASE;

        //delete 'Newtonsoft.Json.dll' in upgrade
        public static string FILE_TO_DELETE1 = "Newtonsoft.Json.dll";

    }
}
