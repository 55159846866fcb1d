/*
 * Finds which process launched the installer, records a version string for the scanning software
 * behind it, and downloads, verifies and starts a newer health client when the installed one
 * qualifies. The parent is found through the Process performance counters: the current process's
 * indexed instance name is looked up, then that instance's creating-process ID is opened.
 * GetParentProcessName sets the shared static ParentProcessFileVersion, and GetSmartHealthVersion
 * may then overwrite it, so callers should read the field only after GetParentProcessName returns.
 * Service executable paths come from each service's ImagePath registry value, with
 * InfUtils.GetServicePath as the fallback for the core version.
 */
using System.Diagnostics;
using System;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Linq;
using System.Text.RegularExpressions;
using CommonHelperLibrary.Utils;
using TAInstaller.Helpers;

namespace TAInstaller.Util
{
    public static class ProcessInfo
    {
        /// <summary>
        /// Shared result slot, filled from the parent's main module, then possibly replaced by
        /// GetSmartHealthVersion with a running process's version, "NA" when the configured health
        /// executable is missing, or empty after an exception there.
        /// </summary>
        public static string ParentProcessFileVersion = string.Empty;
        /// <summary>
        /// Returns the parent's process name, or empty if any step throws, for example when the
        /// parent has exited so its ID no longer resolves, or its MainModule cannot be read. The
        /// name picks which version lookup runs next. GetTPCoreVersion returns its version rather
        /// than storing it, so only GetSmartHealthVersion changes the field after it is first set.
        /// </summary>
        public static string GetParentProcessName()
        {
            try
            {
                Log.Info("GetParentProcessName entered");

                // GetProcessById on its own ID gives a fresh Process object for the current
                // process, and Parent() resolves the launcher from it through performance
                // counters.
                var parent = Process.GetProcessById(Process.GetCurrentProcess().Id).Parent();
                var parentProcessName = parent.ProcessName;
                ParentProcessFileVersion = parent.MainModule.FileVersionInfo.FileVersion;
                Log.Info("ParentProcessName is " + parentProcessName);
                // ProcessName omits the .exe extension, and these comparisons are exact and
                // case-sensitive.
                if (parentProcessName.Equals("hptpsmarthealth"))
                {
                    // A health parent running from a path containing "Program Files" keeps the
                    // version read above. A parent anywhere else triggers a search of running
                    // processes by name.
                    if(parent.MainModule.FileName.Contains("Program Files"))
                    {
                        Log.Info("IXVEVO Services Scan is the parent process from program");
                    }
                    else
                    {
                        Log.Info("Services Scan is the parent process not from program");
                        GetSmartHealthVersion();
                    }
                }
                else if (parentProcessName.Equals("TPCore"))
                {
                    Log.Info("Services Scan is the parent process from driver");
                    GetTPCoreVersion();
                }
                else if(parentProcessName.Equals("hpsvcsscan"))
                {
                    Log.Info("Services Scan is the parent process");
                    GetTPCoreVersion();
                }
                else if (string.IsNullOrEmpty(ParentProcessFileVersion))
                {
                    GetTPCoreVersion();
                }
                return parentProcessName;
            }
            catch (Exception ex)
            {
                Log.Info("Exception in GetParentProcessName :" + ex.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// Performance counters name instances of one executable "name", "name#1", "name#2" and so
        /// on. This walks those names in order and reads each one's "ID Process" counter until it
        /// equals pid. Example: three instances, with pid held by the second, gives "name#1". If
        /// none matches, the last name tried is returned.
        /// </summary>
        private static string FindIndexedProcessName(int pid)
        {
            var processName = Process.GetProcessById(pid).ProcessName;
            var processesByName = Process.GetProcessesByName(processName);
            string processIndexdName = null;

            for (var index = 0; index < processesByName.Length; index++)
            {
                processIndexdName = index == 0 ? processName : processName + "#" + index;
                var processId = new PerformanceCounter("Process", "ID Process", processIndexdName);
                // The cast truncates the float counter value so it can be compared with the
                // integer pid.
                if ((int)processId.NextValue() == pid)
                {
                    return processIndexdName;
                }
            }

            return processIndexdName;
        }
        /// <summary>
        /// Reads the "Creating Process ID" counter of the given instance and opens that process. If
        /// the creator has already exited, GetProcessById throws.
        /// </summary>
        public static Process FindPidFromIndexedProcessName(string indexedProcessName)
        {
            var parentId = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName);
            return Process.GetProcessById((int)parentId.NextValue());
        }

        /// <summary>
        /// Extension method that chains the two counter lookups: process ID to instance name, then
        /// instance name to creating process.
        /// </summary>
        public static Process Parent(this Process process)
        {
            return FindPidFromIndexedProcessName(FindIndexedProcessName(process.Id));
        }

        /// <summary>
        /// Returns true only when the health service's executable has file major version 3 or lower
        /// and the published latest version parses above 4.2. Example: installed 3.5 with published
        /// "4.3" gives true. Published "4.2" gives false, because the comparison is strictly
        /// greater. Installed 4.0 returns false before any network call. A missing service path, an
        /// empty metadata value, or any exception, including an unparsable version string, gives
        /// false.
        /// </summary>
        public static bool IsSmartHealthUpdateNeeded()
        {
            Log.Info("Checking if SH client on device is bugged");
            bool result = false;
            var is64 = Environment.Is64BitOperatingSystem;
            // The native view is chosen so that a 32-bit process still reads the 64-bit service
            // keys on a 64-bit system.
            var registryView = is64 ? RegistryView.Registry64 : RegistryView.Registry32;
            var path = GetExecutablePathForService("hptpsmarthealthservice", registryView);
            if (string.IsNullOrEmpty(path))
            {
                Log.Info("Service path for hptpsmarthealthservice could not be found");
                return false;
            }
            try
            {
                var version = FileVersionInfo.GetVersionInfo(path);
                var curVersion = version.FileMajorPart;
                if (curVersion > 3) // if higher than 3.x we should be upgraded already
                {
                    Log.Info("SH Client is already higher than 3.x");
                    return false;
                }

                Log.Info("SH Client checking version from cloud");

                string newClientVersion = MetaStoreHelper.GetMetaData("shlatest-version-v1", false); // read version metadata from s3
                if (string.IsNullOrEmpty(newClientVersion))
                {
                    Log.Error("could not get client version from headers");
                    return false; // not valid version from headers
                }
                Log.Info("Meta header for version found: " + newClientVersion);
                Version buggedVersionStart = new Version(4, 2);
                result = (string.IsNullOrWhiteSpace(newClientVersion) ? new Version() : new Version(newClientVersion)) > buggedVersionStart;
                Log.Info("s3 version of SH binary " + (result ? "is" : "not") + " eligible for upgrade: " + newClientVersion);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in IsSmartHealthNeeded {}", ex.Message);
            }
            return result;
        }
        /// <summary>
        /// When the check passes, downloads the latest health client, verifies it and starts its
        /// install. Nothing here waits for or reports the installer's outcome.
        /// </summary>
        public static void CheckAndUpdateSH()
        {
            if (IsSmartHealthUpdateNeeded())
            {
                string url = GetSHDownloadURL();
                Log.Info("Newer version of SH client detected on s3");
                UpdateSmartHealth(url, "hptpsmarthealth.exe");

            }
            else
            {
                Log.Info("SH Client is not bugged");
            }
        }

        /// <summary>
        /// Maps the machine-level environment variable, lowercased, to a download folder: "dev" to
        /// dev, "stable" to master, "staging" to staging, and anything else, including unset, to
        /// production. Example: "Stable" gives master.
        /// </summary>
        private static string GetSHDownloadURL()
        {
            var environment = Environment.GetEnvironmentVariable("HPSMARTHEALTH_ENV", EnvironmentVariableTarget.Machine) ?? string.Empty;
            environment = environment.ToLower();

            string envPath;

            switch (environment)
            {
                case "dev":
                    envPath = "dev";
                    break;
                case "stable":
                    envPath = "master";
                    break;
                case "staging":
                    envPath = "staging";
                    break;
                default:
                    envPath = "production";
                    break;
            }
            return $"https://downloads.vendor.example/{envPath}/windows/hptpsmarthealth/latest/hptpsmarthealth.exe";
        }

        /// <summary>
        /// Runs three guarded stages in order: download into the working folder, verify the
        /// signature of the file at workingDir plus exeName, then launch it. A stage that fails or
        /// throws logs and returns, so a file that fails verification is not started. The download
        /// is given only the folder, so exeName has to match the name the download writes, or
        /// verification reads a different file.
        /// </summary>
        public static void UpdateSmartHealth(string endpoint, string exeName)
        {
            var workingDir = Constants.SmartHealthFolderPath;

            var finalPath = Path.Combine(workingDir, exeName);

            try
            {
                Log.Info("Attempting to download SH client from s3");
                DownloadManager.DownloadBinaryFile(endpoint, workingDir, Constants.StartDownloadCatalog);
            }
            catch (Exception ex)
            {
                Log.Error("Exception when downloading SmartHealth from " + endpoint + " : " + ex.Message);
                return;
            }

            try
            {
                Log.Info("Attempting to verify SH client located at " + finalPath);
                // The second argument is a fixed encoded value handed to the verifier. The launch
                // step is reached only when the verifier returns true.
                if (!SecurityUtils.VerifyFileSignature(new FileInfo(finalPath), "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw=="))
                {
                    Log.Error("Unable to verify " + finalPath);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception when verifying " + finalPath + " : " + ex.Message);
                return;
            }
            try
            {
                Log.Info("Attempting to start SH Client " + finalPath);
                var args = $" -a install";
                // Starts the installer hidden with no window. Start returns without waiting for
                // the child.
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    UseShellExecute = false,// need to set false to exit app control installations on user end
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = finalPath,
                    Arguments = args
                };

                var process = new Process()
                {
                    StartInfo = startInfo
                };
                process.Start();
            }
            catch (Exception ex)
            {
                Log.Error("Exception when trying to install " + finalPath + " : " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Searches running processes for a version to store. It tries the health process name
        /// first, then the scan-service name if none is running, and the later blocks run only
        /// while the array is still empty. In the first group, only processes under a path
        /// containing "Program Files" count, and when several match the last one wins. An
        /// exception, for example reading MainModule of a process this one cannot open, empties the
        /// field.
        /// </summary>
        public static void GetSmartHealthVersion()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("hptpsmarthealth");
                if (processes.Length == 0)
                {
                    processes = Process.GetProcessesByName("hpsvcsscan");
                }
                foreach (Process process in processes)
                {
                    string path = process.MainModule.FileName;
                    Log.Info("Found Service with path: " + path);
                    if (path.Contains("Program Files"))
                    {
                        ParentProcessFileVersion = process.MainModule.FileVersionInfo.FileVersion;
                    }
                }
                // Because processes was reassigned above, this block runs only when neither the
                // health nor the scan-service process is running.
                if (processes.Length == 0)
                {
                    processes = Process.GetProcessesByName("TPCore");
                    foreach (Process process in processes)
                    {
                        string path = process.MainModule.FileName;
                        Log.Info("Found Service with path: " + path);
                        // An existing file is enough here, so a core process outside Program Files
                        // also sets the version.
                        if (path.Contains("Program Files") || File.Exists(path))
                        {
                            ParentProcessFileVersion = process.MainModule.FileVersionInfo.FileVersion;
                        }
                        
                    }
                }
                if (processes.Length == 0)
                {
                    processes = Process.GetProcessesByName("hpsvcsscan");
                    foreach (Process process in processes)
                    {
                        string path = process.MainModule.FileName;
                        Log.Info("Found Service with path: " + path);
                        if (File.Exists(path))
                        {
                            ParentProcessFileVersion = process.MainModule.FileVersionInfo.FileVersion;
                        }

                    }
                }
                // Whenever the configured executable is absent, this check replaces whatever
                // version was found above.
                FileSystemUtils utils = new FileSystemUtils(Constants.SmartHealthExePath);
                if(!utils.FileInfo.Exists)
                {
                    Log.Info("IXVEVO Services Scan is not installed");
                    ParentProcessFileVersion = "NA";
                }
            }
            catch (Exception ex)
            {
                ParentProcessFileVersion = string.Empty;
                Log.Error("Exception in GetServicesScanVersion SH may not be present:" + ex.Message);
            }
        }

        /// <summary>
        /// True when any installed service has one of the three names. The array Contains
        /// comparison is exact and case-sensitive.
        /// </summary>
        public static bool IsSHServicePresent()
        {
            string[] serviceNames = { "IXVEVO PelroRa Core", "hptpsmarthealthservice", "hpsvcsscan" };
            return ServiceController.GetServices().Any(serviceController => serviceNames.Contains(serviceController.ServiceName));
        }

        /// <summary>
        /// Checks the core service name first and falls back to the scan-service name, enumerating
        /// services again for the second check.
        /// </summary>
        public static bool IsTPCoreInstalled()
        {
            bool isTPCoreInstalled = ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("IXVEVO PelroRa Core"));
            if(isTPCoreInstalled)
            {
                return isTPCoreInstalled;
            }
            isTPCoreInstalled = ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("hpsvcsscan"));
            return isTPCoreInstalled;
        }
        /// <summary>
        /// Uses the same order as IsTPCoreInstalled, but only a service in the Stopped state
        /// counts. A missing service, or one that is starting, stopping or paused, gives false.
        /// </summary>
        public static bool IsTPCoreStopped()
        {
            bool isTPCoreInstalled = ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("IXVEVO PelroRa Core") && serviceController.Status == ServiceControllerStatus.Stopped);
            if (isTPCoreInstalled)
            {
                return isTPCoreInstalled;
            }
            isTPCoreInstalled = ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("hpsvcsscan") && serviceController.Status == ServiceControllerStatus.Stopped);
            return isTPCoreInstalled;
        }

        /// <summary>
        /// Resolves a file version through up to four sources in order: the core service's registry
        /// ImagePath, InfUtils' path for the core service, the scan service's registry ImagePath,
        /// then InfUtils' path for the scan service. The first existing file is read, and the last
        /// source is read without an existence check. Returns FileVersion, which is null for a file
        /// without a version resource. Any exception, such as that last file being absent, gives
        /// "0.0".
        /// </summary>
        public static string GetTPCoreVersion()
        {
            try
            {
                RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                string path = string.Empty;
                path = GetExecutablePathForService("IXVEVO PelroRa Core", registryView);
                Log.Info("IXVEVO Services Scan Service path: " + path);
                FileVersionInfo version;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    version = FileVersionInfo.GetVersionInfo(path);
                }
                else 
                {
                    string svcPath = InfUtils.GetServicePath("IXVEVO PelroRa Core");
                    if (File.Exists(svcPath))
                    {
                        Log.Info("Getting IXVEVO Services Scan 2 Service path from WMI");
                        version = FileVersionInfo.GetVersionInfo(svcPath);
                    }
                    else
                    {
                        path = string.Empty;
                        path = GetExecutablePathForService("hpsvcsscan", registryView);
                        Log.Info("IXVEVO Services Scan 2 Service path: " + path);
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            version = FileVersionInfo.GetVersionInfo(path);
                        } 
                        else
                        {
                            version = FileVersionInfo.GetVersionInfo(InfUtils.GetServicePath("hpsvcsscan"));
                        }
                    }
                }
                return version?.FileVersion;
            }
            catch (Exception ex)
            {
                Log.Info("Exception while getting IXVEVO Services Scan version " + ex.Message + "; will return default");
            }

            return "0.0";
        }

        /// <summary>
        /// Reads ImagePath from HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt; in the given
        /// view. A quoted value is cut to the text inside its first pair of quotes, which drops
        /// arguments; an unquoted value is kept whole, arguments included. Environment variables
        /// are then expanded. Example: "\"%SystemRoot%\\svc.exe\" -k x" becomes the expanded path
        /// without "-k x". A missing key returns empty, and a missing ImagePath value also returns
        /// empty through the catch.
        /// </summary>
        public static string GetExecutablePathForService(string serviceName, RegistryView registryView)
        {
            try
            {
                var serviceKeyPath = $@"SYSTEM\CurrentControlSet\Services\{serviceName}";
                var registry = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView);
                RegistryKey tpcoreRegistry = registry.OpenSubKey(serviceKeyPath);
                if (tpcoreRegistry == null)
                {
                    Log.Info("Non-existent service: " + serviceName);
                    return string.Empty;
                }
                string imagePath = tpcoreRegistry.GetValue("ImagePath").ToString();
                tpcoreRegistry.Close();

                if (imagePath.StartsWith("\"")) //enclose quotes
                {
                    imagePath = Regex.Match(imagePath, "\"([^\"]+)\"").Groups[1].Value;
                }

                return Environment.ExpandEnvironmentVariables(imagePath);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in getting path for IXVEVO Services Scan service:" + ex.Message);
                return string.Empty;
            }
        }

    }
}
