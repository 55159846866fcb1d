using System;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Contains the methods that handles force repair
    /// </summary>
    public static class ForceRepairStateHelper
    {
        /// <summary>
        /// A flags value; each bit marks one component that must be force-repaired.
        /// </summary>
        private static MFDSource _currentState;

        /// <summary>
        /// Gets current state
        /// </summary>
        public static MFDSource CurrentState => _currentState;
        /// <summary>
        /// Loads the flags from the registry once per process; if the read fails, no component is
        /// marked.
        /// </summary>
        static ForceRepairStateHelper()
        {
            try
            {
                _currentState = (MFDSource)RegistryUtils.GetMFDStatusReg(Constants.ForceRepairStatusRegKey);
            }
            catch (Exception)
            {
                _currentState = MFDSource.None;
            }
        }
        /// <summary>
        /// Checks for specified service to execute Forcerepair
        /// </summary>
        /// <param name="service"></param>
        /// <returns>True if service is to be repaired</returns>
        public static bool IsForceRepair(this MFDSource service) => _currentState.HasFlag(service);

        /// <summary>
        /// Sets current service to execute Forcerepair.
        /// </summary>
        /// <param name="service"></param>
        public static void SetForceRepair(this MFDSource service)
        {
            if (!_currentState.HasFlag(service))
            {
                _currentState |= service;
                // Writes only on change, so setting a flag that is already on does not touch the
                // registry.
                Save();
            }
        }

        /// <summary>
        /// Deletes Forcerepair registry entry for a particular service
        /// </summary>
        /// <param name="service"></param>
        public static void ClearServiceForceRepair(this MFDSource service)
        {
            if (IsForceRepair(service))
            {
                _currentState &= (~service);
                Save();
            }
        }
        /// <summary>
        /// Deletes all Forcerepair registry entry for all ConfigActions when update is successful
        /// </summary>
        public static void ClearServiceForceRepair()
        {
            _currentState = MFDSource.None;
            RegistryUtils.DeleteMFDStatusReg(Constants.ForceRepairStatusRegKey);
        }

        /// <summary>
        /// Saves Value In Registry
        /// </summary>
        private static void Save()
        {
            // With no flags left, the registry value is deleted rather than stored as zero.
            if (_currentState == MFDSource.None)
            {
                ClearServiceForceRepair();
                return;
            }

            RegistryUtils.SetMFDStatusReg(Convert.ToInt32(_currentState), Constants.ForceRepairStatusRegKey);
        }
    }
}
