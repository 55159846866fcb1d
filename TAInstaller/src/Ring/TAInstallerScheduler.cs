using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TAInstaller.Util;

namespace TAInstaller.Ring
{
    internal partial class TAInstallerScheduler
    {
        /// <summary>
        /// Decides whether the delayed first install runs now, exits the process, or continues;
        /// argList may be rewritten in place.
        /// </summary>
        public static void HandleDelayedInstall(List<string> argList)
        {
            string deviceEnrolled = RegistryUtils.ReadValue(Registry.LocalMachine, @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent", "DeviceEnrolled");
            // A missing value counts as enrolled; only a present value other than "true" switches
            // to repair-before-enroll mode.
            if (deviceEnrolled != null && "true" != deviceEnrolled.ToLower())
            {
                // Removal here is conditional on the MSI-installed executable existing, because
                // non_msi is left false.
                RemoveScheduledTask("HPInsightsUpdater");
                ScheduleRepairBeforeEnrollTask(IsMSITAInstallerExists()? Constants.TAInstallerExeMSMPath : Constants.Programfilesx86TaiToolsPath);
                // Replace the caller's arguments so the rest of the run does only the TM repair
                // path.
                argList.Clear();
                argList.Add("--repair-before-enroll");
                argList.Add("--update-tm-only");
            }
            else
            {
                RemoveScheduledTask("HPInsightsReporterTask", true);
                RemoveScheduledTask("PelroRaReporterTask", true);
            }
            // && binds tighter than ||, so an uninstall always takes this branch even when no task
            // exists.
            if (InstallTaskScheduled() && InstallTaskPastSchedule() || argList.Contains("--uninstall"))
            {
                RemoveScheduledTask("HPInsightsDelayedInstaller", true);
                TAInstaller.Util.Log.Info("Removing scheduled install task and running normal installation.");
                return;
            }
            else if (InstallTaskScheduled())
            {
                TAInstaller.Util.Log.Info("Scheduled TA Installation is already in progress. Exiting...");
                Environment.Exit((int)ExitCodes.Success);
            }

            // Reached only when no delayed task exists; the cleanup task is dropped so it cannot
            // delete the installer that is being installed.
            if (!argList.Contains("--uninstall"))
            {
                TAInstallerScheduler.RemoveScheduledTask("Remove IXVEVO PelroRa Installer", true);
            }
        }

        /// <summary>
        /// Re-registers the delayed install task for the same remaining delay it had, measured from
        /// now, with its settings rewritten.
        /// </summary>
        private static void ModifyScheduledInstalledTaskLater()
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    // Stays zero if the task time cannot be read, so the new trigger then fires
                    // immediately.
                    TimeSpan offset = default(TimeSpan);
                    // FindTask returns null when the task is absent, and the NextRunTime access
                    // then throws into the catch below.
                    using (Task delayedTask = taskService.FindTask("HPInsightsDelayedInstaller", true))
                    { 
                        DateTime taskTime;
                        // Formatting both times and parsing them back as UTC truncates them to
                        // whole seconds and gives them the same kind before subtracting.
                        if (DateTime.TryParseExact(delayedTask.NextRunTime.
                            ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal, out taskTime))
                        {
                            DateTime curDateTime;
                            if (DateTime.TryParseExact(DateTime.Now.ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss",
                                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out curDateTime))
                            {
                                // Example: next run 14:30:00, now 13:45:00, gives 45 minutes.
                                offset = taskTime - curDateTime;
                                TAInstaller.Util.Log.Warning("TA-Installer is scheduled to run in: " + offset.TotalMinutes.ToString() + " minutes.");
                            }
                        }
                    }

                    // Same seconds-truncated now, so adding the offset gives back the original run
                    // time.
                    DateTime installTriggerTime;
                    if (DateTime.TryParseExact(DateTime.Now.ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss",
                                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out installTriggerTime))
                    {

                    }
                    else
                    {
                        installTriggerTime = DateTime.Now;
                    }
                    installTriggerTime = installTriggerTime.AddMinutes(offset.TotalMinutes);
                    TaskDefinition td = taskService.NewTask();
                    td.RegistrationInfo.Description = "TA First-Time Installer Scheduler. It will run once after 0-2 hours.";

                    //Trigger
                    //No idle condition. Runs only once.
                    TimeTrigger td1 = new TimeTrigger();
                    td1.StartBoundary = installTriggerTime;
                    td.Triggers.Add(td1);

                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.RunOnlyIfIdle = false;
                    td.Settings.RunOnlyIfNetworkAvailable = false;
                    td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                    // Missed run times start as soon as possible instead of being skipped.
                    td.Settings.StartWhenAvailable = true;

                    //Action
                    if (File.Exists(Constants.TAInstallerExeMSMPath))
                    {
                        td.Actions.Add(new ExecAction(Constants.TAInstallerExeMSMPath, "--install --deployer TPM",
                            null));
                    }
                    else if (File.Exists(Constants.Programfilesx86TaiToolsPath))
                    {
                        td.Actions.Add(new ExecAction(Constants.Programfilesx86TaiToolsPath, "--install --deployer TPM",
                             null));
                    }

                    taskService.RootFolder.RegisterTaskDefinition("HPInsightsDelayedInstaller", td, TaskCreation.CreateOrUpdate,
                        "SYSTEM", null, TaskLogonType.ServiceAccount);
                    td.Dispose();
                }
            }
            catch (Exception e)
            {
                TAInstaller.Util.Log.Error("Exception when modifying install-later task. " + e.Message);
            }
        }

        /// <summary>
        /// Any failure to query the scheduler is treated as no task scheduled.
        /// </summary>
        private static bool InstallTaskScheduled()
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    using (Task t = taskService.FindTask("HPInsightsDelayedInstaller", true))
                    {
                        return t != null;
                    }
                }
            }
            catch (Exception e)
            {
                TAInstaller.Util.Log.Error("Exception while checking if an installer delay is in progress: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the delayed task's next run time has already passed; a parse failure or an
        /// exception also gives true, so the install goes ahead.
        /// </summary>
        private static bool InstallTaskPastSchedule()
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    using (Task task = taskService.FindTask("HPInsightsDelayedInstaller", true))
                    {
                        DateTime taskTime;
                        if (DateTime.TryParseExact(task.NextRunTime.
                            ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal, out taskTime))
                        {
                            DateTime curDateTime;
                            if (DateTime.TryParseExact(DateTime.Now.
                                ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss",
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal, out curDateTime))
                            {
                                TimeSpan offset = taskTime - curDateTime;
                                TAInstaller.Util.Log.Warning("TA-Installer is scheduled to run in: " + offset.TotalMinutes.ToString() + " minutes.");
                                // Negative minutes means the run time is behind now, for example
                                // -5 for a task due five minutes ago.
                                return offset.TotalMinutes < 0;
                            }
                            TAInstaller.Util.Log.Error("Unable to parse current Datetime.");

                            return true;
                        }
                        TAInstaller.Util.Log.Error("Unable to parse datetime from scheduled task");

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                TAInstaller.Util.Log.Error("Exception while checking if an installer delay is in progress: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Creates a 24-hour repeating install task unless a task of that name already exists with
        /// StartWhenAvailable set.
        /// </summary>
        public static void RegisterUpdateTask(string TaskSchedulerName, string TAIPath)
        {
            Log.Info("Register update task - " + TaskSchedulerName);
            bool startOnAvailability = false;
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    using (Task task = taskService.FindTask(TaskSchedulerName, true))
                    {
                        if (task != null)
                        {
                            startOnAvailability = task.Definition.Settings.StartWhenAvailable;
                        }

                        // An existing task without StartWhenAvailable is replaced by the same name
                        // through CreateOrUpdate.
                        if (task == null || !startOnAvailability)
                        {
                            TaskDefinition td = taskService.NewTask();
                            td.RegistrationInfo.Description = "TA Installer Scheduler. It will run after every 24 hours completed of its successful run: ";

                            TimeTrigger td1 = new TimeTrigger();

                            DateTime installTriggerTime;
                            if (DateTime.TryParseExact(DateTime.Now.
                                ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss",
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal, out installTriggerTime))
                            {
                                td1.StartBoundary = installTriggerTime;
                            }
                            else
                            {
                                td1.StartBoundary = DateTime.Now;
                            }
                            // No repetition duration is set here, so the library default decides
                            // how long the 24-hour repeat continues.
                            td1.Repetition.Interval = TimeSpan.FromHours(24);
                            td.Triggers.Add(td1);

                            td.Settings.StopIfGoingOnBatteries = false;
                            td.Settings.DisallowStartIfOnBatteries = false;
                            td.Settings.RunOnlyIfIdle = false;
                            td.Settings.RunOnlyIfNetworkAvailable = false;
                            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                            td.Settings.StartWhenAvailable = true;
                            td.Actions.Add(new ExecAction(TAIPath, "--install --deployer TPM",
                                 null));
                            taskService.RootFolder.RegisterTaskDefinition(TaskSchedulerName, td, TaskCreation.CreateOrUpdate,
                                "SYSTEM", null, TaskLogonType.ServiceAccount);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Info("Unable to set the Task scheduler for TAInstaller: " + e.Message);
            }
        }

        /// <summary>
        /// Registers the daily repair task only if it is absent; an existing task keeps its
        /// definition and action path.
        /// </summary>
        public static void ScheduleRepairBeforeEnrollTask(string TAIPath)
        {
            string TaskSchedulerName = "HPInsightsReporterTask";
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    using (Task task = taskService.FindTask(TaskSchedulerName, true))
                    {
                        if (task != null)
                        {
                            return;
                        }
                     
                        TimeTrigger td1 = new TimeTrigger();
                        td1.StartBoundary = DateTime.Now;
                        td1.Repetition.Interval = TimeSpan.FromHours(24);
                        TaskDefinition td = taskService.NewTask();
                        td.RegistrationInfo.Description = "TA Installer Repair Task.";
                        td.Triggers.Add(td1);
                        td.Settings.StopIfGoingOnBatteries = false;
                        td.Settings.DisallowStartIfOnBatteries = false;
                        td.Settings.RunOnlyIfIdle = false;
                        td.Settings.RunOnlyIfNetworkAvailable = false;
                        td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                        td.Settings.StartWhenAvailable = true;
                        td.Actions.Add(new ExecAction(TAIPath, "--update-tm-only --repair-before-enroll",
                             null));
                        taskService.RootFolder.RegisterTaskDefinition(TaskSchedulerName, td, TaskCreation.CreateOrUpdate,
                            "SYSTEM", null, TaskLogonType.ServiceAccount);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Info("Unable to set the Task scheduler for TAInstaller: " + e.Message);
            }
        }

        /// <summary>
        /// Registers a hidden task that runs the installer with highest privileges at each logon,
        /// under the identity of the current process.
        /// </summary>
        public static void RegisterLogonTask()
        {
            bool startOnAvailability = false;
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    using (Task task = taskService.FindTask("HPInsightsUpdaterTask", true))
                    {
                        if (task != null)
                        {
                            startOnAvailability = task.Definition.Settings.StartWhenAvailable;
                            Log.Info("Pelrora updater task already exist and will start whenever available");
                        }

                        if (task == null || !startOnAvailability)
                        {
                            Log.Info("Creating Pelrora updater hidden task");
                            TaskDefinition td = taskService.NewTask();
                            td.RegistrationInfo.Description = "TA Installer Scheduler. It will run as soon as user is logged on";
                            td.Principal.RunLevel = TaskRunLevel.Highest;
                            td.Principal.UserId = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                            td.Principal.LogonType = TaskLogonType.InteractiveToken;
                            // Skips a new start while an earlier logon run is still going.
                            td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                            LogonTrigger trigger = new LogonTrigger();
                            trigger.Enabled = true;

                            td.Triggers.Add(trigger);
                            td.Settings.StopIfGoingOnBatteries = false;
                            td.Settings.DisallowStartIfOnBatteries = false;
                            td.Settings.RunOnlyIfIdle = false;
                            td.Settings.RunOnlyIfNetworkAvailable = false;
                            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                            td.Settings.StartWhenAvailable = true;
                            td.Settings.Enabled = true;
                            td.Settings.Hidden = true;

                            //Action
                            if (File.Exists(Constants.TAInstallerExeMSMPath))
                            {
                                td.Actions.Add(new ExecAction(Constants.TAInstallerExeMSMPath, "--install --deployer TPM --skipwrite",
                                    null));
                            }
                            else if (File.Exists(Constants.Programfilesx86TaiToolsPath))
                            {
                                td.Actions.Add(new ExecAction(Constants.Programfilesx86TaiToolsPath, "--install --deployer TPM --skipwrite",
                                     null));
                            }
                            // Uses the interactive token of the principal set above, so the
                            // "SYSTEM" argument does not decide the run account.
                            taskService.RootFolder.RegisterTaskDefinition("HPInsightsUpdaterTask", td, TaskCreation.CreateOrUpdate,
                                "SYSTEM", null, TaskLogonType.InteractiveToken);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Info("Unable to set the Task scheduler for TAInstaller: " + e.Message);
            }
        }

        /// <summary>
        /// By default deletes only when the MSI-installed executable exists; non_msi set to true
        /// deletes regardless.
        /// </summary>
        public static void RemoveScheduledTask(string taskName, bool non_msi = false)
        {
            try
            {
                Log.Info("remove schedule task - " + taskName);
                using (TaskService taskService = new TaskService())
                {
                    using (Task task = taskService.FindTask(taskName, true))
                    {
                        // Non-short-circuit |, so the file check runs even when non_msi is true;
                        // && binds before | would, but the parentheses-free form still evaluates
                        // as task != null && (exists | non_msi).
                        if (task != null && IsMSITAInstallerExists() | non_msi)
                        {
                            taskService.RootFolder.DeleteTask(taskName, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Info("Unable to remove task: " + taskName + " from Task Scheduler: " + e.Message);
            }
        }


        /// <summary>
        /// Brings the scheduled tasks in line with this run's mode; all failures are swallowed so
        /// scheduling never stops the install.
        /// </summary>
        public static void UpdateMSITAInstallerUpdater(List<string> argslist)
        {
            try
            {
                string deviceEnrolled = RegistryUtils.ReadValue(Registry.LocalMachine, @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent", "DeviceEnrolled");
                if (argslist.Contains("--update-tm-only"))
                {
                    // A pending delayed install is re-registered with its remaining delay instead
                    // of being left alone.
                    if (InstallTaskScheduled() && !InstallTaskPastSchedule())
                    {
                        ModifyScheduledInstalledTaskLater();
                    }
                    else if (!IsMSIPelroRaUpdatedAlready() && !IsUpdaterTaskExists())
                    {
                        ScheduleRepairBeforeEnrollTask(IsMSITAInstallerExists() ? Constants.TAInstallerExeMSMPath : Constants.Programfilesx86TaiToolsPath);
                    }
                    else if(deviceEnrolled != null && "true" == deviceEnrolled.ToLower())
                    {
                        RemoveScheduledTask("HPInsightsReporterTask", true);
                        RemoveScheduledTask("PelroRaReporterTask", true);
                    }
                }
                else
                {
                    string TAIPath = null;
                    if (File.Exists(Constants.TAInstallerExeMSMPath))
                    {
                        TAIPath = Constants.TAInstallerExeMSMPath;
                    }
                    else
                    {
                        TAIPath = Constants.Programfilesx86TaiToolsPath;
                    }
                    // The daily task is registered, and the old task names cleared, only when the
                    // existing path could not be updated.
                    if (!UpdateSchedulerTaskPath("HPInsightsUpdater", TAIPath))
                    {
                        RegisterUpdateTask("HPInsightsUpdater", TAIPath);
                        foreach (var oldTaskName in Constants.OldTaskSchedulerEntries)
                        {
                            RemoveScheduledTask(oldTaskName, true);
                        }
                    }
                    // On a full install, the repair, previous MSI updater and delayed install
                    // tasks are no longer needed.
                    RemoveScheduledTask("HPInsightsReporterTask", true);
                    RemoveScheduledTask("TAmsiUpdater");
                    RemoveScheduledTask("HPInsightsDelayedInstaller");
                }
            }
            catch
            {

            }
        }

        public static bool IsUpdaterTaskExists()
        {
            return SchedulerTaskExists("HPInsightsUpdater");
        }
        public static bool IsMSIPelroRaUpdatedAlready()
        {
            return SchedulerTaskExists("HPInsightsUpdater");
        }
        /// <summary>
        /// Returns true only when the task is found; any scheduler error gives false.
        /// </summary>
        private static bool SchedulerTaskExists(string taskName)
        {
            bool startOnAvailability = false;
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    using (Task task = taskService.FindTask(taskName, true))
                    {
                        if (task != null)
                        {
                            startOnAvailability = true;
                        }

                    }
                }
            }
            catch
            {
            }
            return startOnAvailability;
        }

        /// <summary>
        /// Check in system regardless of whether running from MSI installed
        /// folder which is the primary location from which it should run or
        /// not.
        /// </summary>
        private static bool IsMSITAInstallerExists()
        {
            bool msiInstalled = false;
            if (File.Exists(Constants.TAInstallerExeMSMPath))
            {
                msiInstalled = true;
            }
            return msiInstalled;
        }

        /// <summary>
        /// Registers a one-shot hidden task that deletes TAInstaller.exe about 10 seconds later,
        /// outside this process, so the running file is not locked.
        /// </summary>
        public static void DeleteTAInstallerFile()
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    TaskDefinition td = taskService.NewTask();
                    td.RegistrationInfo.Description = "Removal of PelroRa Installer after Uninstallation of TA and TM";
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.RunOnlyIfIdle = false;
                    td.Settings.RunOnlyIfNetworkAvailable = false;
                    td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                    td.Settings.StartWhenAvailable = true;
                    td.Settings.Hidden = true;
                    // Lets the task remove itself as soon as its trigger has expired.
                    td.Settings.DeleteExpiredTaskAfter = new TimeSpan(0, 0, 1);

                    TimeTrigger td1 = new TimeTrigger();
                    td1.StartBoundary = DateTime.Now.AddSeconds(10);
                    // A five-second window; with StartWhenAvailable a missed start can still run
                    // before the task is deleted.
                    td1.EndBoundary = DateTime.Now.AddSeconds(15);
                    td.Triggers.Add(td1);

                    td.Actions.Add(new ExecAction("ForFiles", "/p \"C:\\Program Files\\IXVEVO\\IXVEVO Touchpoint Analytics Client\" /m TAInstaller.exe /c \"cmd /c del @file\"",
                             null));

                    taskService.RootFolder.RegisterTaskDefinition("Remove IXVEVO PelroRa Installer", td, TaskCreation.CreateOrUpdate,
                        "SYSTEM", null, TaskLogonType.ServiceAccount);
                    td.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.Info("Exception thrown while adding task in scheduler : " + e.Message);
            }
        }
    }
}
