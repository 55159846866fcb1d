namespace TAInstaller.Ring
{
    /// <summary>
    /// Shared set of flags that records which outcome and grace events were observed for TM, TA and
    /// the plugin package; every flag starts false.
    /// </summary>
    internal class PelroraOutputWriteDecision
    {
        private static PelroraOutputWriteDecision _instance;

        /// <summary>
        /// Private so all code reads and writes the same flags through the accessor below.
        /// </summary>
        private PelroraOutputWriteDecision() {}

        public static PelroraOutputWriteDecision GetPelroraOutputWriteDecisionInstance()
        {
            // Creation is unsynchronized, so the first call should happen on one thread.
            if (_instance == null)
            {
                _instance = new PelroraOutputWriteDecision();
            }

            return _instance;
        }

        /// <summary>
        /// Flags come in TM, TA and PluginPkg triples; adding a product means adding one to each
        /// group.
        /// </summary>
        public bool _isToCreateTMInitialEvent { get; set; } = false;

        public bool _isToCreateTAInitialEvent { get; set; } = false;

        public bool _isToCreatePluginPkgInitialEvent { get; set; } = false;

        public bool _isToCreateTMComSucFailedEvent { get; set; } = false;

        public bool _isToCreateTAComSucFailedEvent { get; set; } = false;

        public bool _isTMInstallationFailed { get; set; } = false;

        public bool _isTAInstallationFailed { get; set; } = false;

        public bool _isPluginPkgInstallationFailed { get; set; } = false;

        public bool _isTMRingInvalidVersion { get; set; } = false;

        public bool _isTARingInvalidVersion { get; set; } = false;

        public bool _isPluginPkgRingInvalidVersion { get; set; } = false;

        public bool _isTMGraceExpiredAndInstallingLatest { get; set; } = false;

        public bool _isTAGraceExpiredAndInstallingLatest { get; set; } = false;

        public bool _isPluginPkgGraceExpiredAndInstallingLatest { get; set; } = false;

        public bool _isTMGraceStarted { get; set; } = false;

        public bool _isTAGraceStarted { get; set; } = false;

        public bool _isPluginPkgGraceStarted { get; set; } = false;

        public bool _isTMInGrace { get; set; } = false;

        public bool _isTAInGrace { get; set; } = false;

        public bool _isPluginPkgInGrace { get; set; } = false;

        public bool _IsCurTMInstalledVersionExpired { get; set; } = false;

        public bool _IsCurTAInstalledVersionExpired { get; set; } = false;

        public bool _IsCurPluginPkgInstalledVersionExpired { get; set; } = false;

        public bool _isTMInstallationSuccess { get; set; } = false;

        public bool _isTAInstallationSuccess { get; set; } = false;

        public bool _isPluginPkgInstallationSuccess { get; set; } = false;

        public bool _isTMDevicesAlreadyInRing { get; set; } = false;

        public bool _isTADevicesAlreadyInRing { get; set; } = false;

        public bool _isPluginPkgAlreadyInRing { get; set; } = false;
    }
}
