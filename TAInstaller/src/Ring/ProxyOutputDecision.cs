namespace TAInstaller.Ring
{
    /// <summary>
    /// Shared record of the previous and current proxy state and of which connection path worked,
    /// read later when the output is written.
    /// </summary>
    internal class ProxyOutputDecision
    {
        #region private variables and getter setter
        private bool _isPrevOperationAdded = false;
        private bool _isPrevOperationRemoved = false;
        private bool _isPrevOperationMissing = false;
        private bool _isCurrentProxyPresent = false;
        private bool _hadProxyWorked = false;
        private bool _hadDirectWorked = false;
        private bool _hadNothingWorked = false;
        private bool _isPrevOperationUpdated = false;
        private bool _isPrevProxyPresent = false;

        /// <summary>
        /// Single shared instance, created on first request.
        /// </summary>
        private static ProxyOutputDecision _proxyOutputDecision;

        public bool IsPrevOperationAdded
        {
            get { return _isPrevOperationAdded; }
            set { _isPrevOperationAdded = value; }
        }

        public bool IsPrevOperationUpdated
        {
            get { return _isPrevOperationUpdated; }
            set { _isPrevOperationUpdated = value; }
        }

        public bool IsPrevOperationRemoved
        {
            get { return _isPrevOperationRemoved; }
            set { _isPrevOperationRemoved = value; }
        }

        public bool IsPrevOperationMissing
        {
            get { return _isPrevOperationMissing; }
            set { _isPrevOperationMissing = value; }
        }

        public bool IsPrevProxyPresent
        {
            get { return _isPrevProxyPresent; }
            set { _isPrevProxyPresent = value; }
        }

        public bool IsCurrentProxyPresent
        {
            get { return _isCurrentProxyPresent; }
            set { _isCurrentProxyPresent = value; }
        }

        public bool HadProxyWorked
        {
            get { return _hadProxyWorked; }
            set { _hadProxyWorked = value; }
        }

        public bool HadDirectWorked
        {
            get { return _hadDirectWorked; }
            set { _hadDirectWorked = value; }
        }

        public bool HadNothingWorked
        {
            get { return _hadNothingWorked; }
            set { _hadNothingWorked = value; }
        }

        /// <summary>
        /// Unlike every other flag, this one defaults to true, so it reads as worked until a caller
        /// sets it false.
        /// </summary>
        public bool HadDecompressContentWorked
        {
            get { return _hadDecompressContentWorked; }
            set { _hadDecompressContentWorked = value; }
        }

        #endregion

        public static ProxyOutputDecision GetProxyOpDecisionInstance()
        {
            // No lock, so concurrent first calls may each create their own instance.
            if (_proxyOutputDecision == null)
            {
                _proxyOutputDecision = new ProxyOutputDecision();
            }

            return _proxyOutputDecision;
        }

        /// <summary>
        /// Declared after the accessor but initialized like the other fields; the position has no
        /// effect on its value.
        /// </summary>
        private bool _hadDecompressContentWorked = true;
    }
}
