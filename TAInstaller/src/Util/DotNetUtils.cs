/*
 * Reports the installed .NET Framework 4.x release number from the NDP v4 Full registry key. It
 * returns the Release value when Install equals 1, and 0 otherwise, including when the key is
 * absent or the read fails.
 */
using System.IO;
using Microsoft.Win32;

namespace TAInstaller.Util
{
    public class DotNetUtils
    {

        public static int LatestVersion
        {
            get
            {
                try
                {
                    var key = Registry.LocalMachine.OpenSubKey(Path.Combine(BaseSubKey, "v4", "Full"));
                    if (key != null && RegistryUtils.ReadValue<int>(key, "Install") == 1)
                    {
                        return RegistryUtils.ReadValue<int>(key, "Release");
                    }
                }
                catch (System.Exception)
                {
                }
                return 0;
            }
        }

        private static readonly string BaseSubKey = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP";
    }
}
