/*
 * Provides the shared repair flow for installed Windows services. A public entry point checks a
 * config toggle and calls RepairService. RepairService reads the service's sc config result and
 * decides whether repair is needed. It then calls the subclass's PerformRepair, re-reads the state
 * and writes the outcome to the Windows event log. GetServiceStatus records a mark-for-deletion
 * result through MFDStateHelper, which RepairService later reads or clears. Other helpers launch a
 * hidden process with an optional wait, detect an open Services console through WMI, collect
 * installer paths from configuration, and copy files into or clear uniquely named temp folders.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using CommonHelperLibrary.Utils;
using TAInstaller.Helpers;
using Task = System.Threading.Tasks.Task;

namespace TAInstaller.Util.Recovery
{
    internal abstract class AbsRecoveryMechanism
    {
        /// <summary>
        /// One helper shared by every instance, created in the static constructor and used by
        /// GetServiceStatus for the sc config query.
        /// </summary>
        private static readonly ServiceControlHelper _scHelper = null;
        /// <summary>
        /// Timeouts kept for subclasses to pass to RunProcess, which converts them to whole
        /// milliseconds: thirty minutes becomes 1,800,000 and one second becomes 1000.
        /// </summary>
        protected static readonly TimeSpan MsiExecTimeout = TimeSpan.FromMinutes(30);
        protected static readonly TimeSpan ExeTimeoutInMS = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Built once from the system folder, so it points to the cmd.exe of the running Windows
        /// install.
        /// </summary>
        protected static readonly FileInfo CmdFileInfo = null;
        protected readonly TAIConfig Config;
        public const string IgnoreTempDelete = "--ignoreTempDelete";

        static AbsRecoveryMechanism()
        {
            _scHelper = new ServiceControlHelper();

            CmdFileInfo = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"));
        }

        protected AbsRecoveryMechanism()
        {
            // Holds the configuration singleton that the subclasses' toggle properties read.
            Config = TAIConfig.GetInstance();
        }

        /// <summary>
        /// Returns false without checking anything when the toggle is off. Otherwise it repairs
        /// with the mark-for-deletion check on, which only adds an event log entry before the usual
        /// status-based decision.
        /// </summary>
        public bool RepairServiceFromMfdState(Enums.MFDSource service)
        {
            if (MfdRepairEnable)
            {
                Log.Info($"'{service}' call for mfd repair, if service is in Mfd state.");
                return RepairService(service, true);
            }
            else
            {
                Log.Info($"Not checking for '{service}' mfd repair; toggle is off");
            }

            return false;
        }

        /// <summary>
        /// Skips the mark-for-deletion check, but RepairService still decides by current status, so
        /// a service whose sc config result is Sucess is not repaired even here.
        /// </summary>
        public bool ForceRepairService(Enums.MFDSource service)
        {
            if (MfdRepairEnable)
            {
                Log.Info($"'{service}' call for force repair");
                return RepairService(service, false);
            }
            else
            {
                Log.Info($"No repair for '{service}' ; toggle is off");
            }

            return false;
        }

        /// <summary>
        /// Asks WMI for the command line of every mmc.exe process and reports true when any
        /// contains "services.msc", compared in lower case. It stops at the first match, and any
        /// query failure is logged and yields false.
        /// </summary>
        public bool GetServiceConsoleRunning()
        {
            bool serviceConsoleRunning = false;
            string query = "Select CommandLine From Win32_Process Where name = 'mmc.exe'";
            try
            {
                ManagementObjectCollection collection = new ManagementObjectSearcher(query).Get();
                Log.Info($"Number of mmc.exe process running :: {collection?.Count ?? 0}");
                if (collection?.Count > 0)
                {
                    foreach (ManagementBaseObject mo in collection)
                    {
                        // The null-conditional chain makes a process with no readable command line
                        // count as false instead of throwing.
                        serviceConsoleRunning = mo?.GetPropertyValue("CommandLine")?.ToString()?.ToLower().Contains("services.msc") ?? false;
                        Log.Info($"Service mmc is running status :: {serviceConsoleRunning}");
                        if (serviceConsoleRunning)
                        { break; }
                    }
                }
            }
            catch (ManagementException exception)
            {
                Log.Error("Exception while getting MMC processes;" + exception.Message);
            }
            catch (Exception exception)
            {
                Log.Error("Exception while getting Service console Manager status " + exception.Message);
            }

            return serviceConsoleRunning;

        }
        /// <summary>
        /// Returns null when the file info is null or the file is missing, so callers can tell "not
        /// run" apart from an exit code.
        /// </summary>
        protected int? RunProcess(FileInfo exeFileInfo, string args, TimeSpan timeout)
        {
            int? exitCode = null;
            if (null == exeFileInfo) { Log.Warning($"Null value for 'exeFileInfo'"); return exitCode; }
            if (!exeFileInfo.Exists) { Log.Warning($"File not found at path :: {exeFileInfo.FullName}"); return exitCode; }

            // Exceptions from starting the process are not caught here and reach the caller.
            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = exeFileInfo.FullName,
                Arguments = args,
                UseShellExecute = false,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });


            // WaitForExit returns after the timeout even if the process is still running; ExitCode
            // is only read once the process has exited, otherwise the result stays null.
            if (timeout.TotalMilliseconds > 0)
            {
                exitCode = process.WaitForExit(Convert.ToInt32(timeout.TotalMilliseconds)) ? process.ExitCode : (int?)null;
                Log.Info("Repair command has been completed. exitcode is " +  exitCode);
            }
            else
            {
                // A zero or negative timeout means fire-and-forget: Success is reported without
                // waiting for the process.
                exitCode = (int)ExitCodes.Success;
                Log.Info($"Will not wait for process to exit {exeFileInfo}, returning ExitCode :: {exitCode}");
            }

            return exitCode;
        }

        protected abstract Enums.InstallerType InstallerType { get; }

        protected abstract bool MfdRepairEnable { get; }

        protected abstract bool RepairOnFileMissingEnable { get; }

        public abstract bool ForceRepairIfFileMissing(Enums.MFDSource service);

        protected abstract bool PerformRepair(Enums.MFDSource service);

        /// <summary>
        /// Returns false for MFDSource.None, when no repair is needed, or when PerformRepair or the
        /// follow-up status query throws. Otherwise it returns PerformRepair's result.
        /// </summary>
        protected virtual bool RepairService(Enums.MFDSource service, bool checkMfdState)
        {
            bool repairRequired = true;
            if (service != Enums.MFDSource.None)
            {
                // Only the sc config result drives the decision here; the ServiceController status
                // in Item2 is not used.
                var serviceState = GetServiceStatus(service).Item1;

                // Check to repair by MFD state
                if (checkMfdState)
                {
                    bool inMfdState = MFDStateHelper.IsServiceinMFD(service);

                    // Either the stored registry flag or the current sc config result counts. The
                    // description suffix records which one, with "(registry)" taking precedence.
                    // This branch only writes an event and does not change whether repair runs.
                    if (inMfdState || serviceState ==  ServiceControlStatus.MarkForDeletion)
                    {
                        Log.Info($"'{service}' is in Mfd state, execute Repair.");

                        string description = "is in Mark for deletion state. ";
                        description += inMfdState ? "(registry)" : "(config)";

                        // Non-MSI installers get their own mark-for-deletion event code; every
                        // other installer type reports under RepairMSI.
                        WindowsEventCodes wec = InstallerType == Enums.InstallerType.NonMsi ?
                            WindowsEventCodes.NonMsi_ServiceMARKFORDELETION :
                            WindowsEventCodes.RepairMSI;

                        LogInEventViewer(description, wec, ServiceFactoryImpl.GetServiceContants(service));
                    }
                }
                else
                {
                    Log.Info($"Skip checking mfd state for '{service}', Current state :: {serviceState}");
                }

                // If status is not RUNNING, repair should be attempted
                if (serviceState == ServiceControlStatus.Sucess)
                {
                    repairRequired = false;
                    MFDStateHelper.ClearServiceMFD(service);
                    Log.Info($"'{service}' is in {serviceState}, No repair required.");
                }
                else if (serviceState == ServiceControlStatus.InvalidScQuery)
                {
                    repairRequired = false;
                    Log.Info($"[{serviceState}] found for '{service}', skip repair...!!");
                }
                else
                {
                    Log.Info($"'{service}' is in {serviceState}, execute Repair.");
                }

                if (repairRequired)
                {
                    try
                    {
                        Log.Info($"Execute repair for '{service}'");
                        bool repairSucceeded = PerformRepair(service);
                        // Status is read again after the repair so the log and event message show
                        // both the before and after states.
                        ServiceControlStatus newServiceState = GetServiceStatus(service).Item1;
                        string message = $"{service} repaired {(repairSucceeded? "successfully" : "failure")} from state {serviceState} to state {newServiceState}";
                        Log.Info(message);
                        LogInEventViewer(message, repairSucceeded ? WindowsEventCodes.Service_Repaired_Successfully : WindowsEventCodes.Service_Repair_Failure, ServiceFactoryImpl.GetServiceContants(service));

                        return repairSucceeded;
                    }
                    catch (Exception e)
                    {
                        Log.Warning($"Unable to repair '{service}' service.Error :: {e.Message}");
                    }
                }
            }
            else
            {
                Log.Info($"'{service}' not supported.");
            }

            return false;
        }

        /// <summary>
        /// Parent folder for the per-copy TAIUpdater_ folders created by DestinationPath and
        /// removed by ClearTaiUdaterTempFolders.
        /// </summary>
        protected virtual string TaUpdaterTempLocation
        {
            get { return Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "_temp"); }
        }

        /// <summary>
        /// Reads the "copyToTemp" list from config and resolves each entry to a lower-cased path.
        /// Entries that fail to resolve or come back blank are skipped, and a failed config read
        /// yields an empty list.
        /// </summary>
        protected virtual IEnumerable<string> TaInstallerSourceLocation()
        {
            var listTaInstallerFiles = new List<string>();
            try
            {
                var installerFiles = Config.ReadList<string>("copyToTemp") ?? new List<string>();
                foreach (var installerFile in installerFiles)
                {
                    try
                    {
                        var installerFilePath = EnumerableHelper.GetRelativeDirPath(installerFile);
                        if (!string.IsNullOrWhiteSpace(installerFilePath))
                        {
                            listTaInstallerFiles.Add(installerFilePath.ToLower());
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Info($"Unable to get relative path of {installerFile}.Error :: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Unable to TaInstaller source location from config.json. Error :: {ex.Message}");
            }

            return listTaInstallerFiles;
        }

        /// <summary>
        /// Copies the source file into a fresh unique folder under its original file name. On any
        /// exception it logs, sets destFileInfo to null and returns false.
        /// </summary>
        protected virtual bool CopyTaInstallerToTempFolder(string source, out FileInfo destFileInfo)
        {
            bool taCopySucceeded = false;
            string destination = string.Empty;
            try
            {
                destination = DestinationPath();
                FileSystemUtils taInstallerFileSystemUtils = new FileSystemUtils(source);
                taCopySucceeded = taInstallerFileSystemUtils.CopyTo(Path.Combine(destination, taInstallerFileSystemUtils.FileInfo.Name), out destFileInfo);
            }
            catch (Exception e)
            {
                Log.Info($"Unable to copy ta-updater to destination '{destination}', source '{source}'.Error :: {e.Message}");
                destFileInfo = null;
            }

            return taCopySucceeded;
        }

        protected virtual string DestinationPath()
        {
            // Guid.ToString() gives the hyphenated form without braces, so after the hyphens are
            // removed the name is "TAIUpdater_" followed by 32 hex digits. Each call yields a new
            // folder.
            string tempExecutablesFolder = $"TAIUpdater_" + Guid.NewGuid().ToString().Replace("{", "").Replace("}", "").Replace("-", "");
            return new FileInfo(Path.Combine(TaUpdaterTempLocation, tempExecutablesFolder)).FullName;
        }

        protected void LogInEventViewer(string message, WindowsEventCodes codes, ServiceConstants serviceType)
        {
            // Prefixes the text with the installer type and service name, for example "[NonMsi] ::
            // <ServiceName> is in Mark for deletion state. (registry)".
            message = $"[{InstallerType}] :: {serviceType.ServiceName} {message}";
            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, codes, "PelroRaUpdater", EventLogEntryType.Information, serviceType.EventLogSource);
        }

        /// <summary>
        /// Returns true when deletion is switched off, when the temp folder does not exist, or when
        /// the loop finishes, even if some folders could not be deleted. It returns false only when
        /// the folder listing itself throws.
        /// </summary>
        public virtual bool ClearTaiUdaterTempFolders()
        {
            DirectoryInfo tempFolderLocation = null; 
            try
            {
                if (Program.IgnoreTaiUpdaterTempDelete)
                {
                    Log.Info($"Ignore delete _temp\\TAIUpdater_*\\{Constants.TAInstallerExeName}, returing true");
                    return true;
                }

                tempFolderLocation = new DirectoryInfo(TaUpdaterTempLocation);

                if (!tempFolderLocation.Exists)
                {
                    Log.Info($"{tempFolderLocation} is not Exists, not required to clear temp taiupdater files.");
                    return true;
                }

                var manyTaiUpdaterTempFoldersAvailable = tempFolderLocation.GetDirectories("TAIUpdater_*") ?? new DirectoryInfo[0];
                Console.WriteLine($"'{manyTaiUpdaterTempFoldersAvailable.Count()}' Tai-Updater temp folder found.");

                foreach (var taiUpdaterTempFolder in manyTaiUpdaterTempFoldersAvailable)
                {
                    try
                    {
                        if (taiUpdaterTempFolder.Exists)
                        {
                            // Each folder is deleted on its own, so one locked folder does not
                            // stop the others from being removed.
                            taiUpdaterTempFolder.Delete(recursive: true);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Info($"Unable to delete '{taiUpdaterTempFolder?.FullName}'. '{e.Message}'");
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Info($"Error while deleting tai-updater temp files from '{tempFolderLocation}', {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns the sc config result paired with the controller status. They default to None and
        /// Stopped when the service is missing or the lookup throws. As side effects it stores the
        /// mark-for-deletion flag and writes an event whenever the service is not running or sc
        /// config is not Sucess, so a single repair can log that event twice.
        /// </summary>
        internal Tuple<ServiceControlStatus, ServiceControllerStatus> GetServiceStatus(Enums.MFDSource service)
        {
            ServiceControlStatus status = ServiceControlStatus.None;
            ServiceControllerStatus winStatus = ServiceControllerStatus.Stopped;
            try
            {
                ServiceConstants serviceConstants = ServiceFactoryImpl.GetServiceContants(service);

                ServiceController sc = new ServiceControlHelper().GetService(serviceConstants.ServiceName);
                // Refresh makes sure Status reflects the current state rather than a cached value.
                sc?.Refresh();
                if (sc != null)
                {
                    winStatus = sc.Status;
                    Log.Info($"'{serviceConstants.ServiceName}' service status :: '{sc.Status}'");
                }
                else
                {
                    Log.Info($"'{serviceConstants.ServiceName}' service status :: 'Not Found'");
                }

                // An sc config call setting the display name serves as a probe, and its result
                // classifies the service's state.
                status = _scHelper.ConfigService(serviceConstants.ServiceName, EnumerableHelper.ValueAt("DisplayName", serviceConstants.ServiceDisplayName));

                if (status == ServiceControlStatus.MarkForDeletion)
                {
                    MFDStateHelper.SetServiceinMFD(service);
                }

                Log.Info($"'{serviceConstants.ServiceName}' sc config status :: {status}");

                if (sc != null)
                {
                    if (sc.Status != ServiceControllerStatus.Running || status != ServiceControlStatus.Sucess)
                    {
                        var message = $"service {service} is in state: {sc.Status} and sc_result: {status}";
                        LogInEventViewer(message, WindowsEventCodes.RepairMSI, ServiceFactoryImpl.GetServiceContants(service));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error While fetching services..." + ex.Message);
            }
            return Tuple.Create(status, winStatus);
        }
    }
}
