/*
 * Fills in the watchdog service's fixed name, display name and paths from Constants.WatchDogPath,
 * as a lazily built single instance. It passes the same event log name to the base constructor as
 * the agent constants do.
 */
using System.IO;

namespace TAInstaller.Util
{
    internal sealed class WatchdogServiceConstants : ServiceConstants
    {
        public sealed override string ServiceName { get; protected set; }
        public sealed override string ServiceDisplayName { get; protected set; }
        public sealed override string ServiceBasePath { get; protected set; }
        public sealed override string ServiceExeName { get; protected set; }
        public sealed override string EventLogSource { get; protected set; }
        public sealed override string MSIUpgradeCode { get; protected set; }

        private static WatchdogServiceConstants _instance = null;

        private WatchdogServiceConstants() : base(Enums.MFDSource.WatchdogService, "BRIDELINDiag")
        {
            ServiceName = "hpLHWatchdog";
            ServiceDisplayName = "IXVEVO Insights WatchDog Service";
            ServiceBasePath = Path.GetDirectoryName(Constants.WatchDogPath);
            ServiceExeName = Path.GetFileName(Constants.WatchDogPath);
            // Same upgrade code value as TMServiceConstants.
            MSIUpgradeCode = "{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}";
        }

        /// <summary>
        /// Created on the first call and reused after that, so names and paths are fixed once.
        /// </summary>
        public static WatchdogServiceConstants GetInstance()
        {
            if (_instance == null)
            {
                _instance = new WatchdogServiceConstants();
            }
            return _instance;
        }
        /// <summary>
        /// Same layout as the agent: backup path / service name / "msi" or "exe" / executable name,
        /// chosen by IsMsi at call time. The two services get separate folders because their
        /// service names differ.
        /// </summary>
        public override string GetBackupFilepath()
        {
            return Path.Combine(Constants.ServiceBackupPath, ServiceName, IsMsi ? "msi" : "exe", ServiceExeName);
        }
    }
}
