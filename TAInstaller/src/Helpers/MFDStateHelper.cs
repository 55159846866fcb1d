using System;

using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Helper class to manage machine state for Services recording and MFD services mapping..
    /// </summary>
    public static class MFDStateHelper
    {
        private static MFDSource _currentState;
        public static MFDSource CurrentState => _currentState;

        static MFDStateHelper()
        {
            try
            {
                // The registry value holds the MFDSource flags as an integer; a read failure
                // starts from no recorded services.
                _currentState = (MFDSource)RegistryUtils.GetMFDStatusReg(Constants.MFDStatusRegKey);
            }
            catch (Exception)
            {
                _currentState = MFDSource.None;
            }
        }

        /// <summary>
        /// Return if service was stopped by Mfd helper
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        public static bool IsServiceinMFD(this MFDSource service)
        {
            return _currentState.HasFlag(service);
        }

        /// <summary>
        /// Marks service as stoped by MFD helper
        /// </summary>
        /// <param name="service"></param>
        public static void SetServiceinMFD(this MFDSource service)
        {
            if (!_currentState.HasFlag(service))
            {
                // Flags are combined, so several services can be recorded at once; the registry is
                // written only on a change.
                _currentState = _currentState | service;

                Save();
            }
        }

        /// <summary>
        /// Clear service stoped from MFD helper
        /// </summary>
        /// <param name="service"></param>
        public static void ClearServiceMFD(this MFDSource service)
        {
            if (service.IsServiceinMFD())
            {
                _currentState = _currentState & ~service;

                Save();
            }
        }

        /// <summary>
        /// Clear all services mapped to stoped from MFD helper
        /// </summary>
        public static void ClearServiceMFD()
        {
            _currentState = MFDSource.None;

            RegistryUtils.DeleteMFDStatusReg(Constants.MFDStatusRegKey);
        }

        private static void Save()
        {
            // An empty flag set removes the registry value instead of storing zero.
            if (_currentState == MFDSource.None)
            {
                ClearServiceMFD();
            }
            else
            {
                RegistryUtils.SetMFDStatusReg(Convert.ToInt32(_currentState), Constants.MFDStatusRegKey);
            }
        }
    }
}
