/*
 * Runs maintenance passes over the installed services. It walks every MFD source, picks a recovery
 * strategy from the installer type that ServiceFactoryImpl reports, and asks that strategy to
 * repair the service. Separately, it reads kill rules from TAIConfig and ends named processes
 * while a service sits in one of a rule's statuses, also deleting the files in
 * Constants.LIST_TM_FILES_TO_DELETE for the agent rule. BackupLatestServiceBinaries copies service
 * executables to the paths each ServiceConstants subclass reports. Persistent state lives outside
 * this class, in the MFD and force-repair helpers and the configuration.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using TAInstaller.Helpers;
using TAInstaller.Util.Recovery;
using CommonHelperLibrary.Utils;

namespace TAInstaller.Util
{
    class InstallServicesMonitor
    {
        #region Public Methods
        /// <summary>
        /// Handles each value of Enums.MFDSource in declaration order. NonMsi, Msi and Inf each get
        /// their own AbsRecoveryMechanism subclass. None or any other value leaves recovery null
        /// and clears that source's MFD state, so the ?. calls below do nothing for it. One
        /// exception anywhere ends the whole pass, so sources after the failing one wait for the
        /// next call.
        /// </summary>
        public static void DetectServicesMarkedForDeletion()
        {
            try
            {
                var sources = Enum.GetValues(typeof(Enums.MFDSource)).Cast<Enums.MFDSource>();
                foreach (var serviceSource in sources)
                {
                    AbsRecoveryMechanism recovery = null;

                    var serviceInstallerType = ServiceFactoryImpl.GetServiceInstallerType(serviceSource);
                    switch (serviceInstallerType)
                    {
                        case Enums.InstallerType.NonMsi:
                            recovery = new ExeRecovery();
                            break;
                        case Enums.InstallerType.Msi:
                            recovery = new MsiRecovery();
                            break;
                        case Enums.InstallerType.Inf:
                            recovery = new InfDriverRecovery();
                            break;
                        case Enums.InstallerType.None:
                        default:
                            Log.Info("Service not installed or not able to determine installer type.");
                            MFDStateHelper.ClearServiceMFD(serviceSource);
                            break;
                    }
                    // A pending force-repair flag is acted on only when
                    // Program.IgnoreTaiUpdaterTempDelete is set. The flag is cleared before the
                    // repair runs, so it is consumed even if the repair throws, and it is still
                    // cleared for a source with no recovery. In every other case the normal
                    // MFD-state repair runs.
                    if (Program.IgnoreTaiUpdaterTempDelete && ForceRepairStateHelper.IsForceRepair(serviceSource))
                    {
                        ForceRepairStateHelper.ClearServiceForceRepair(serviceSource);
                        recovery?.ForceRepairIfFileMissing(serviceSource);
                    }
                    else
                    {
                        recovery?.RepairServiceFromMfdState(serviceSource);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("Unable to log Service Mark for deletion: " + exception.Message);
            }
        }         
        /// <summary>
        /// Reads the "processKillCondition" list from TAIConfig; a missing list counts as empty and
        /// the method returns at once. For each non-null rule the service is looked up, and a null
        /// result skips the rule. If the service's current status is one of the rule's converted
        /// statuses, every running process with a listed name is killed and an event log entry is
        /// written. Any exception outside the per-process handlers ends the pass and is only
        /// logged.
        /// </summary>
        public static void KillChildProcessWithBadServcieStatus()
        {
            try
            {
                List<ProcessKillConditionHelpers> processKillCondition = TAIConfig.GetInstance().ReadList<ProcessKillConditionHelpers>("processKillCondition");
                if (processKillCondition == null) 
                    processKillCondition = new List<ProcessKillConditionHelpers>();
                Log.Info(string.Format("Process to kill item count :: [{0}]", processKillCondition.Count));
                if (processKillCondition?.Count == 0)
                {
                    return;
                }

                ServiceControlHelper serviceHelper = new ServiceControlHelper();

                foreach (var processKillData in processKillCondition)
                {
                    if (processKillData!= null)
                    {
                        Log.Info("Requesting to check for [" + processKillData.ServiceName + "], if any associated process [" + string.Join(",", processKillData.ChildProcessToKill) + "] is in not [" + string.Join(",", processKillData.FailStatus) + "]");
                        ServiceController sc = serviceHelper.GetService(processKillData.ServiceName);
                        if (sc != null)
                        {
                            // The status is read once per rule, so a change while processes are
                            // being killed is not seen.
                            ServiceControllerStatus scStatus = sc.Status;
                            var scStatusMatchList = processKillData.ConvertToServiceControllerStatus();

                            Log.Info(string.Format("{0} sc status :: [{1}]", sc.DisplayName, scStatus));

                            // Example: a rule whose statuses convert to Stopped and StopPending
                            // fires when the service reports Stopped, and does nothing while it is
                            // Running.
                            if (scStatusMatchList.Contains(scStatus))
                            {
                                Log.Info("Trying to kill associated process of service " + sc.DisplayName);
                                foreach (var childprocess in processKillData.ChildProcessToKill ?? Enumerable.Empty<string>())
                                {
                                    try
                                    {
                                        // GetProcessesByName matches the name without the .exe
                                        // extension and can return several instances, each of
                                        // which is killed separately.
                                        Process[] processArray = Process.GetProcessesByName(childprocess) ?? new Process[] { };

                                        foreach (Process process in processArray)
                                        {
                                            // A failure on one process, such as it exiting between
                                            // the HasExited check and Kill, is ignored so the
                                            // remaining instances are still tried.
                                            try
                                            {
                                                Log.Info(string.Format("{0} has exited..?? :: [{1}]", process.ProcessName, process.HasExited));
                                                if (!process.HasExited)
                                                {
                                                    process.Kill();
                                                    Log.Info(process.ProcessName + " killed successfully.");
                                                }
                                            }
                                            catch (Exception)
                                            { }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                }

                                // This is an exact, case-sensitive comparison with the agent
                                // service name. For that rule the queue files are removed after
                                // its processes are killed.
                                if (processKillData.ServiceName == "hpLHAgent")
                                {
                                    TMServiceDeleteQueueFiles();
                                }
                                var childProcessToKill = string.Join(",", processKillData.ChildProcessToKill);
                                // Written whenever the status matched, whether or not any process
                                // was actually found or killed.
                                EventLogUtils.WriteEntryInEvents(
                                     string.Format("{0} sc status :: [{1}]. Killed associated process [{2}] of service {3}.", sc.DisplayName, scStatus, childProcessToKill, sc.DisplayName),
                                    EventLogEntryType.Information,
                                    WindowsEventCodes.BadServiceStatus,
                                     "PelroRaUpdater",
                                    EventLogEntryType.Error,
                                    "BRIDELINDiag");
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("Unable to Kill child process with bad servcie status : " + exception.Message);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Deletes each file in Constants.LIST_TM_FILES_TO_DELETE that exists; missing files are
        /// skipped without a log line. A failed delete is caught and its message logged, so one
        /// locked file does not stop the rest. Success is logged at warning level as well.
        /// </summary>
        private static void TMServiceDeleteQueueFiles()
        {
            Log.Info($"Delete {Enums.MFDSource.TMService} cloud queue files.");
            foreach (var item in Constants.LIST_TM_FILES_TO_DELETE)
            {
                if (File.Exists(item))
                {
                    var errorMessage = string.Empty;
                    try
                    {
                        File.Delete(item);
                    }
                    catch (IOException excpIo)
                    {
                        errorMessage = excpIo.Message;
                    }
                    catch (UnauthorizedAccessException excpAuth)
                    {
                        errorMessage = excpAuth.Message;
                    }
                    catch (Exception exp)
                    {
                        errorMessage = exp.Message;
                    }
                    Log.Warning(string.IsNullOrWhiteSpace(errorMessage) ? $"Deleted {Enums.MFDSource.TMService} {item} cloud queue file." : $"Error while deleting: {errorMessage}");
                }
            }
        }

        /// <summary>
        /// With isTM true, the agent and watchdog executables are both copied, overwriting, and any
        /// error in that branch is logged and swallowed. With isTM false, only the TA service is
        /// handled: no backup directory is created and copy errors propagate to the caller.
        /// </summary>
        public static void BackupLatestServiceBinaries(bool isTM)
        {
            Log.Info("backing up service files");
            if (isTM)
            {
                ServiceConstants taserviceConstant = ServiceFactoryImpl.GetServiceContants(Enums.MFDSource.TMService);
                ServiceConstants watchdogserviceConstant = ServiceFactoryImpl.GetServiceContants(Enums.MFDSource.WatchdogService);

                try
                {
                    // Both backups are refreshed if either is missing. Example: agent backup
                    // present and watchdog backup absent means both are copied again.
                    if (!System.IO.File.Exists(taserviceConstant.GetBackupFilepath()) || !System.IO.File.Exists(watchdogserviceConstant.GetBackupFilepath()))
                    {
                        try
                        {
                            var backupDir = System.IO.Path.GetDirectoryName(taserviceConstant.GetBackupFilepath());
                            if (!System.IO.Directory.Exists(backupDir))
                            {
                                FileSystemUtils.CreateDirectory(backupDir);
                            }
                            System.IO.File.Copy(taserviceConstant.ServicePath, taserviceConstant.GetBackupFilepath(), true);
                        }
                        catch (Exception)
                        {
                            // The rethrow hands the error to the outer catch, so a failed agent
                            // copy means the watchdog copy is never attempted.
                            throw;
                        }

                        try
                        {
                            var backupDir = System.IO.Path.GetDirectoryName(watchdogserviceConstant.GetBackupFilepath());
                            if (!System.IO.Directory.Exists(backupDir))
                            {
                                FileSystemUtils.CreateDirectory(backupDir);
                            }
                            System.IO.File.Copy(watchdogserviceConstant.ServicePath, watchdogserviceConstant.GetBackupFilepath(), true);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                    else
                    {
                        // Reached only when both backup files already exist.
                        Log.Info("No files found for backing up");
                    }
                }
                catch (Exception e)
                {
                    Log.Info(":" + e.Message + ": when trying to create servicefile backup");
                }
            }

            else
            {
                ServiceConstants taserviceConstant = ServiceFactoryImpl.GetServiceContants(Enums.MFDSource.TAService);
                // Both operands test the same path, so this reduces to a single existence check.
                if (!System.IO.File.Exists(taserviceConstant.GetBackupFilepath()) || !System.IO.File.Exists(taserviceConstant.GetBackupFilepath()))
                {
                    try
                    {
                        System.IO.File.Copy(taserviceConstant.ServicePath, taserviceConstant.GetBackupFilepath(), true);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                else
                {
                    Log.Info("No files found for backing up");
                }
            }
        }
        #endregion
    }
}
