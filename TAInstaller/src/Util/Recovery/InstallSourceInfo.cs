using System.IO;
using System;

namespace TAInstaller.Util.Recovery
{
    internal class InstallSourceInfo
    {
        /// <summary>
        /// Defaults to true until set otherwise.
        /// </summary>
        public bool IsMSIInstalled { get; set; } = true;
        public Version InstallVersion { get; set; }
        public string LocalPackageSource { get; set; }
        public string InstalledLocationPath { get; set; }
        public string InstalledPackageName { get; set; }
        public string GetInstallSource
        {
            get
            {
                // Empty when either part is empty, since Path.Combine would otherwise return
                // only the other part, and a null part makes it throw.
                if (string.IsNullOrEmpty(InstalledLocationPath) || string.IsNullOrEmpty(InstalledPackageName))
                {
                    return string.Empty;
                }
                return Path.Combine(InstalledLocationPath, InstalledPackageName);
            }
        }
    }
}
