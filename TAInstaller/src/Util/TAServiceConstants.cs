/*
 * Describes the TA service as a lazily created single instance. Its constructor fixes names and
 * paths from Constants and from the installer type. GetBackupFilepath searches the backup folder
 * for a saved MSI installer matching CurrentInstalledVersion. GetTAInstalledVersion records a
 * version string in the base class's shared InstalledVersion.
 */
using System;
using System.IO;
using System.Linq;

namespace TAInstaller.Util
{
    internal sealed class TAServiceConstants : ServiceConstants
    {
        public sealed override string ServiceName { get; protected set; }
        public sealed override string ServiceDisplayName { get; protected set; }
        public sealed override string ServiceBasePath { get; protected set; }
        public sealed override string ServiceExeName { get; protected set; }
        public sealed override string EventLogSource { get; protected set; }
        public sealed override string MSIUpgradeCode { get; protected set; }

        private static TAServiceConstants _instance = null;
        public string CurrentInstalledVersion { get; set; }

        private TAServiceConstants() : base(Enums.MFDSource.TAService)
        {

            // The installer type is read only once, when the single instance is built, so later
            // changes to it are not reflected. MSI and INF installs use a service name that
            // differs in letter case from other installs.
            Enums.InstallerType TAinstallertype = ServiceFactoryImpl.GetServiceInstallerType(Enums.MFDSource.TAService);
            if (TAinstallertype == Enums.InstallerType.Msi || TAinstallertype == Enums.InstallerType.Inf)
            {
                ServiceName = "HpTouchpointAnalyticsService";
            }
            else
            {
                ServiceName = "HPTouchpointAnalyticsService";
            }
            ServiceDisplayName = "IXVEVO Insights Analytics";
            ServiceBasePath = Path.GetDirectoryName(Constants.TACServicePath);
            ServiceExeName = Path.GetFileName(Constants.TACServicePath);
            MSIUpgradeCode = "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}";
        }

        /// <summary>
        /// The first call creates and keeps the instance; every later call returns the same object
        /// with the values fixed at that time.
        /// </summary>
        public static TAServiceConstants GetInstance()
        {
            if (_instance == null)
            {
                _instance = new TAServiceConstants();
            }
            return _instance;
        }


        /// <summary>
        /// Only MSI installs are searched. The folder is backup path / service name / upgrade code
        /// + "_" + CurrentInstalledVersion, and it is searched with all subfolders for the
        /// installer name built from that same version. The first file whose lower-cased name
        /// equals that installer name is returned. A non-MSI install, no match, or a missing folder
        /// (EnumerateFiles throws, caught below) gives an empty string.
        /// </summary>
        public override string GetBackupFilepath()
        {
            var taMSIInstallerName = Constants.GetTaMsiInstallerName(CurrentInstalledVersion);
            try
            {
                if (IsMsi)
                {
                    DirectoryInfo targetDirInfo = new DirectoryInfo(Path.Combine(Constants.ServiceBackupPath, ServiceName, "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}_" + CurrentInstalledVersion));
                    var backupFile_files = targetDirInfo.EnumerateFiles(taMSIInstallerName, SearchOption.AllDirectories);
                    int fileCount = backupFile_files?.Count() ?? 0;
                    Log.Info($"'{fileCount}' backup file found for '{taMSIInstallerName}'");
                    foreach (var item in backupFile_files ?? Enumerable.Empty<FileInfo>())
                    {
                        if (item != null && item.Name.ToLower() == taMSIInstallerName)
                        {
                            return item.FullName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("No backup file found for service :: " + ServiceName +" :: "+ex.Message);
            }
            return string.Empty;
        }
        /// <summary>
        /// A null version is stored as "0.0", the text of a default Version. The return value is
        /// always null.
        /// </summary>
        public static object GetTAInstalledVersion(Version version)
        {
            InstalledVersion = (version ?? new Version()).ToString();
            return null;
        }

    }
}
