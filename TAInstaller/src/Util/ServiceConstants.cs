/*
 * Defines the shared shape of a per-service description. Each subclass fills in the service name,
 * display name, folder, executable name and MSI upgrade code, and supplies its own backup-path
 * rule. The base keeps the MFD source, derives from it whether the service came from an MSI, and
 * joins folder and executable into a full path.
 */
using System.IO;

namespace TAInstaller.Util
{
    internal abstract class ServiceConstants
    {
        private readonly Enums.MFDSource _source;
        public abstract string ServiceName { get; protected set; }
        public abstract string ServiceDisplayName { get; protected set; }
        public abstract string ServiceBasePath { get; protected set; }
        public abstract string ServiceExeName { get; protected set; }
        public abstract string EventLogSource { get; protected set; }
        public abstract string MSIUpgradeCode { get; protected set; }
        public abstract string GetBackupFilepath();
        public virtual bool IsMsi
        {
            get
            {
                // Evaluated on every read, so the answer follows whatever installer type
                // ServiceFactoryImpl reports at that moment.
                return ServiceFactoryImpl.GetServiceInstallerType(_source) == Enums.InstallerType.Msi;
            }
        }
        /// <summary>
        /// Static, so one value is shared by every subclass;
        /// TAServiceConstants.GetTAInstalledVersion writes it.
        /// </summary>
        public static string InstalledVersion { get; protected set; }
        
        public string ServicePath
        {
            get
            {
                return Path.Combine(ServiceBasePath, ServiceExeName);
            }
        }
        public string RegistryPath
        {
            get
            {
                return Path.Combine(ServiceBasePath, ServiceExeName);
            }
        }

        protected ServiceConstants(Enums.MFDSource source) : this(source, "HPTADiag")
        { }

        /// <summary>
        /// The assignment goes through the subclass's sealed override, so the logName passed here
        /// is what EventLogSource later returns. The one-argument constructor passes its fixed
        /// default name.
        /// </summary>
        protected ServiceConstants(Enums.MFDSource source, string logName)
        {
            EventLogSource = logName;
            _source = source;
        }

        public override string ToString()
        {
            return ServiceName;
        }


    }
}
