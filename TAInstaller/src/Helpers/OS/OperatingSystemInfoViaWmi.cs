/*
 * Queries WMI for Win32_OperatingSystem.Version and fills the major, minor and build fields from
 * the first result that parses as a Version. It returns false if none parses or the query throws,
 * with exceptions logged.
 */
using System;
using System.Management;

using TAInstaller.Model.Structs;
using TAInstaller.Util;

namespace TAInstaller.Helpers.OS
{
    internal sealed class OperatingSystemInfoViaWmi : IOperatingSystemInfo
    {
        internal OperatingSystemInfoViaWmi() { }

        public bool GetOSVersion(out OSVERSIONINFOEX versionInfo)
        {
            versionInfo = new OSVERSIONINFOEX();
            try
            {
                using (var searcher = new ManagementObjectSearcher("Select Version from Win32_OperatingSystem"))
                using (var collection = searcher.Get())
                {
                    foreach (var item in collection)
                    {
                        if (Version.TryParse(Convert.ToString(item["Version"])?.Trim(), out Version version))
                        {
                            versionInfo.dwMajorVersion = version.Major;
                            versionInfo.dwMinorVersion = version.Minor;
                            // "10.0.19045" gives major 10, minor 0, build 19045, while a two-part
                            // version would give a build of -1.
                            versionInfo.dwBuildNumber = version.Build;

                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning($"Error while fetching {nameof(OperatingSystemInfoViaWmi)}::{nameof(GetOSVersion)}. Exception :: {e.Message}");
            }

            return false;
        }
    }
}
