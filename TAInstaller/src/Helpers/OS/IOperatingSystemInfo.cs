/*
 * Fills an OSVERSIONINFOEX through an out parameter and returns a bool.
 */
using System.Runtime;
using TAInstaller.Enums;
using TAInstaller.Model.Structs;

namespace TAInstaller.Helpers.OS
{
    internal interface IOperatingSystemInfo
    {
        bool GetOSVersion(out OSVERSIONINFOEX versionInfo);
    }
}
