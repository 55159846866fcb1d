/*
 * Manages the null driver package for the TA device and the TA service that goes with it. From the
 * downloaded configuration and the install state it decides whether to install or remove the
 * driver. To install, it extracts the embedded INF, catalog and certificate to a temp folder and
 * runs pnputil through cmd.exe to add, install or delete driver packages. It finds the installed
 * driver through a WMI query, through the device class registry key, or by reading DriverVer from
 * INF files on the DevicePath search list, and keeps the last WMI result in _cached, which every
 * pnputil run clears. The static constructor loads _infDetail once, and most decisions use its
 * toggle, its latest version and its expired and known driver lists. The service methods find the
 * service binary path, persist a driver-store path so the service can be recreated later,
 * uninstall the service, and force an MSI repair when a driver-store service exists next to an MSI
 * install.
 */
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Model;
using TAInstaller.Util.Recovery;

namespace TAInstaller.Util
{
    /// <summary>
    /// All members are static, and the shared state lives in two fields: _infDetail holds the
    /// configured driver data and _cached holds the last detected driver, both seen by every caller
    /// in the process.
    /// </summary>
    internal class InfUtils
    {
        /// <summary>
        /// Policy key that GetFusionSalt reads first, in the registry's default view.
        /// </summary>
        private static string _regLocation = "SOFTWARE\\Policies\\IXVEVO";

        /// <summary>
        /// The same policy key under WOW6432Node; GetFusionSalt reads it only when the first
        /// location leaves either value empty.
        /// </summary>
        private static string _regLocation32 = "SOFTWARE\\WOW6432Node\\Policies\\IXVEVO";

        /// <summary>
        /// Prefix of the manifest resource names: a resource is looked up as this prefix plus a
        /// file name, so the certificate resolves to "TAInstaller.Resources.hpinc.cer".
        /// </summary>
        private static readonly string _resourceFolder = "TAInstaller.Resources.";

        /// <summary>
        /// Prefix for the driver package resources; for the INF it gives
        /// "TAInstaller.Resources.FusionNullDriver.hpanalyticscomp.inf".
        /// </summary>
        private static readonly string _baseResourceFolder = _resourceFolder + "FusionNullDriver.";

        /// <summary>
        /// Catalog files that ExtractEmbeddedCatFiles writes next to the INF, so the folder handed
        /// to pnputil holds the whole package.
        /// </summary>
        private static readonly string[] _nullDriverCatFilenames = { "hpanalyticscompx64.cat" };

        private static readonly string _nullInfFilename = "hpanalyticscomp.inf";

        /// <summary>
        /// Recomputed on every access from Constants.TAINSTALLER_LOGFOLDER_TEMP.
        /// ExtractEmbeddedHPCertificate writes the certificate here, InstallHPCertificate loads it,
        /// and CleanUpInfFiles deletes it.
        /// </summary>
        private static string _hpCertificateFilePath => Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "hpinc.cer");

        /// <summary>
        /// Working folder for the extracted package. It is created before extraction and deleted
        /// recursively by CleanUpInfFiles.
        /// </summary>
        private static string _extractDriverFolder => Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "FusionNullDriver");

        /// <summary>
        /// Exit code that RunPnpUtil reports as success. For the install step,
        /// InitiateNullDriverInstall reads the raw exit code instead and also accepts 259.
        /// </summary>
        private const int INSTALL_SUCCESS = 0;

        /// <summary>
        /// Bare executable name; cmd.exe resolves it through the search path when RunPnpUtil
        /// launches it.
        /// </summary>
        private static string _pnputilPath => "pnputil";

        /// <summary>
        /// The static constructor replaces this with the configured object when downloaded
        /// configuration exists. Otherwise this default instance stays and supplies the toggle and
        /// the driver lists.
        /// </summary>
        private static FusionNullDriver _infDetail = new FusionNullDriver();

        // cache driver properties to avoid overhead
        private static DriverProperties _cached = null;

        /// <summary>
        /// Runs once, before the first use of the class. Configuration downloaded after that point
        /// is only picked up by calling ExtractNullDriverInfoFromConfig again.
        /// </summary>
        static InfUtils()
        {
            ExtractNullDriverInfoFromConfig();
        }

        /// <summary>
        /// Gets the null driver toggle as a property
        /// </summary>
        public static bool IsNullDriverToggleEnabled => _infDetail.Enabled;

        /// <summary>
        /// Driver info ( expired/ latest driver info)
        /// </summary>
        internal static void ExtractNullDriverInfoFromConfig()
        {
            var config = TAIConfig.GetInstance();
            // Without downloaded configuration the current _infDetail is kept, so a later call
            // never resets it to a default object.
            if (config.IsDownloadedConfigAvailable())
            {
                _infDetail = config.ReadObject<FusionNullDriver>("FusionNullDriver");
            }
        }

        /// <summary>
        /// Check If Fusion TA driver is current installed or not
        /// </summary>
        /// <returns>Is Installed or not</returns>
        public static bool IsFusionTADriverInstalled(bool refresh = true)
        {
            try
            {
                // Without a DriverProperties argument, GetDriverFromWmi only reports whether any
                // device matching the hardware IDs in GetInstalledDriverW is present, whatever its
                // version. With refresh false it reuses the cached detection when one exists.
                return GetDriverFromWmi(refresh: refresh);
            }
            catch (Exception ex)
            {
                Log.Info($"{ex.Message}");
            }

            // Reached only after an exception, because a normal true or false result has already
            // returned above.
            Log.Info("Tac is not as a fusion driver.");

            return false;
        }

        /// <summary>
        /// Returns Fusion null driver Properties
        /// </summary>
        /// <returns>TA Application object containing Target Content and Origin Content</returns>
        public static TAApplication GetFusionSalt()
        {
            Log.Info("Trying to get Fusion salt data");
            // Starts empty so the caller always gets an object, even when both registry locations
            // are missing or reading them throws.
            TAApplication targetContent = new TAApplication(string.Empty);

            try
            {
                // OpenSubKey returns null when the policy key is missing; fusionSalt is then null
                // and the 32-bit view below is consulted.
                var fusionSalt = Registry.LocalMachine.OpenSubKey(_regLocation, true)?.OpenSubKey("IXVEVO Analytics");

                if (fusionSalt != null)
                {
                    // Sets Target Content from registry
                    targetContent.AddTargetContent(Convert.ToString(fusionSalt.GetValue("TargetContent", string.Empty)));

                    // Sets Origin Content from registry
                    targetContent.AddOriginContent(Convert.ToString(fusionSalt.GetValue("OriginContent", string.Empty)));
                }

                // The second location is read when either value is still empty after the first
                // lookup, and it is read for both values.
                if (string.IsNullOrEmpty(targetContent.TargetContent) || string.IsNullOrEmpty(targetContent.OriginContent))
                {
                    // Opened with write access like the first lookup. An access failure lands in
                    // the catch, and the object filled so far is returned.
                    fusionSalt = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_regLocation32, true)?.OpenSubKey("IXVEVO Analytics");
                    if (fusionSalt != null)
                    {
                        targetContent.AddTargetContent(Convert.ToString(fusionSalt.GetValue("TargetContent", string.Empty)));
                        targetContent.AddOriginContent(Convert.ToString(fusionSalt.GetValue("OriginContent", string.Empty)));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"{ex.Message}");
            }

            return targetContent;
        }

        /// <summary>
        /// Checks existence of fusion product key (hardcoded guid) by reading DisplayVersion
        /// and then deletes it
        /// </summary>
        public static void DeleteFusionProductKey()
        {
            try
            {

                // The key and its product subkey are disposed by the using blocks; the "?." lets a
                // missing uninstall key fall through without opening anything.
                using (RegistryKey uninstallKey = RegistryUtils.UninstallRegistryKey)
                {
                    using (RegistryKey productKey = uninstallKey?.OpenSubKey("{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}", true))
                    {
                        if (productKey != null)
                        {
                            object versionObj = productKey.GetValue("DisplayVersion");
                            if (versionObj != null && new Version(versionObj as string) == new Version("255.255.65535.0"))
                            {
                                Log.Info("Deleting fusion product registry key.");
                                // The delete goes through the parent uninstall key while
                                // productKey is still open from the enclosing using block.
                                RegistryUtils.DeleteRegSubKey(uninstallKey, "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error deletng fusion product key. " + e);
            }
        }

        /// <summary>
        /// Executes null driver install by extracting inf and certificate and then running pnputil
        /// </summary>
        /// <returns></returns>
        internal static bool InitiateNullDriverInstall()
        {
            // The folder must exist before ExtractEmbeddedInf and ExtractEmbeddedCatFiles write
            // into it.
            if (!Directory.Exists(_extractDriverFolder))
                Directory.CreateDirectory(_extractDriverFolder);

            var result = false;
            // extracting certificate before adding inf
            if (InstallHPCertificate())
            {
                // Both extractions must succeed, and the && skips the catalog files when the INF
                // fails. Either failure skips pnputil and falls through to cleanup with result
                // false.
                if (ExtractEmbeddedInf() && ExtractEmbeddedCatFiles())
                {
                    var infPath = Path.Combine(_extractDriverFolder, _nullInfFilename);
                    // "-a" only adds the package to the driver store; RunPnpUtil counts it as done
                    // when the exit code is 0.
                    if (RunPnpUtil($@"-a ""{infPath}"""))
                    {
                        // handle expired fusion null drivers
                        if (!HandleExpiredNullDrivers())
                        {
                            // When removing an expired driver fails, the install of the latest is
                            // skipped, yet true is returned so the installer run carries on.
                            var expireMsg = "Found expired drivers but failed to remove successfully. Continuing TAI-Execution";
                            Log.Info(expireMsg);
                            EventLogUtils.LogEventInBoth(expireMsg, nameof(InitiateNullDriverInstall), WindowsEventCodes.NullDriverInstallIgnored);

                            return true;
                        }

                        // Install the driver
                        var msg = string.Empty;
                        int exitCode;
                        // "-i -a" adds and installs. The exit code is read directly because
                        // RunPnpUtil's bool result accepts only 0, while 259 is also handled as
                        // success below.
                        RunPnpUtil($@"-i -a ""{infPath}""", out exitCode);

                        CleanUpInfFiles(); // irrespective of the result clean up files

                        switch (exitCode)
                        {
                            case INSTALL_SUCCESS:
                            // 259 gets the same handling as 0: success message, result true and
                            // the pause below.
                            case 259:
                                result = true;
                                msg = $"Installed driver successfully! ({_infDetail.Latest.Version})";

                                // Blocks the calling thread; DoNullDriverInstallation and
                                // InstallFusionNullDriver wait through this pause before they
                                // check the outcome.
                                Thread.Sleep(TimeSpan.FromMinutes(3)); //sleeping for 3 minutes after installing null driver
                                break;
                            default:
                                msg = $"Failed to install driver ({_infDetail.Latest.Version})";
                                break;
                        }

                        Log.Info(msg);
                        EventLogUtils.LogEventInBoth(msg, nameof(InitiateNullDriverInstall), WindowsEventCodes.FusionNullDriver);
                        return result;
                    }

                    // Reached when adding the package failed. A fresh WMI read, not the cache,
                    // checks whether the device already runs any configured null driver version.
                    // If it does, the failure to add the latest is tolerated and true is returned;
                    // otherwise false ends the install.
                    if (!_infDetail.Contains(GetInstalledDriverW(printLog: false)))
                    {
                        string errorMessage = "Failed to add null driver. and no Null driver was found on device, uninstalling TA";
                        Log.Info(errorMessage);
                        EventLogUtils.LogEventInBoth(errorMessage, nameof(InitiateNullDriverInstall), WindowsEventCodes.NullDriverInstallFailed);
                        return false;
                    }
                    else
                    {
                        string consoleInfoMessage = "Null driver is present on the system; but is not the latest one; continuing installer execution";
                        Log.Info(consoleInfoMessage);

                        EventLogUtils.LogEventInBoth(consoleInfoMessage, nameof(InitiateNullDriverInstall), WindowsEventCodes.FusionNullDriver);
                        return true;
                    }
                }
            }
            // Reached when the certificate install or either extraction failed; the extracted
            // files are removed and result is still false.
            CleanUpInfFiles();
            return result;
        }

        /// <summary>
        /// Check For Fusion Driver
        /// </summary>
        public static bool DoNullDriverInstallation()
        {
            // The configuration toggle gates the whole flow: when it is off, nothing is installed
            // or removed and false is returned.
            if (!IsNullDriverToggleEnabled)
            {
                Log.Info("null inf not supported from config");
                return false;
            }

            // When the install state is disabled, the NoOp and component checks are skipped and
            // the normal detection below runs.
            if (InstallState.CurrentState.Disabled) // works in case feature is disabled
            {
                Log.Info("Feature disabled, continue with existing flow");
            }
            else
            {
                // NoOp state returns false without changing any driver.
                if (InstallState.CurrentState.IsNoOp)
                {
                    Log.Info($"null inf not supported for NoOp state");
                    return false;
                }
                // additional safety against incorrect telemetry upload ( not starting null driver if TA is not to be installed)
                if (!InstallState.CurrentState.Allows(Components.NullInf))
                {
                    Log.Info($"null inf not supported for device state");
                    // When the device state does not allow the NullInf component, any installed
                    // configured null driver is removed. That method always returns true, so this
                    // path reports true.
                    return InitiateNullDriverUnInstall();
                }
            }

            bool result = false;
            // Installs only when a device with the hardware IDs exists and its driver is not the
            // configured latest. Both checks pass refresh false, so one cached WMI query can serve
            // both. For example, an installed driver equal to _infDetail.Latest skips to the log
            // below.
            if (IsFusionTADriverInstalled(false) && !IsNullDriverInstalled(checkLatest: true, refresh: false))
            {
                if (InstallFusionNullDriver())
                {
                    string msg = "Null driver installed successfully. Deleting registry";
                    Log.Info(msg);

                    EventLogUtils.LogEventInBoth(msg, "HandleFusionDriverInstallation", WindowsEventCodes.NullDriverInstallSuccess);
                    result = true;
                }
                else
                {
                    string msg = "No null driver found. Waiting for next run for retry";
                    Log.Info(msg);

                    EventLogUtils.LogEventInBoth(msg, "HandleFusionDriverInstallation", WindowsEventCodes.NullDriverInstallFailed);
                }

                // The product uninstall entry is handled after both outcomes;
                // DeleteFusionProductKey removes it only when its DisplayVersion matches.
                DeleteFusionProductKey();
            }
            else
            {
                Log.Info("This is a non fusion device or Null driver was already installed");
            }

            return result;
        }


        /// <summary>
        /// Gets all Null drivers and attempts to remove expired ones
        /// </summary>
        /// <returns></returns>
        private static bool HandleExpiredNullDrivers()
        {
            // Expired entries are taken in DateOfUpdate order, newest first.
            var nonLatestNullDrivers = _infDetail.ExpiredDrivers.OrderByDescending(driver => driver.DateOfUpdate);
            foreach (var driver in nonLatestNullDrivers ?? Enumerable.Empty<DriverProperties>())
            {
                // GetDriverName asks WMI whether the installed driver matches this expired entry.
                // On a match it fills driver.InfName from the device and returns it; otherwise it
                // returns an empty string.
                string driverName = GetDriverName(driver);
                if (!string.IsNullOrWhiteSpace(driverName))
                {
                    // The first failing action stops the loop and returns false, so the remaining
                    // older entries are left unprocessed.
                    if (!PerformDriverAction(driver))
                    {
                        Log.Error($"Failed to perofrm {driver.ActionOnExpire} for {driverName}[{driver.Version}]");
                        return false;
                    }
                    else
                    {
                        Log.Info($"Successfully performed {driver.ActionOnExpire} on {driver.InfName}");
                    }
                }
                else
                {
                    // An expired entry that is not installed counts as handled, and the loop
                    // continues.
                    Log.Info("Expired driver :: Not found");
                }
            }
            return true;
        }

        /// <summary>
        /// Only the exact Delete action runs pnputil; None and every other value return true
        /// without running anything. The INF name comes from the installed device, as filled in by
        /// GetDriverName.
        /// </summary>
        private static bool PerformDriverAction(DriverProperties driver)
        {
            string driveCommand = string.Empty;
            switch (driver.ActionOnExpire)
            {
                case DriverProperties.ExpireAction.None:
                    return true;

                case DriverProperties.ExpireAction.Delete:
                    driveCommand = @"/delete-driver {0} /uninstall /force";
                    break;

                default:
                    return true;
            }

            // The INF name replaces {0}, giving "/delete-driver <inf> /uninstall /force", which
            // removes the package from the store and from the devices using it.
            var result = RunPnpUtil(string.Format(driveCommand, driver.InfName));
            // A fixed three-minute pause follows every delete attempt, whether it succeeded or
            // not.
            Thread.Sleep(TimeSpan.FromMinutes(3));

            // An action carrying the NonCritical flag counts as success even when pnputil failed;
            // otherwise pnputil's result decides.
            return driver.ActionOnExpire.HasFlag(DriverProperties.ExpireAction.NonCritical) || result;
        }

        /// <summary>
        /// Delete Driver files from temprary path
        /// </summary>
        private static void CleanUpInfFiles()
        {
            // Errors are logged and not rethrown, so cleanup never breaks the caller's flow; the
            // certificate is deleted even when the folder was already gone.
            try
            {
                if (Directory.Exists(_extractDriverFolder))
                {
                    Directory.Delete(_extractDriverFolder, true);
                }

                if (File.Exists(_hpCertificateFilePath))
                {
                    File.Delete(_hpCertificateFilePath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in CleanUpInfFiles(): " + ex.Message);
            }
        }

        /// <summary>
        /// Executes null driver Uninstall
        /// </summary>
        /// <returns></returns>
        internal static bool InitiateNullDriverUnInstall()
        {
            DriverProperties driver;
            // The number of configured drivers caps the passes. With 3 drivers the loop runs at
            // most 3 times (limit 3→2, 2→1, 1→0 stops). With 0 the do-while still runs once,
            // because the check comes after the body.
            var limit = _infDetail.Drivers.Count;

            do
            {
                // Reads the device class registry key rather than WMI, so each pass sees the
                // driver the device has after the previous delete.
                driver = GetInstalledDriverR();
                // Stops when no matching device is found or its driver is not in the configured
                // set, so drivers outside the configuration are never deleted.
                if (driver == null || !_infDetail.Contains(driver))
                {
                    Log.Info("Null driver not found; exiting uninstall");
                    break;
                }

                // A failed delete is retried once at once without waiting. The retry's result is
                // not checked, and the next pass reads the registry again.
                if (!UnInstallDriver(driver.InfName, false))
                {
                    Log.Info($"retrying once for failure case {limit}");

                    UnInstallDriver(driver.InfName, false);
                }
                else
                {
                    Log.Info("Uninstall success! moving to next ...");
                }
            } while (driver != null && --limit > 0);

            try
            {
                // Recreates the service from the persisted path when the installer type is Inf.
                // Any exception is logged and ignored, and the method still returns true.
                RestoreInfServiceIfRequired();
            }
            catch
            {
                Log.Info("Exception while recovering INF service");
            }

            return true;
        }

        /// <summary>
        /// Checks if any null driver is installed in current configuration
        /// </summary>
        /// <param name="checkLatest"> if true return expect only the latest null driver</param>
        /// <param name="refresh">get the results again</param>
        /// <returns></returns>
        public static bool IsNullDriverInstalled(bool checkLatest = false, bool refresh = true)
        {
            // Queries WMI again when refresh is requested or nothing is cached. The result is
            // stored even when null, and a null cache forces a query on the next call. Driver
            // details are logged only for the latest-version check.
            var installedDriver = (refresh || _cached == null) ? GetInstalledDriverW(printLog: checkLatest) : _cached;
            _cached = installedDriver;

            // checkLatest compares against the configured latest version only; otherwise any
            // version in the configured set counts as installed.
            var isNullDriverInstalled = checkLatest ? _infDetail.Latest.Equals(installedDriver) : _infDetail.Contains(installedDriver);
            Log.Info($"{(checkLatest ? "Latest " : "")}null-driver{refresh} was {(isNullDriverInstalled ? "found" : "not found")}");

            return isNullDriverInstalled;
        }

        /// <summary>
        /// Checks driver by wmi and returns inf name of driver not matched info
        /// </summary>
        /// <param name="driver">driver properties</param>
        /// <returns></returns>
        protected static string GetDriverName(DriverProperties driver)
        {
            try
            {
                // A match returns the INF name taken from the installed device, which
                // GetDriverFromWmi has just written into driver.
                if (GetDriverFromWmi(driver))
                {
                    return driver.InfName;
                }
            }
            catch (Exception ex)
            {
                // On an exception the method logs it and returns an empty string, the same as not
                // found.
                Log.Info($"{ex}");
            }

            Log.Info("Driver Not found!");
            return string.Empty;
        }

        /// <summary>
        /// Performes wmi query to get inf and populates it to given properties
        /// if no properties are emitted returns a truthy check if driver exists
        /// </summary>
        /// <param name="driver">driver properties</param>
        private static bool GetDriverFromWmi(DriverProperties driver = null, bool refresh = true)
        {
            // refresh defaults to true, so calls that don't pass it always query WMI again and
            // overwrite the cache.
            var installedDriver = (refresh || _cached == null) ? GetInstalledDriverW() : _cached;
            _cached = installedDriver;

            if (driver == null)
            {
                // Without an expected driver this is a presence check only; the version and the
                // configuration lists are ignored.
                return installedDriver != null;
            }

            // The installed InfName, or null when nothing is installed, is copied into the
            // caller's object before the comparison. The caller sees that name even when Equals
            // returns false.
            driver.InfName = installedDriver?.InfName;
            return driver.Equals(installedDriver);
        }

        /// <summary>
        /// method to get embeded driver version
        /// </summary>
        /// <returns>embeded driver version</returns>
        internal static DriverProperties GetEmbededVersion()
        {
            // Returned as an empty object, not null, when the INF can't be extracted;
            // GetInstalledDriverF can still return null when it can't parse the file.
            var driver = new DriverProperties();

            if (!FileSystemUtils.DirectoryExist(_extractDriverFolder))
            {
                FileSystemUtils.CreateDirectory(_extractDriverFolder);
            }

            // extracting Inf File.
            if (ExtractEmbeddedInf())
            {
                // Because the argument is a full path, Path.Combine inside GetInstalledDriverF
                // returns it unchanged for every search root. The extracted file is read as long
                // as DevicePath yields at least one entry.
                driver = GetInstalledDriverF(Path.Combine(_extractDriverFolder, _nullInfFilename));
            }

            // The temp files are removed right after reading, whether or not the extraction or the
            // parse succeeded.
            CleanUpInfFiles();
            return driver;
        }
        /// <summary>
        /// gets Installed Driver Version
        /// </summary>
        /// <param name="printLog"> print the details of the driver in logs</param>
        /// <returns>BRIDELIN Driver Version</returns>
        public static DriverProperties GetInstalledDriverR(bool printLog = false)
        {
            // Stays null when no device matches or the registry can't be read.
            var driver = null as DriverProperties;
            try
            {
                // Builds the relative path "SYSTEM\CurrentControlSet\Control\Class\{…}", the
                // device setup class key under HKLM.
                var hardwareInstanceId = Path.Combine(
                    "SYSTEM",
                    "CurrentControlSet",
                    @"Control\Class\{5c4c3332-344d-483c-8739-259e934c9cc8}"
                );

                using (var hardwareKey = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Default, hardwareInstanceId, true))
                {
                    if (hardwareKey != null)
                    {
                        var keys = hardwareKey.GetSubKeyNames().ToList();
                        // Each subkey is one device instance of that class. Subkeys that can't be
                        // opened are skipped.
                        foreach (var key in keys ?? Enumerable.Empty<string>())
                        {
                            using (var subKey = hardwareKey.OpenSubKey(key))
                            {
                                if (subKey == null)
                                {
                                    continue;
                                }

                                // A missing value becomes an empty string. Lowercasing makes the
                                // comparison with the lowercase literal IDs case-insensitive.
                                var hwId = (RegistryUtils.ReadValue<string>(subKey, "matchingdeviceid") ?? string.Empty).ToLower();
                                // The first instance with either hardware ID wins, and the loop
                                // breaks.
                                if (hwId == "swc\\hpanalytics" || hwId == "swc\\hpa000c")
                                {
                                    Log.Info("Found driver in registry");
                                    // Only Version and InfName are filled here; DateOfUpdate stays
                                    // unset, unlike in the WMI and INF-based readers.
                                    driver = new DriverProperties
                                    {
                                        Version = RegistryUtils.ReadValue<string>(subKey, "driverversion"),
                                        InfName = RegistryUtils.ReadValue<string>(subKey, "infpath")
                                    };

                                    if (printLog)
                                    {
                                        Log.Info("Hardware ID      : " + hwId);
                                        Log.Info("Inf Name         : " + driver.InfName);
                                        Log.Info("Driver Version   : " + driver.Version);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Log.Info(err.Message + " for reading value from registry");
            }

            return driver;
        }

        /// <summary>
        /// Gets Trusted version of driver from wmi
        /// </summary>
        /// <param name="printLog"> print the details of the driver in logs</param>
        /// <returns>BRIDELIN Driver Version</returns>
        public static DriverProperties GetInstalledDriverW(
            string query = @"(HardWareID='SWC\\HPAnalytics' OR HardWareID='SWC\\HPA000C')",
            bool printLog = false)
        {
            var driver = null as DriverProperties;

            try
            {
                // The query text is appended verbatim as the WHERE clause. In the default, each
                // "\\" is the WQL escape for a single backslash in the hardware ID.
                var wmiQuery = new ManagementObjectSearcher(new SelectQuery(@"SELECT * FROM Win32_PnPSignedDriver WHERE " + query));
                using (var searcher = wmiQuery)
                {
                    using (var collection = searcher.Get())
                    {
                        // Only the first returned object is used; every branch below ends with a
                        // break.
                        foreach (var obj in collection)
                        {
                            try
                            {
                                // Prefers the DriverVer of the INF file, found through the
                                // DevicePath roots. It falls back to the WMI properties only when
                                // no INF could be parsed.
                                driver = GetInstalledDriverF(obj.GetPropertyValue("InfName").ToString());
                                if (driver == null)
                                {
                                    Log.Info("Fall back to wmi data");
                                    // DriverDate is a CIM datetime string, converted and written
                                    // as yyyyMMdd like the INF-based date. A missing date passes
                                    // "" to the converter, which throws into the catch below.
                                    driver = new DriverProperties()
                                    {
                                        InfName = obj.GetPropertyValue("InfName").ToString(),
                                        Version = obj.GetPropertyValue("DriverVersion").ToString(),
                                        DateOfUpdate = ManagementDateTimeConverter.ToDateTime(obj.GetPropertyValue("DriverDate")?.ToString() ?? "").ToString("yyyyMMdd"),
                                    };
                                }

                                if (printLog)
                                {
                                    Log.Info($"Inf Name         : {obj.GetPropertyValue("InfName")}");
                                    Log.Info($"Hardware ID      : {obj.GetPropertyValue("HardWareID")}");
                                    Log.Info($"Driver Version   : {obj.GetPropertyValue("DriverVersion")}");
                                    Log.Info($"Driver Date      : {obj.GetPropertyValue("DriverDate")}");
                                    Log.Info($"Driver Date (obj): {driver.DateOfUpdate}");
                                }

                                break;
                            }
                            catch (Exception ex)
                            {
                                // An empty object rather than null, so callers that test for null
                                // still treat the device as present.
                                Log.Info($"Atleast one driver was found but exception : {ex}");
                                driver = new DriverProperties();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"{ex}");
                // An outer failure, such as WMI being unavailable, yields null, the same as no
                // device found.
                driver = null;
            }

            return driver;
        }

        private static DriverProperties GetInstalledDriverF(string infName)
        {
            var driver = null as DriverProperties;
            try
            {
                // A null search list becomes an empty array, so the loop doesn't run and null is
                // returned.
                var drvSearchPath = ReadDevicePaths() ?? new string[] { };

                string infPath = "";
                foreach (var rootPath in drvSearchPath)
                {
                    // Each DevicePath root is combined with the name; root R and name X.inf give
                    // R\X.inf.
                    infPath = Path.Combine(rootPath, infName);
                    try
                    {
                        // When the file can't be opened, the exception reaches the outer catch
                        // below, which logs it and moves on to the next root.
                        using (var infReader = new SetupINFReader(infPath))
                        {
                            try
                            {
                                // DriverVer holds "date,version": field 1 is the date and field 2
                                // the version string.
                                string dateTime = infReader.GetStringValue("Version", "DriverVer", 1);
                                string version = infReader.GetStringValue("Version", "DriverVer", 2);

                                // The date must match MM/dd/yyyy and is rewritten as yyyyMMdd, so
                                // dates from INF files and from WMI compare as the same text.
                                if (DateTime.TryParseExact(dateTime, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dt))
                                {
                                    driver = new DriverProperties()
                                    {
                                        Version = version,
                                        DateOfUpdate = dt.ToString("yyyyMMdd"),
                                        InfName = infName
                                    };
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Info($"Inf read failure for {infName}: {e}");
                            }
                            // The first root whose INF opens ends the search, whether or not
                            // DriverVer parsed; later roots are tried only after an open failure.
                            break;
                        }
                    }
                    catch (Exception err)
                    {
                        Log.Info($"Inf open error {err}");
                        driver = null;
                    }
                }
            }
            catch (Exception err)
            {
                Log.Info("Inf name Fetch error " + err.Message);
                driver = null;
            }

            return driver;
        }

        public static string GetServicePath(string serviceName)
        {
            string ServicePath = string.Empty;
            try
            {
                // A WMI object path keyed by service name. Get() throws when no such service
                // exists, and the catch turns that into an empty string.
                ManagementObject info = new ManagementObject("Win32_Service.Name='" + serviceName + "'");
                info.Get();
                if (info != null)
                {
                    // Quotes are trimmed only at the ends of PathName, so "\"…\\svc.exe\"" becomes
                    // the bare path. A null PathName makes the method return null.
                    ServicePath = (info["PathName"])?.ToString().Trim('"');
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error in GetServicePath() : " + ex.Message);
                ServicePath = string.Empty;
            }
            return ServicePath;
        }

        /// <summary>
        /// Migrates To Msi Service
        /// </summary>
        public static bool RemoveInfService()
        {
            try
            {
                // The service name is matched case-insensitively.
                var infService = ServiceController.GetServices().FirstOrDefault(_o => _o.ServiceName.ToLower() == "HPTouchpointAnalyticsService".ToLower());
                if (infService == null)
                {
                    Log.Error("Error in retriving service information: HPTouchpointAnalyticsService");
                    // A missing service, an unknown path and a path outside the driver store all
                    // return true: nothing to remove counts as success, and false comes only after
                    // an exception.
                    return true;
                }
                string ServicePath = GetServicePath(infService.ServiceName);

                if (string.IsNullOrEmpty(ServicePath))
                {
                    Log.Error("TA service path is null or empty: " + infService.ServiceName);
                    return true;
                }

                // Only a service whose binary path contains "driverstore", ignoring case, is
                // removed.
                if (!ServicePath.ToLower().Contains("driverstore"))
                {
                    Log.Info("Service is not running from drivestore. Skipped removing service: " + infService.ServiceName);
                    return true;
                }

                // A service that can't be stopped and isn't already stopped throws, which makes
                // the method return false.
                if (infService.CanStop)
                {
                    infService.Stop();
                }
                else if (infService.Status != ServiceControllerStatus.Stopped)
                {
                    throw new Exception("Cannot stop fusion ta service.");
                }

                // WaitForStatus throws a timeout after 3 seconds if the service has not stopped;
                // the catch logs it and returns false.
                infService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(3));
                Console.WriteLine(":: wait end ::");

                // ServiceInstaller.Uninstall removes the service registration named by
                // ServiceName. The context gets the temp folder as its log path and no parameters.
                var installer = new ServiceInstaller();
                var context = new InstallContext(Constants.TAINSTALLER_LOGFOLDER_TEMP, null);

                installer.Context = context;
                installer.ServiceName = infService.ServiceName;
                installer.Uninstall(null);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error in RemoveInfService() " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Installs Fusion Null driver if not already installed
        /// </summary>
        /// <returns></returns>
        public static bool InstallFusionNullDriver()
        {
            try
            {
                Log.Info("Installing Null driver inf");
                // The return value is ignored; success is judged by detecting the driver again
                // below.
                InitiateNullDriverInstall();
                // refresh is false, but every pnputil run clears _cached, so after an install
                // attempt this queries WMI again. Only when pnputil never ran is an earlier cached
                // result reused. Any configured version counts, not only the latest.
                if (InfUtils.IsNullDriverInstalled(false, false))
                {
                    EventLogUtils.WriteEntryInEvents(
                        "Successfully installed Null Driver over Fusion",
                        EventLogEntryType.Information,
                        WindowsEventCodes.NullDriverInstallSuccess,
                        "HPTADiag",
                        EventLogEntryType.Error,
                        "HPTAClient"
                    );

                    return true;
                }
            }
            catch (Exception ex)
            {
                string message = "Failed to install null driver, exception: " + ex.Message;
                EventLogUtils.WriteEntryInEvents(
                    message,
                    EventLogEntryType.Information,
                    WindowsEventCodes.NullDriverInstallFailed,
                    "HPTADiag",
                    EventLogEntryType.Error,
                    "HPTAClient"
                );

                Log.Error(message);
            }
            return false;
        }

        /// <summary>
        /// Runs pnputil with the given argument string
        /// </summary>
        /// <param name="cmdArguments"></param>
        /// <returns></returns>
        internal static bool RunPnpUtil(string cmdArguments)
        {
            // Keeps only the success flag and discards the exit code.
            return RunPnpUtil(cmdArguments, out int exitCode);
        }

        /// <summary>
        /// Runs pnputil with the given argument string
        /// </summary>
        /// <param name="cmdArguments"></param>
        /// <param name="exitCode"></param>
        /// <returns></returns>
        internal static bool RunPnpUtil(string cmdArguments, out int exitCode)
        {
            var result = false;
            // -1 is what callers see when the process never starts and the catch runs.
            exitCode = -1;

            try
            {
                Process process = new Process();
                // Runs through "cmd.exe /c", so the pnputil name is resolved by cmd, with no
                // window and with output redirected.
                var startInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = Constants.CMD_EXE,
                    RedirectStandardError = true,
                    Arguments = $@"/c {_pnputilPath} {cmdArguments}",
                    RedirectStandardOutput = true
                };

                process.StartInfo = startInfo;

                Log.Info($"Running pnputil command line: {startInfo.Arguments}");
                process.Start();
                // Waits without a timeout for pnputil to finish; standard output is read
                // afterwards, for logging only.
                process.WaitForExit();
                exitCode = process.ExitCode;
                result = exitCode == INSTALL_SUCCESS;
                var output = process.StandardOutput.ReadToEnd();

                // A non-zero exit code is logged twice, the second time with the arguments and
                // output, and also written to the event logs.
                if (!result)
                {
                    var msg = $"pnp util failed, exit Code: {process.ExitCode}";
                    Log.Warning(msg);

                    msg += $"pnp util failed {cmdArguments}, output: {output}.";
                    Log.Warning(msg);
                    EventLogUtils.LogEventInBoth(msg, nameof(RunPnpUtil), WindowsEventCodes.NullDriverInstallFailed);
                }
                else
                {
                    Log.Info($"pnp util sucess, pnputil output: {output}");
                }
            }
            catch (Exception err)
            {
                var msg = $"Exception while running pnputil for null driver inf install/uninstall: {err.Message}";
                Log.Warning(msg);

                EventLogUtils.WriteEntryInEvents(
                    msg,
                    EventLogEntryType.Information,
                    WindowsEventCodes.NullDriverInstallFailed,
                    "BRIDELINDiag",
                    EventLogEntryType.Error,
                    "HPTAClient"
                );
            }
            finally
            {
                // The cache is cleared after every run, success or failure, so the next detection
                // queries WMI instead of returning a result from before the driver store changed.
                _cached = null;
            }

            return result;
        }

        /// <summary>
        /// Uninstall the given driver
        /// </summary>
        /// <param name="driverName"></param>
        /// <param name="doWait"></param>
        /// <returns></returns>
        internal static bool UnInstallDriver(string driverName, bool doWait = false)
        {
            // An empty name is rejected before pnputil runs.
            if (driverName == string.Empty)
            {
                Log.Warning("Null Inf driver not found.");
                return false;
            }

            // "/delete-driver … /uninstall /force" removes the package from the store and from the
            // devices using it.
            var result = RunPnpUtil($"/delete-driver {driverName} /uninstall /force");
            if (result)
            {
                if (doWait)
                {
                    // Waits three minutes only on success and only when doWait is set.
                    Thread.Sleep(3 * 60 * 1000);
                }
                return true;
            }

            return false;
        }

        public static bool InstallHPCertificate()
        {
            try
            {
                // The certificate must be written to the temp path before it can be loaded; if
                // that fails, the store is not touched.
                if (!ExtractEmbeddedHPCertificate())
                {
                    return false;
                }

                // The certificate goes into the LocalMachine TrustedPublisher store, which
                // InitiateNullDriverInstall fills before pnputil adds the package.
                X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(X509Certificate.CreateFromCertFile(_hpCertificateFilePath)));
                store.Close();

                return true;
            }
            catch (Exception certificateException)
            {
                EventLogUtils.WriteEntryInEvents(
                    "Exception thrown while checking Certificate :: " + certificateException.Message,
                    EventLogEntryType.Information,
                    WindowsEventCodes.NullDriverInstallFailed,
                    "BRIDELINDiag",
                    EventLogEntryType.Error,
                    "HPTAClient"
                );

                Log.Info($"{certificateException.Message}");
                return false;
            }
        }

        private static bool ExtractEmbeddedInf()
        {
            bool isExtracted = true;
            try
            {
                // A missing resource gives a null stream, so SaveStreamToFile throws on
                // stream.Length and the catch returns false.
                using (Stream streamInfFile = Assembly.GetExecutingAssembly().GetManifestResourceStream(_baseResourceFolder + _nullInfFilename))
                {
                    SaveStreamToFile(Path.Combine(_extractDriverFolder, _nullInfFilename), streamInfFile);
                }
            }
            catch (Exception exception)
            {
                EventLogUtils.WriteEntryInEvents(
                    "Failed to extract inf file(Null Driver Inf), exception: " + exception.Message,
                    EventLogEntryType.Information,
                    WindowsEventCodes.NullDriverInstallFailed,
                    "BRIDELINDiag",
                    EventLogEntryType.Error,
                    "HPTAClient"
                );

                Log.Info($"{exception.Message}");
                isExtracted = false;
            }
            return isExtracted;
        }

        private static bool ExtractEmbeddedCatFiles()
        {
            bool isExtracted = true;

            // Every catalog file is attempted; one failure makes the result false, but the others
            // are still written.
            foreach (var fileName in _nullDriverCatFilenames)
            {
                try
                {
                    using (Stream streamcatFile = Assembly.GetExecutingAssembly().GetManifestResourceStream(_baseResourceFolder + fileName))
                    {
                        SaveStreamToFile(Path.Combine(_extractDriverFolder, fileName), streamcatFile);
                    }
                }
                catch (Exception exception)
                {
                    EventLogUtils.WriteEntryInEvents(
                        "Failed to extract cat files(Null Driver Inf), exception: " + exception.Message,
                        EventLogEntryType.Information,
                        WindowsEventCodes.NullDriverInstallFailed,
                        "BRIDELINDiag",
                        EventLogEntryType.Error,
                        "HPTAClient"
                    );

                    Log.Info($"{exception.Message}");
                    isExtracted = false;
                }
            }
            return isExtracted;
        }

        private static bool ExtractEmbeddedHPCertificate()
        {
            bool isExtracted = true;
            try
            {
                // The resource name is the general prefix plus the certificate's file name taken
                // from its temp path.
                using (Stream dll = Assembly.GetExecutingAssembly().GetManifestResourceStream(_resourceFolder + Path.GetFileName(_hpCertificateFilePath)))
                {
                    SaveStreamToFile(_hpCertificateFilePath, dll);
                }
            }
            catch (Exception exception)
            {
                EventLogUtils.WriteEntryInEvents(
                    "Failed to extract IXVEVO Certificate file, exception: " + exception.Message,
                    EventLogEntryType.Information,
                    WindowsEventCodes.NullDriverInstallFailed,
                    "BRIDELINDiag",
                    EventLogEntryType.Error,
                    "HPTAClient"
                );

                Log.Info($"{exception.Message}");
                isExtracted = false;
            }
            return isExtracted;
        }

        public static void SaveStreamToFile(string fileFullPath, Stream stream)
        {
            // An empty stream creates no file and raises no error, so the extract methods report
            // success without a file on disk.
            if (stream.Length == 0L) return;

            // The stream length sizes both the file buffer and the byte array, so the stream must
            // support Length, as manifest resource streams do.
            using (FileStream fileStream = File.Create(fileFullPath, (int)stream.Length))
            {
                // Fill the bytes[] array with the stream data
                byte[] bytesInStream = new byte[stream.Length];
                stream.Read(bytesInStream, 0, bytesInStream.Length);

                // Use FileStream object to write to the specified file
                fileStream.Write(bytesInStream, 0, bytesInStream.Length);
            }
        }

        internal static Version GetInstalledFusionversion()
        {
            Version version = null;
            try
            {
                // Reads the file version of the service binary found through WMI. An empty path
                // makes GetVersionInfo throw into the catch.
                FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo(GetServicePath("HPTouchpointAnalyticsService"));
                if (VersionInfo != null && !string.IsNullOrWhiteSpace(VersionInfo.FileVersion) && Version.TryParse(VersionInfo.FileVersion, out version))
                {
                    Log.Info("Found fusion version: " + version);
                }
            }
            catch (Exception ex)
            {
                Log.Info("While getting fusion version got :: " + ex.Message);
            }
            // Returns 0.0 when the version is unknown, so callers always get a comparable Version
            // object.
            return version ?? new Version();
        }

        public static string[] ReadDevicePaths()
        {
            string ressource = @"SOFTWARE\Microsoft\Windows\CurrentVersion";

            try
            {
                // The 64-bit view on a 64-bit OS makes a 32-bit process read the native value and
                // not the WOW6432Node copy.
                var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

                var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

                var uninstallKey = localKey.OpenSubKey(ressource, false);
                if (uninstallKey == null)
                {
                    throw new Exception("Failed to open regsitery " + ressource);
                }

                string deviceName = RegistryUtils.ReadValue<string>(uninstallKey, "DevicePath");

                // The value is a ';'-separated list, so "A;B" gives ["A", "B"] and a trailing ';'
                // adds an empty entry.
                return deviceName.Split(';');
            }
            catch (Exception error)
            {
                Log.Info($"{error}");
            }
            // Null on any error; GetInstalledDriverF then uses an empty list.
            return null;
        }

        internal static bool IsInfServiceRunningWithMsi()
        {
            bool isMsi = false;
            try
            {
                // Returns false early when the toggle is off or no device has the hardware IDs, so
                // the service path is never read in those cases.
                if (!IsNullDriverToggleEnabled)
                {
                    return false;
                }

                if (!IsFusionTADriverInstalled(false))
                {
                    return false;
                }

                // The path is lowercased before the check, and it is stored lowercased as well.
                var servicepath = GetServicePath("HPTouchpointAnalyticsService").ToLower();

                var isDriverStore = servicepath.Contains("driverstore");
                if (isDriverStore)
                {
                    // Persisted before the installer-type check, so a driver-store path is saved
                    // even when the service installer type is not Msi.
                    PersistServicePath(servicepath);
                }

                // True only when the service installer type is Msi and the binary runs from the
                // driver store.
                isMsi = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService) == InstallerType.Msi && isDriverStore;
                Log.Info("Found inf service with MSI :" + (isMsi ? "running" : "not running") + ":");
            }
            catch (Exception ex)
            {
                Log.Info("Exception while checking for service path state : " + ex.Message);
            }

            return isMsi;
        }

        internal static void RestoreInfServiceIfRequired(bool force = false)
        {
            // A restore is attempted only when the service installer type is Inf.
            if (InstallerType.Inf != ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService))
            {
                return;
            }

            ServiceController[] services = null;
            try
            {
                services = ServiceController.GetServices();
                if (!force && !services.Any(srvCtrl => string.Equals("HpTouchpointAnalyticsService", srvCtrl.ServiceName)))
                {
                    Log.Info("Not required to restore service");
                }
            }
            catch
            { Log.Info("Exception checking service presence"); }

            // The path comes from ServiceInfo.bin, written by PersistServicePath; without it the
            // service can't be recreated.
            string persistedPath = GetPersistedServicePath();
            if (string.IsNullOrEmpty(persistedPath))
            {
                Log.Info("Cannot restore service as path is not known");
                return;
            }

            var status = ServiceControlStatus.None;
            try
            {
                // binPath and DisplayName are the settings for the new service, with binPath set
                // to the persisted path.
                var keyValuePairs = new KeyValuePair<string, string>[]
                {
                    EnumerableHelper.ValueAt("binPath", persistedPath),
                    EnumerableHelper.ValueAt("DisplayName", "IXVEVO Insights Analytics")
                };

                var serviceControlHelper = new ServiceControlHelper();
                status = serviceControlHelper.CreateService("HpTouchpointAnalyticsService", keyValuePairs);
                // The service is started only when creation returned None; any other status is
                // only logged and written to the event logs below.
                if (status == ServiceControlStatus.None)
                {
                    status = serviceControlHelper.StartService("HpTouchpointAnalyticsService");
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and written to the event logs, and the method returns
                // before the result message.
                string msg = $"While restoring INF service caught {ex.GetType()}[{ex.Message}]";
                Log.Info(msg);

                EventLogUtils.WriteEntryInEvents(
                    msg,
                    EventLogEntryType.Information,
                    WindowsEventCodes.InfServiceRestored,
                    nameof(RestoreInfServiceIfRequired),
                    EventLogEntryType.Information,
                    "HPTAClient"
                    );

                return;
            }

            string msgRes = $"Tried to restore INF service. Result {status}";
            Log.Info(msgRes);

            EventLogUtils.WriteEntryInEvents(
                    msgRes,
                    EventLogEntryType.Information,
                    WindowsEventCodes.InfServiceRestored,
                    nameof(RestoreInfServiceIfRequired),
                    EventLogEntryType.Information,
                    "HPTAClient"
                    );
        }

        private static void PersistServicePath(string servicePath)
        {
            try
            {
                // An empty encoded value writes nothing, so an older ServiceInfo.bin stays in
                // place.
                var encodedServicePath = CryptoUtils.Base64Encode(servicePath);

                if (string.IsNullOrEmpty(encodedServicePath))
                {
                    return;
                }

                // Writes the encoded path to ServiceInfo.bin in the temp folder, which
                // GetPersistedServicePath reads back; failures are swallowed.
                FileSystemUtils fileSystemUtils = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "ServiceInfo.bin"));
                fileSystemUtils.WriteAllText(encodedServicePath);
            }
            catch
            { }
        }

        private static string GetPersistedServicePath()
        {
            // Reads the same file that PersistServicePath writes and decodes it with the matching
            // CryptoUtils.Base64Decode.
            var fileSystemUtils = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "ServiceInfo.bin"));

            try
            {
                if (fileSystemUtils.FileInfo.Exists)
                {
                    return CryptoUtils.Base64Decode(fileSystemUtils.ReadToEnd() ?? string.Empty);
                }
            }
            catch { }

            // Returns an empty string when the file is absent or reading or decoding fails;
            // RestoreInfServiceIfRequired then skips the restore.
            return string.Empty;
        }

        internal static void DoMigrateRepair()
        {
            try
            {
                // determine if inf service and msi present
                if (IsInfServiceRunningWithMsi())
                {
                    // The service name is matched case-insensitively; the controller is disposed
                    // by the using block below.
                    var infService = ServiceController.GetServices()?.FirstOrDefault(_o => _o.ServiceName.ToLower() == "HPTouchpointAnalyticsService".ToLower());
                    try
                    {
                        if (infService != null)
                        {
                            using (infService)
                            {
                                if (!infService.CanStop)
                                {
                                    // A service that can't be stopped ends the method without
                                    // attempting the repair.
                                    return;
                                }

                                infService.Stop();
                                // Waits up to 10 seconds. A timeout or stop failure is logged by
                                // the catch below, and the repair runs anyway.
                                infService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Info(ex.Message + " continue with repair");
                    }
                    // (only if the TADriver.sys missing of TaService missing)
                    bool isRepairSuccess = new MsiRecovery().ForceRepairIfFileMissing(MFDSource.TAService);
                    // The repair outcome is logged and written to the event logs, and nothing is
                    // returned to the caller.
                    string msg = "Repair case for service incorrect path: " + (isRepairSuccess ? "success" : "failed");
                    Log.Info(msg);

                    EventLogUtils.WriteEntryInEvents(
                        msg,
                        EventLogEntryType.Information,
                        WindowsEventCodes.RepairMSI,
                        "InfUtils.DoMigrateRepair",
                        EventLogEntryType.Information,
                        "HPTAClient"
                    );
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in the detection step, is logged and swallowed, so
                // the caller's flow continues.
                Log.Info("Encountered exception while repairing for Inf Migration case: " + ex.Message);
            }
        }
    }
}
