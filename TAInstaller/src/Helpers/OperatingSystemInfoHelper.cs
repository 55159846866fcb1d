/*
 * Finds the installed Windows version by trying three providers in turn, registry, WMI and then
 * reflection, and taking the first that answers. The version is then either mapped to an
 * OSTypeEnum or tested against the supported minimum. Each public call queries the providers
 * again; nothing is cached here.
 */
using System;
using TAInstaller.Enums;
using TAInstaller.Helpers.OS;
using TAInstaller.Model.Structs;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    public static class OperatingSystemInfoHelper
    {
        public static OSTypeEnum GetOSTypeEnum()
        {
            if (GetOSVersion(out OSVERSIONINFOEX osVersionInfo,
                new OperatingSystemInfoViaRegistry(),
                new OperatingSystemInfoViaWmi(),
                new OperatingSystemInfoViaReflection()))
            {
                var result = GetOSTypeEnum(osVersionInfo);
                Log.Info($"[{result}] :: [{osVersionInfo.dwMajorVersion}.{osVersionInfo.dwMinorVersion}] found.");
                return result;
            }
            return OSTypeEnum.Unknown;
        }
        /// <summary>
        /// Only exact 6.1, exact 6.3 and any 10.x are recognised; for example, 6.2 or 5.1 give
        /// Unknown.
        /// </summary>
        private static OSTypeEnum GetOSTypeEnum(OSVERSIONINFOEX versionInfo)
        {
            var majorVersion = versionInfo.dwMajorVersion;
            var minorVersion = versionInfo.dwMinorVersion;

            Log.Info($"Operating System Version Found :: [{majorVersion}.{minorVersion}]");
            if (majorVersion == 6 && minorVersion == 1)
            {
                return OSTypeEnum.Win7;
            }
            if (majorVersion == 6 && minorVersion == 3)
            {
                return OSTypeEnum.Win81;
            }

            if (majorVersion == 10 && minorVersion >= 0)
            {
                return OSTypeEnum.Win10;
            }
            return OSTypeEnum.Unknown;
        }
        /// <summary>
        /// Null providers are skipped, and a provider that throws is logged and skipped, so a
        /// failure in one falls through to the next. Returns false when none succeeds, and callers
        /// then ignore versionInfo.
        /// </summary>
        private static bool GetOSVersion(
            out OSVERSIONINFOEX versionInfo,
            params IOperatingSystemInfo[] instances)
        {
            versionInfo = default(OSVERSIONINFOEX);

            foreach (var instance in instances ?? Array.Empty<IOperatingSystemInfo>())
            {
                try
                {
                    if (instance == null) continue;
                    if (instance.GetOSVersion(out versionInfo))
                    {
                        Log.Info($"Get installed os version from :: {instance?.GetType()?.Name}");
                        Log.Info($"Installed os version :: [{versionInfo.dwMajorVersion}.{versionInfo.dwMinorVersion}]");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Info($"Error in {instance?.GetType()?.Name}::GetOSVersion. " + ex.Message);
                }
            }
            return false;
        }
        /// <summary>
        /// Supported means a major version of at least 6 with a minor of at least 3, or a major of
        /// at least 10. For example, 6.1 gives false and 6.3 gives true; 10.0 fails the first test
        /// because its minor is 0, then passes the second. f_Version is "major.minor" on success
        /// and empty when no provider answered.
        /// </summary>
        public static bool IsOSSupported(out string f_Version)
        {
            if (GetOSVersion(out OSVERSIONINFOEX osVersionInfo,
                new OperatingSystemInfoViaRegistry(),
                new OperatingSystemInfoViaWmi(),
                new OperatingSystemInfoViaReflection()))
            {

                int majorVersion = osVersionInfo.dwMajorVersion;
                int minorVersion = osVersionInfo.dwMinorVersion;
                f_Version = $"{majorVersion}.{minorVersion}";
                
                Log.Info($"Operating System Version Found :: [{majorVersion}.{minorVersion}]");


                bool isWin7 = false;
                if (majorVersion >= 6 && minorVersion >= 3)
                {
                    isWin7 = true;
                }
                else if (majorVersion >= 10)
                {
                    isWin7 = true;
                }
                return isWin7;
            }
            f_Version = "";
            return false;
        }
    }
}
