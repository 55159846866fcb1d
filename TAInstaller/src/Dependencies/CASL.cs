/*
 * Drives the Windows Installer automation object to install, reinstall or remove an MSI
 * dependency, and checks whether it is present. Install, Update and Uninstall all go through
 * ExecuteTask, which runs the matching Task method on a new task and waits up to TimeoutSeconds.
 * The worker reports back through the shared InstallationSuccess and InstallationMessageError
 * properties, which ExecuteTask turns into an exception. IsCASLInstalled looks for an interop DLL
 * on disk, while IsCASLDependencyInstalled looks up ProductCode under the uninstall registry keys.
 * MSIFilePath must be set before install or update, and ProductCode before uninstall or any
 * registry check.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using TAInstaller.Util;
using WindowsInstaller;
using File = System.IO.File;

namespace TAInstaller.Dependencies
{
    public class CASL
    {
        /// <summary>
        /// Converted to milliseconds in ExecuteTask, so the default 60 becomes a 60000 ms wait.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 60;
        private bool FinishedTimeout { get; set; }

        private enum TaskType
        {
            INSTALL,
            UPDATE,
            UNINSTALL
        }

        /// <summary>
        /// Builds a new name on each read from the current tick count, e.g.
        /// LogDependency_638400000000000000.txt; it has no directory, so it resolves against the
        /// process's current directory.
        /// </summary>
        private string defaultLogFile
        {
            get
            {
                return $"LogDependency_{DateTime.Now.Ticks.ToString()}.txt";
            }
        }

        public bool InstallationSuccess { get; set; }
        public string InstallationMessageError { get; set; }
        public string ProductCode { get; set; }
        public string MSIFilePath { get; set; }
        public string LogFile { get; set; }
        /// <summary>
        /// Picks the 32-bit Program Files folder in both cases: ProgramFilesX86 on a 64-bit OS,
        /// ProgramFiles otherwise.
        /// </summary>
        private string CASL7InteropFile = $@"{Environment.GetFolderPath((Environment.Is64BitOperatingSystem) ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles)}\IXVEVO\Shared\Net4.5\Interop.hputilsLib.dll";

        public CASL() { }

        /// <summary>
        /// new CASL() binds to the parameterless constructor and leaves all three properties null;
        /// this one stores its arguments as given, each defaulting to an empty string.
        /// </summary>
        public CASL(string productCode = "", string msiFilePath = "", string logFile = "")
        {
            this.ProductCode = productCode;
            this.MSIFilePath = msiFilePath;
            this.LogFile = logFile;
        }

        public bool IsCASLInstalled
        {
            get
            {
                return File.Exists(CASL7InteropFile);
            }
        }

        public bool IsCASLDependencyInstalled()
        {
            // The && short-circuit matters: GetCASLDependencyVersionInstalled throws when the key
            // is missing, so it is reached only after the key was found. A key with an empty or
            // absent DisplayVersion counts as not installed.
            return (this.GetCASLDependencyRegistryKeyInstalled() != null && !String.IsNullOrEmpty(this.GetCASLDependencyVersionInstalled()));
        }

        public void Install(string caslArg = null)
        {
            ExecuteTask(TaskType.INSTALL, caslArg);
        }

        public void Update(string caslArg = null)
        {
            ExecuteTask(TaskType.UPDATE, caslArg);
        }

        public void Uninstall()
        {
            ExecuteTask(TaskType.UNINSTALL);
        }

        /// <summary>
        /// Blocks the caller until the task ends or TimeoutSeconds elapses. Each Task method
        /// catches its own exceptions, so Wait normally does not throw, and the outcome is read
        /// from the shared properties afterwards. The timeout is checked first, because on timeout
        /// those properties may still hold the values the worker reset at its start.
        /// </summary>
        private void ExecuteTask(TaskType taskType, string caslArg = null)
        {
            Task install = new Task(() =>
                {
                    switch (taskType)
                    {
                        case TaskType.INSTALL:
                            TaskInstall(caslArg);
                            break;

                        case TaskType.UPDATE:
                            TaskUpdate(caslArg);
                            break;

                        case TaskType.UNINSTALL:
                            TaskUninstall();
                            break;

                        default:
                            break;
                    }
                }
            );

            install.Start();

            FinishedTimeout = !install.Wait(this.TimeoutSeconds * 1000);

            if (FinishedTimeout)
            {
                throw new Exception($"CASL install/uninstall process is taking long.");
            }
            else if (!this.InstallationSuccess)
            {
                throw new Exception($"Problem executing CASL install/uninstall: {this.InstallationMessageError}");
            }
        }

        private void TaskInstall(string caslArgs)
        {
            // Reset first so a result from an earlier call cannot be mistaken for this one's.
            InstallationSuccess = false;
            InstallationMessageError = "";

            try
            {
                // The generated name is kept in LogFile, so later calls on this instance,
                // including TaskUninstall, reuse it.
                if (string.IsNullOrEmpty(this.LogFile))
                    this.LogFile = this.defaultLogFile;

                var WI = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer")) as Installer;
                WI.UILevel = MsiUILevel.msiUILevelNone;

                // REBOOT=ReallySuppress stops Windows Installer from rebooting; caslArgs is
                // appended after a space, e.g. "ACTION=INSTALL REBOOT=ReallySuppress PROP=1".
                string InstallString = "ACTION=INSTALL REBOOT=ReallySuppress";

                if (!String.IsNullOrEmpty(caslArgs))
                {
                    InstallString += " " + caslArgs;
                }

                if (File.Exists(this.MSIFilePath))
                {
                    WI.EnableLog("voicewarmup", this.LogFile);
                    WI.InstallProduct(this.MSIFilePath, InstallString);
                    // Success is set only after InstallProduct returns; a failure there, in
                    // creating the COM object, or a missing MSI file all end in the catch and
                    // become the error message.
                    this.InstallationSuccess = true;
                    Log.Info("Install CASL successful");
                }
                else
                {
                    Log.Info("Install CASL unsuccessful");
                    throw new Exception("MSI installer not found.");
                }
            }
            catch (Exception ex)
            {
                Log.Info("Install CASL exception");
                this.InstallationSuccess = false;
                this.InstallationMessageError = ex.Message;
            }
        }

        private void TaskUpdate(string caslArgs)
        {
            InstallationSuccess = false;
            InstallationMessageError = "";

            try
            {
                if (string.IsNullOrEmpty(this.LogFile))
                    this.LogFile = this.defaultLogFile;

                var WI = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer")) as Installer;
                WI.UILevel = MsiUILevel.msiUILevelNone;

                // REINSTALL=ALL reinstalls every feature from MSIFilePath; the REINSTALLMODE
                // letters choose which files, registry entries and shortcuts are rewritten.
                string UpdateString = "REINSTALL=ALL REINSTALLMODE=vomus REBOOT=ReallySuppress";

                if (!String.IsNullOrEmpty(caslArgs))
                {
                    UpdateString += " " + caslArgs;
                }

                if (File.Exists(this.MSIFilePath))
                {
                    WI.EnableLog("voicewarmup", this.LogFile);
                    WI.InstallProduct(this.MSIFilePath, UpdateString);
                    this.InstallationSuccess = true;
                    Log.Info("Update CASL successful");
                }
                else
                {
                    Log.Info("CASL failed to update");
                    throw new Exception("MSI installer not found.");
                }
            }
            catch (Exception ex)
            {
                Log.Info("Task Update for CASL thrown exception");
                this.InstallationSuccess = false;
                this.InstallationMessageError = ex.Message;
            }
        }

        /// <summary>
        /// Removes the product by ProductCode rather than by MSI path, so MSIFilePath is not used.
        /// A code with no uninstall registry entry is reported as a failure through
        /// InstallationMessageError.
        /// </summary>
        private void TaskUninstall()
        {
            this.InstallationSuccess = false;
            this.InstallationMessageError = "";

            try
            {
                if (!this.CheckProductCodeInRegistry())
                {
                    throw new Exception($"Product Code {this.ProductCode} not found in windows registry.");
                }

                var WI = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer")) as Installer;

                WI.UILevel = MsiUILevel.msiUILevelNone;
                WI.EnableLog("voicewarmup", this.LogFile);

                WI.ConfigureProduct(this.ProductCode, 0, MsiInstallState.msiInstallStateAbsent);

                this.InstallationSuccess = true;
            }
            catch (Exception ex)
            {
                this.InstallationSuccess = false;
                this.InstallationMessageError = ex.Message;
            }
        }

        private bool CheckProductCodeInRegistry()
        {
            return this.GetCASLDependencyRegistryKeyInstalled() != null;
        }

        /// <summary>
        /// Checks the WOW6432 uninstall key first, then the native one, returning the first subkey
        /// named after ProductCode, or null if neither has it.
        /// </summary>
        private RegistryKey GetCASLDependencyRegistryKeyInstalled()
        {
            var key_wow_6432 = RegistryUtils.UninstallWow6432RegistryKey;
            if (key_wow_6432 != null)
            {
                RegistryKey subKey = key_wow_6432.OpenSubKey(this.ProductCode);
                if (subKey != null)
                    return subKey;
            }

            var key = RegistryUtils.UninstallRegistryKey;
            if (key != null)
            {
                RegistryKey subKey = key.OpenSubKey(this.ProductCode);
                if (subKey != null)
                    return subKey;
            }

            return null;
        }

        /// <summary>
        /// Throws when no uninstall entry exists; otherwise returns DisplayVersion, or an empty
        /// string when that value is absent.
        /// </summary>
        public string GetCASLDependencyVersionInstalled()
        {
            var caslDependencyKey = this.GetCASLDependencyRegistryKeyInstalled();
            if (caslDependencyKey == null) throw new Exception($"CASL Dependecy with product code {ProductCode} not installed.");

            return (string)caslDependencyKey.GetValue("DisplayVersion", "");
        }

        /// <summary>
        /// Reads ProductVersion from the package's Property table without installing it;
        /// OpenDatabase mode 0 opens it read-only. Record fields are 1-based, so field 2 is the
        /// Value column. If no row matches, Fetch gives null and the access fails, which, like any
        /// other error, is rethrown with the file path and the original as inner exception.
        /// </summary>
        public static string GetMSIVersion(string MSIFilePath)
        {
            string version = "0";

            try
            {
                var WI = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer")) as Installer;
                Database database = WI.OpenDatabase(MSIFilePath, 0);

                string querystring = "SELECT * FROM Property WHERE Property='ProductVersion'";
                View view = database.OpenView(querystring);

                Record rec = null;
                view.Execute(rec);

                rec = view.Fetch();

                version = rec[2].ToString();
            }
            catch (Exception ex)
            {
                throw new Exception($"Problem getting MSI version for file {MSIFilePath}: {ex.Message}", ex);
            }

            return version;
        }
    }
}
