/*
 * Reads the Windows version from the CurrentVersion key under HKLM through the registry API. It
 * copies the major, minor and numeric build into OSVERSIONINFOEX and returns false when the key is
 * missing, the values look incomplete, or reading throws.
 */
using System;
using Microsoft.Win32;

using TAInstaller.Model.Structs;
using TAInstaller.Util;

namespace TAInstaller.Helpers.OS
{
    internal sealed class OperatingSystemInfoViaRegistry
        : IOperatingSystemInfo
    {
        private const string _currentVersionRegPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";

        internal OperatingSystemInfoViaRegistry() {}

        public bool GetOSVersion(out OSVERSIONINFOEX versionInfo)
        {
            versionInfo = default(OSVERSIONINFOEX);

            try
            {
                RegistryKey key = null;
                if (Environment.Is64BitOperatingSystem)
                {
                    // The view is chosen from the OS bitness, so the native view is read
                    // regardless of the process's own bitness.
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                        .OpenSubKey(_currentVersionRegPath, false);
                }
                else
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                        .OpenSubKey(_currentVersionRegPath, false);
                }

                if (key == null)
                {
                    return false;
                }

                var currentMajorVersion = key.ReadValue<int>("CurrentMajorVersionNumber");
                var currentMinorVersion = key.ReadValue<int>("CurrentMinorVersionNumber");
                var currentBuild = key.ReadValue<string>("CurrentBuild");
                var ubr = key.ReadValue<int>("UBR");

                // Success requires a non-empty CurrentBuild, a UBR above 0 and a major version
                // above 0. UBR itself is not stored, and a non-numeric build still returns true
                // with dwBuildNumber left at 0.
                if (!string.IsNullOrWhiteSpace(currentBuild) && ubr > 0 && currentMajorVersion > 0)
                {
                    versionInfo.dwMajorVersion = currentMajorVersion;
                    versionInfo.dwMinorVersion = currentMinorVersion;
                    if (Int32.TryParse(currentBuild, out int cBuild))
                    {
                        versionInfo.dwBuildNumber = cBuild;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warning("Error reading CurrentBuild and UBRInfo from registry", e);
            }
            return false;
        }
    }
}
