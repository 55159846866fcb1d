/*
 * Extension methods that map a service or client kind to its constants, upgrade code and product
 * code, and work out how and at which version a service is installed. GetServiceInstallerType
 * probes in a fixed order, starting with the MSI product code and then driver or executable
 * checks. GetInstalledVersion uses that result to choose where to read the version, and
 * IsFirstInstall builds on GetInstalledVersion. Unsupported kinds return None, null or empty
 * values in some methods and throw NotImplementedException in others.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Util;

namespace TAInstaller.Util
{
    public static class ServiceFactoryImpl
    {
        /// <summary>
        /// None and any unlisted value give null, so the result can be null.
        /// </summary>
        internal static ServiceConstants GetServiceContants(this MFDSource service)
        {
            switch (service)
            {
                case MFDSource.TAService:
                    return TAServiceConstants.GetInstance();
                case MFDSource.TMService:
                    return TMServiceConstants.GetInstance();
                case MFDSource.WatchdogService:
                    return WatchdogServiceConstants.GetInstance();
                case MFDSource.None:
                default:
                    return null;
            }
        }

        /// <summary>
        /// The two client kinds map to the same fixed GUIDs that the service overload below uses
        /// for the TA and TM services.
        /// </summary>
        internal static string GetUpgradeCode(this ClientType client)
        {
            switch (client)
            {
                case ClientType.TAClient:
                    return "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}";
                case ClientType.TMClient:
                    return "{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// TM and watchdog share one upgrade code, so they resolve to the same product code.
        /// </summary>
        internal static string GetUpgradeCode(this MFDSource service)
        {
            if (service == MFDSource.TAService)
            {
                return "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}";
            }
            else if (service == MFDSource.TMService || service == MFDSource.WatchdogService)
            {
                return "{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}";
            }
            else
            {
                return string.Empty;
            }
        }

        internal static string GetProductCode(this MFDSource service)
        {
            var upgradeCode = GetUpgradeCode(service);
            if (string.IsNullOrWhiteSpace(upgradeCode))
            {
                return string.Empty;
            }

            // Callers treat an empty result as "no MSI install found".
            return new MSIProductCode().GetProductcodeFromUpgradecode(upgradeCode) ?? string.Empty;
        }

        internal static InstallerType GetServiceInstallerType(this MFDSource service)
        {
            switch (service)
            {
                case MFDSource.TMService:
                case MFDSource.WatchdogService:
                    // The MSI-versus-exe test always checks the TM service's uninstall key, even
                    // for the watchdog, so both report the same installer type.
                    if (!string.IsNullOrEmpty(service.GetProductCode()))
                    {
                        if (!MFDSource.TMService.ServiceInstalledAsExe())
                        {
                            return InstallerType.Msi;
                        }

                        return InstallerType.NonMsi;
                    }
                    else
                    {
                        Log.Info(string.Format("{0} is not installed", service));
                        return InstallerType.None;
                    }
                case MFDSource.TAService:
                    // The first hit wins in this order: MSI product code, null driver, TA driver,
                    // exe install. A machine with both an MSI and a driver therefore reports Msi.
                    if (!string.IsNullOrEmpty(service.GetProductCode()))
                    {
                        Log.Info(string.Format("{0} installed as Msi", service));
                        return InstallerType.Msi;
                    }
                    else
                    if (InfUtils.IsNullDriverInstalled(false, false))
                    {
                        Log.Info(string.Format("{0} installed as null-driver", service));
                        return InstallerType.NullInf;
                    }
                    else
                    if (InfUtils.IsFusionTADriverInstalled(false))
                    {
                        Log.Info(string.Format("{0} installed as driver", service));
                        return InstallerType.Inf;
                    }
                    else
                    if (MFDSource.TAService.ServiceInstalledAsExe())
                    {
                        Log.Info(string.Format("{0} installed as Exe", service));
                        return InstallerType.NonMsi;
                    }

                    Log.Info(string.Format("{0} is not installed", service));
                    return InstallerType.None;
                case MFDSource.PluginPkgInstaller:
                    return InstallerType.None;
                default:
                    return InstallerType.None;
            }
        }

        /// <summary>
        /// Returns whether a version could be determined; the finally block ensures installedVer is
        /// never null, and it defaults to 0.0.
        /// </summary>
        internal static bool GetInstalledVersion(this MFDSource service,
            out Version installedVer, out InstallerType installerType)
        {
            installedVer = new Version();
            installerType = service.GetServiceInstallerType();
            try
            {
                switch (service)
                {
                    case MFDSource.TAService:
                        if (installerType == InstallerType.Msi)
                        {
                            // The MSI branch passes the product code and the NonMsi branch the
                            // upgrade code to TMUtils.GetCurrentAppVersion.
                            string uPgradeCode = MFDSource.TAService.GetProductCode();
                            installedVer = TMUtils.GetCurrentAppVersion("TA-Client", uPgradeCode);
                            return true;
                        }
                        else if (installerType == InstallerType.NullInf)
                        {
                            // A null-driver install reports 0.0 yet still returns true.
                            installedVer = new Version();
                            return true;
                        }
                        else if (installerType == InstallerType.Inf)
                        {
                            installedVer = InfUtils.GetInstalledFusionversion() ?? new Version();
                            return true;
                        }
                        else if (installerType == InstallerType.NonMsi)
                        {
                            var upgradeCode = MFDSource.TAService.GetUpgradeCode();
                            installedVer = TMUtils.GetCurrentAppVersion("TA-Client", upgradeCode);
                            return true;
                        }
                        else
                        {
                            installedVer = new Version();
                            return false;
                        }
                    case MFDSource.TMService:
                        if (installerType == InstallerType.Msi || installerType == InstallerType.NonMsi)
                        {
                            string uPgradeCode = MFDSource.TMService.GetProductCode();
                            installedVer = TMUtils.GetCurrentAppVersion("TM-Client", uPgradeCode);
                            return true;
                        }
                        else
                        {
                            // Null-driver have no sync with CVF versions
                            installedVer = TMUtils.GetCurrentAppVersion("TM-Client", string.Empty);
                            // With no MSI or exe install, success depends only on the lookup: a
                            // result equal to 0.0 returns false.
                            return installedVer != new Version();
                        }
                    case MFDSource.PluginPkgInstaller:
                        if (installerType == InstallerType.Msi || installerType == InstallerType.None)
                        {
                            installedVer = TAInstaller.RingForPluginsNamespace.RingForPluginsHelper.GetInstalledVersionRingForPlugins();

                        }
                        // Returns true even when no plugin package is cached, leaving the version at 0.0.
                        return true;
                    case MFDSource.WatchdogService:
                    default:
                        // Watchdog and unlisted kinds throw here, after GetServiceInstallerType
                        // has already run its probes above.
                        throw new NotImplementedException(string.Format("Not implemented for '{0}'", service));
                }
            }
            finally
            {
                installedVer = installedVer ?? new Version();
            }
        }


        /// <summary>
        /// For TA, an exe install counts only when the uninstall key opens, the service file exists
        /// under Program Files, and SecurityUtils accepts its signature against the given value.
        /// For TM, the TM upgrade-code key existing under the uninstall key is enough, read from
        /// the Wow6432 view on 64-bit systems.
        /// </summary>
        public static bool ServiceInstalledAsExe(this MFDSource service)
        {
            switch (service)
            {
                case MFDSource.TAService:
                    // OpenSubKey with writable set to true needs write access; without it the call
                    // throws rather than returning null.
                    var uninstallRegKey = RegistryUtils.UninstallRegistryKey?.OpenSubKey(
                        "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}", true);
                    if (uninstallRegKey != null)
                    {
                        var touchpointInfo = service.TouchpointProgramFilesInfo();
                        if (touchpointInfo.Exists && SecurityUtils.VerifyFileSignature(touchpointInfo, "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw=="))
                        {
                            return true;
                        }
                    }

                    return false;
                case MFDSource.TMService:
                    var uninstallRegKey1 = (Environment.Is64BitOperatingSystem ?
                        RegistryUtils.UninstallWow6432RegistryKey :
                        RegistryUtils.UninstallRegistryKey).OpenSubKey(
                        Constants.TMUpgradeCode, true);
                    if (uninstallRegKey1 != null)
                    {
                        Log.Info($"{service} installed as Exe");
                        return true;
                    }

                    Log.Info($"{service} installed as MSI");
                    return false;
                default:
                    throw new NotImplementedException(string.Format("Not Implemented type '{0}'", service));
            }
        }

        public static FileInfo TouchpointProgramFilesInfo(this MFDSource source)
        {
            if (source == MFDSource.TAService)
            {
                // Environment.GetFolderPath(ProgramFiles) gives the x86 folder when the process is
                // 32-bit, so the checked path depends on the process bitness.
                return new FileInfo(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles),
                "IXVEVO\\IXVEVO Touchpoint Analytics Client", Constants.SERVICE_FILE_NAME));
            }

            throw new NotImplementedException(string.Format(
                "Not Implemented for '{0}'", source));
        }

        public static FileInfo TouchpointProgramFilesX86Info(this MFDSource source)
        {
            if (source == MFDSource.TAService)
            {
                return new FileInfo(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFilesX86),
                "IXVEVO\\IXVEVO Touchpoint Analytics Client", Constants.SERVICE_FILE_NAME));
            }

            throw new NotImplementedException(string.Format(
                "Not Implemented for '{0}'", source));
        }

        /// <summary>
        /// True when no version could be determined or it is 0.0 or lower; e.g. a TA null-driver
        /// install returns true with 0.0 and so counts as a first install. For the watchdog this
        /// throws through GetInstalledVersion.
        /// </summary>
        public static bool IsFirstInstall(this MFDSource service)
        {
            if (!GetInstalledVersion(service, out Version installed, out InstallerType iType))
            {
                return true;
            }
            else if (installed <= new Version())
            {
                return true;
            }


            return false;
        }
    }
}
