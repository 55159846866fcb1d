/*
 * Finds the installed versions of two client applications and runs a client installer silently. A
 * version comes first from the DisplayVersion value under the product code's uninstall key. If
 * that is missing or 0.0, it comes from the file version of a known binary, and an event-log entry
 * notes the fallback. The lookups report failure as 0.0 rather than throwing. EnrollConfigExists
 * checks the shared application-data folder for either enrollment configuration file.
 */
using System;
using CommonHelperLibrary.Utils;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using Newtonsoft.Json;
using System.IO;

namespace TAInstaller.Util
{
    internal class TMUtils
    {
        /// <summary>
        /// appName must be exactly one of the two client names. Any other name leaves registry null
        /// and matches neither file lookup, so the method returns 0.0. On a 64-bit OS the key path
        /// uses Constants.UninstallLocation32, otherwise UninstallLocation. The first client opens
        /// it in the 32-bit view and the second in the 64-bit view. Example: DisplayVersion "2.1.5"
        /// returns 2.1.5, while an empty value or a parse failure falls through to the file lookup.
        /// </summary>
        public static Version GetCurrentAppVersion(string appName, string productCode)
        {
            Version currentVersion = null;
            RegistryKey registry = null;
            try
            {
                string productCodeKeypath;
                if (Environment.Is64BitOperatingSystem)
                {
                    productCodeKeypath = $@"{Constants.UninstallLocation32}\{productCode}";
                }
                else
                {
                    productCodeKeypath = $@"{Constants.UninstallLocation}\{productCode}";
                }

                if (appName == "TM-Client")
                {
                    registry = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry32, productCodeKeypath, true);
                }

                if (appName == "TA-Client")
                {
                    registry = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, productCodeKeypath, true);
                }

                try
                {
                    Log.Info("Registry avail at path :: " + productCodeKeypath);

                    if (registry != null)
                    {
                        string version = Convert.ToString(registry?.GetValue("DisplayVersion"));
                        if (!string.IsNullOrWhiteSpace(version))
                        {
                            currentVersion = new Version(version);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Info("Exception reading " + appName + " Version from registry. error: " + ex.Message);
                }

                // getting version from Dirfile version string if registry doesn't contain
                if (currentVersion == null || currentVersion == new Version())
                {
                    if (!string.IsNullOrEmpty(productCode))
                    {
                        EventLogUtils.WriteEntryInEvents(appName + " version not found in registry, getting version from file. UpgradeCode/ProductCode is: " + productCode, EventLogEntryType.Information, WindowsEventCodes.TMVersionError, "PelroRaUpdater", EventLogEntryType.Information, "HPTADiag");
                    }

                    if (appName == "TM-Client")
                    {
                        currentVersion = GetTMVersionFromFile();
                    }
                    else if (appName == "TA-Client")
                    {
                        currentVersion = GetTAVersionFromService();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info("Exception reading TM/TA Version from Registry, returning empty" + ex.Message);
            }

            return currentVersion ?? new Version();
        }

        /// <summary>
        /// Launches the installer at localPath hidden, waits up to 1800 seconds (30 minutes), and
        /// returns its exit code. Any exception gives ExitCodes.Failed, including reading ExitCode
        /// from a process still running after the timeout.
        /// </summary>
        public static int ExecuteTMProcess(string localPath, bool shouldeHideTray, bool ShowUI)
        {
            // block until all other msiExec.exe calls
            // have exited
            MsiUtils.WaitForMsiExec(5);

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    UseShellExecute = false, // need to set this false to exit app control installations on user end
                    FileName = localPath,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Concatenating null adds nothing, so without the flag the arguments are just
                // "/silent".
                string arguments = "/silent" + (shouldeHideTray ? " HIDETRAY=True" : null);
                Log.Info("Arguments: " + arguments);

                startInfo.Arguments = arguments;
                var proc = Process.Start(startInfo);
                proc.WaitForExit((int)TimeSpan.FromSeconds(1800).TotalMilliseconds);
                return proc.ExitCode;
            }
            catch (Exception ex)
            {
                Log.Error("Problem upgrading DaaS Installer: {0}", ex.Message);
                return (int)ExitCodes.Failed;
            }
        }

        /// <summary>
        /// Reads the file version of the service binary in Constants.TMAgentFolder. A missing file
        /// or an empty FileVersion returns 0.0. A parsable version is logged, written to the event
        /// log and returned. If TryParse fails it sets tmVersion to null, and the final return
        /// passes that null on; GetCurrentAppVersion turns it into 0.0.
        /// </summary>
        public static Version GetTMVersionFromFile()
        {
            Version tmVersion = new Version();

            try
            {
                FileInfo file = new FileInfo(Constants.TMAgentFolder + "\\" + Constants.TM_SERVICE_FILE_NAME);
                Log.Info($"'{file.FullName}' file exists :: [{file.Exists}]");
                if (!file.Exists)
                {
                    return tmVersion;
                }

                FileVersionInfo versionFileInfo = FileVersionInfo.GetVersionInfo(Constants.TMAgentFolder + "\\" + Constants.TM_SERVICE_FILE_NAME);
                if (versionFileInfo != null && !string.IsNullOrWhiteSpace(versionFileInfo.FileVersion) && Version.TryParse(versionFileInfo.FileVersion, out tmVersion))
                {
                    string message = "Found TM version from " + Constants.TM_SERVICE_FILE_NAME + ", Version:" + tmVersion.ToString();
                    Log.Info(message);
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TMVersionError, "PelroRaUpdater", EventLogEntryType.Information, "HPTADiag");
                    return tmVersion;
                }
            }
            catch (Exception ex)
            {
                Log.Error("While getting TM version from file :: " + ex.Message);
            }

            return tmVersion;
        }

        /// <summary>
        /// Follows the same pattern for the service binary found through InfUtils.GetServicePath.
        /// An empty path returns 0.0, an unparsable non-empty version returns null from TryParse,
        /// and exceptions thrown before parsing are logged at Info level and give 0.0.
        /// </summary>
        internal static Version GetTAVersionFromService()
        {
            Version taVersion = new Version();

            try
            {
                string svcPath = InfUtils.GetServicePath("HPTouchpointAnalyticsService");
                if (string.IsNullOrEmpty(svcPath))
                {
                    Log.Info("'HPTouchpointAnalyticsService' :: no service path found.");
                    return taVersion;
                }
                Log.Info($"'HPTouchpointAnalyticsService' service path :: '{svcPath}'");

                FileVersionInfo versionFileInfo = FileVersionInfo.GetVersionInfo(svcPath);
                if (versionFileInfo != null && !string.IsNullOrWhiteSpace(versionFileInfo.FileVersion) && Version.TryParse(versionFileInfo.FileVersion, out taVersion))
                {
                    string message = "Found TA version from HPTouchpointAnalyticsService, Version:" + taVersion.ToString();
                    Log.Info(message);
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TAVersionError, "PelroRaUpdater", EventLogEntryType.Information, "HPTADiag");
                    return taVersion;
                }
            }
            catch (Exception ex)
            {
                Log.Info("While getting TA version from file :: " + ex.Message);
            }

            return taVersion;
        }
        
        /// <summary>
        /// Returns whether enroll_config.json or enroll_config.ini exists in the application folder
        /// under CommonApplicationData. The nullable return is never null here.
        /// </summary>
        public static bool? EnrollConfigExists()
        {
            string appRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velvito-Calmelix", "IXVEVO Touchpoint Manager");
            string jsonConfigIdentificationPath = Path.Combine(appRootFolder, "enroll_config.json");
            string iniConfigIdentificationPath = Path.Combine(appRootFolder, "enroll_config.ini");
            return File.Exists(jsonConfigIdentificationPath) || File.Exists(iniConfigIdentificationPath);
        }
    }
}
