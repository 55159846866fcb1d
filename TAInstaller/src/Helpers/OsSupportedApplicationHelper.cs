/*
 * Decides whether the installer may first-install or upgrade the TA or TM service on the running
 * Windows version. The decision depends on a configuration flag and per-service minimum version
 * thresholds, and when the flag is off every check returns true. OS support is computed once per
 * process through a static Lazy, which also fills the shared OS version string; GetOsSupported
 * instead queries the OS afresh on each call. On an unsupported OS, TA and TM are allowed only
 * below their threshold versions. Other service types are refused for a first install but always
 * allowed to upgrade.
 */
using System;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    public class OsSupportedApplicationHelper
    {
        private readonly TAIConfig _config;
        private readonly bool _configOsCheck;
        private readonly Version _taSupportedVersion;        
        private readonly Version _tmSupportedVersion;

        /// <summary>
        /// Evaluated at most once. Its factory writes _osVersion as a side effect, so _osVersion
        /// stays empty until the Lazy has run.
        /// </summary>
        private static readonly Lazy<bool> _osSupported = null;
        private static string _osVersion = string.Empty;
        static OsSupportedApplicationHelper()
        {
            _osSupported = new Lazy<bool>(() => OperatingSystemInfoHelper.IsOSSupported(out _osVersion));
        }
        internal OsSupportedApplicationHelper(TAIConfig config)
        {
            _config = config;
            _configOsCheck = Convert.ToBoolean(_config.ReadBool("IsOsSupport.enabled"));

            // A configured version that is missing or cannot be parsed falls back to the built-in
            // default.
            if (!Version.TryParse(_config.ReadString("TASupportedVersion.Version"), out _taSupportedVersion))
            {
                _taSupportedVersion = new Version("4.2.660.0");
            }

            if (!Version.TryParse(_config.ReadString("TMSupportedVersion.Version"), out _tmSupportedVersion))
            {
                // This default has three components, so its Revision is -1 and it compares lower
                // than the same numbers with a fourth part: 3.21.1096.0 is greater than it.
                _tmSupportedVersion = new Version("3.21.1096");
            }
        }

        internal Version MinTaSupportedVersionForWin78 => _taSupportedVersion;
        internal Version MinTmSupportedVersionForWin78 => _tmSupportedVersion;
        /// <summary>
        /// Forces the Lazy first, because only its evaluation fills _osVersion.
        /// </summary>
        internal static string OsVersion
        {
            get
            {
                if(!_osSupported.IsValueCreated)
                {
                    _ = _osSupported.Value;
                }
                return _osVersion;
            }
        }

        public void PrintConfigOsSupportEnabled()
        {
            Log.Info($"Should check OsSupported :: {_configOsCheck}");
        }
        /// <summary>
        /// Calls IsOSSupported directly rather than the cached Lazy, so each call queries the
        /// providers again. osVersion stays empty when the check is disabled.
        /// </summary>
        public bool GetOsSupported(out string osVersion)
        {
            osVersion = string.Empty;
            if (!_configOsCheck)
            {
                return true;
            }

            if (!OperatingSystemInfoHelper.IsOSSupported(out osVersion))
            {
                return false;
            }
            return true;
        }
        public bool CanFirstInstall(Version installVer, MFDSource appType)
        {
            installVer = installVer ?? new Version();
            if (!_configOsCheck)
            {
                return true;
            }

            // it means version 0.0
            if (installVer != new Version())
            {
                throw new ArgumentException($"{installVer} is not first install version, expected value is " + "{0.0}");
            }

            var toBeInstalled = _osSupported.Value;
            Log.Info($"Install OS version : '{_osVersion}'");
            if (toBeInstalled)
            {
                Log.Info($"Os supported to install application");
            }
            else
            {
                if (appType == MFDSource.TAService)
                {
                    if (!(_taSupportedVersion > installVer))
                    {
                        return false;
                    }
                    return true;
                }
                else if (appType == MFDSource.TMService)
                {
                    if (!(_tmSupportedVersion > installVer))
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    Log.Warning("Os is not supported to install application");
                }
            }
            return toBeInstalled;
        }
        /// <summary>
        /// Throws ArgumentException when the string is not a valid Version; for example, "4.2"
        /// parses but "4" does not.
        /// </summary>
        public bool CanUpgrade(string requestedVer, MFDSource appType)
        {
            if (!Version.TryParse(requestedVer, out Version reqVer))
            {
                throw new ArgumentException("parameter requestedVer '" + requestedVer + "' is not valid argument");
            }
            return CanUpgrade(reqVer, appType);
        }
        public bool CanUpgrade(Version requestedVer, MFDSource appType)
        {
            if (!_configOsCheck)
            {
                return true;
            }

            if (appType != MFDSource.TAService && appType != MFDSource.TMService)
            {
                Log.Info($"{appType} is by default allowed to to upgrade");
                return true;
            }

            requestedVer = requestedVer ?? new Version();
            Log.Info($"Checking install/upgrade can be done for '{appType}' :: '{requestedVer}'");
            if (requestedVer == new Version())
            {
                return CanFirstInstall(requestedVer, appType);
            }
            var toBeInstalled = _osSupported.Value;
            Log.Info($"Install OS version : '{_osVersion}'");
            if (toBeInstalled)
            {
                Log.Info($"Os supported to Upgrade application");
            }
            else
            {
                if (appType == MFDSource.TAService)
                {
                    if (!(_taSupportedVersion > requestedVer))
                    {
                        return false;
                    }
                    return true;
                }
                else if (appType == MFDSource.TMService)
                {
                    if (!(_tmSupportedVersion > requestedVer))
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    Log.Warning("Os is not supported to install application");
                }
            }
            return toBeInstalled;
        }
    }
}
