/*
 * Fills in the agent service's fixed name, display name and paths, derived from
 * Constants.TMAgentPath, as a lazily built single instance. Its backup path depends on the
 * installer type at the moment of the call.
 */
using System.IO;

namespace TAInstaller.Util
{
    /// <summary>
    /// Per-service names and paths for the agent service, logging under the "BRIDELINDiag" event
    /// source.
    /// </summary>
    internal sealed class TMServiceConstants : ServiceConstants
    {
        public sealed override string ServiceName { get; protected set; }
        public sealed override string ServiceDisplayName { get; protected set; }
        public sealed override string ServiceBasePath { get; protected set; }
        public sealed override string ServiceExeName { get; protected set; }
        public sealed override string EventLogSource { get; protected set; }
        public sealed override string MSIUpgradeCode { get; protected set; }

        private static TMServiceConstants _instance = null;

        private TMServiceConstants() : base(Enums.MFDSource.TMService, "BRIDELINDiag")
        {
            ServiceName = "hpLHAgent";
            ServiceDisplayName = "IXVEVO Insights Agent";
            ServiceBasePath = Path.GetDirectoryName(Constants.TMAgentPath);
            ServiceExeName = Path.GetFileName(Constants.TMAgentPath);
            MSIUpgradeCode = "{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}";
        }

        /// <summary>
        /// Created on the first call and reused after that, so the values are fixed once.
        /// </summary>
        public static TMServiceConstants GetInstance()
        {
            if (_instance == null)
            {
                _instance = new TMServiceConstants();
            }
            return _instance;
        }
        /// <summary>
        /// Example: a non-MSI install gives backup path / service name / "exe" / executable name,
        /// and an MSI install uses "msi" in that position. Only the path is built; the file need
        /// not exist.
        /// </summary>
        public override string GetBackupFilepath()
        {
            return Path.Combine(Constants.ServiceBackupPath, ServiceName, IsMsi? "msi" : "exe", ServiceExeName);
        }
    }
}
