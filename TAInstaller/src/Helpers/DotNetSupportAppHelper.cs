using System;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// The .NET Framework twin of OsSupportedApplicationHelper. With "DotNetVersionSupport.enabled"
    /// on and an installed framework release (DotNetUtils.LatestVersion) below
    /// "DotNetVersionSupport.release", TA and TM may only go to versions below
    /// "DotNetVersionSupport.ta.version" and "DotNetVersionSupport.tm.version"; without such a
    /// version nothing is allowed.
    /// </summary>
    public class DotNetSupportAppHelper
    {
        private readonly TAIConfig _config;
        private readonly bool _configDotNetCheck;
        private readonly int _supportedDotNetFramework;
        private readonly Version _taSupportedVersion;
        private readonly Version _tmSupportedVersion;

        internal DotNetSupportAppHelper(TAIConfig config)
        {
            _config = config;
            _configDotNetCheck = Convert.ToBoolean(_config.ReadBool("DotNetVersionSupport.enabled"));
            // 528040 is the release number of .NET Framework 4.8, the framework this program is
            // built for.
            _supportedDotNetFramework = _config.ReadInt("DotNetVersionSupport.release") ?? 528040;
            Version.TryParse(_config.ReadString("DotNetVersionSupport.ta.version"), out _taSupportedVersion);
            Version.TryParse(_config.ReadString("DotNetVersionSupport.tm.version"), out _tmSupportedVersion);
        }

        internal Version MinTaSupportedDotNetVersion => _taSupportedVersion;
        internal Version MinTMSupportedDotNetVersion => _tmSupportedVersion;

        /// <summary>
        /// The installed framework's release number, "0" when none is found.
        /// </summary>
        internal static string DotNetVersion => DotNetUtils.LatestVersion.ToString();

        public int SupportedDotNetFramework()
        {
            return _supportedDotNetFramework;
        }

        public void PrintConfigMinDotNetVersionSupportEnabled()
        {
            Log.Info($"Should check min DotNet version supported :: {_configDotNetCheck}, min release :: {_supportedDotNetFramework}");
        }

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
            if (!_configDotNetCheck)
            {
                return true;
            }

            if (appType != MFDSource.TAService && appType != MFDSource.TMService)
            {
                Log.Info($"{appType} is by default allowed to upgrade");
                return true;
            }

            if (DotNetUtils.LatestVersion >= _supportedDotNetFramework)
            {
                return true;
            }

            // A null version is treated as a first install (0.0).
            requestedVer = requestedVer ?? new Version();
            Version supportedVersion = appType == MFDSource.TAService ? _taSupportedVersion : _tmSupportedVersion;
            Log.Info($"DotNet '{DotNetVersion}' is below '{_supportedDotNetFramework}'; '{appType}' is allowed below '{supportedVersion}', requested '{requestedVer}'");
            return supportedVersion != null && supportedVersion > requestedVer;
        }
    }
}
