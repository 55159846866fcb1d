/*
 * Repairs the TA service when it was installed as an INF driver, by removing it. PerformRepair
 * deletes the service's registry key, asks sc to delete the service and clears the stored
 * mark-for-deletion flag. It reports success unless sc still reports mark-for-deletion. Event log
 * entries for each outcome are gated by bit flags read from config.
 */
using System;
using System.ServiceProcess;
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using TAInstaller.Helpers;

namespace TAInstaller.Util.Recovery
{
    internal class InfDriverRecovery : AbsRecoveryMechanism
    {
        private readonly ServiceControlHelper _scHelper;
        protected override Enums.InstallerType InstallerType => Enums.InstallerType.Inf;

        protected override bool MfdRepairEnable => Convert.ToBoolean(Config.ReadBool("repairCondition.mfdRepair-v3.infdriver"));
        
        /// <summary>
        /// Read from config but not used anywhere in this class.
        /// </summary>
        protected override bool RepairOnFileMissingEnable => Convert.ToBoolean(Config.ReadBool("repairCondition.fileMissingRepair-v2.infdriver"));

        public InfDriverRecovery(): base() { _scHelper = new ServiceControlHelper(); }

        public override bool ForceRepairIfFileMissing(Enums.MFDSource service)
        {
            Log.Info($"This method is not supported by {InstallerType}, returning true");
            return true;
        }

        protected override bool PerformRepair(Enums.MFDSource service)
        {
            bool deleted = false;
            // Only the TA service is handled; every other source returns false without any
            // changes.
            if (service != Enums.MFDSource.TAService)
            {
                Log.Info($"Inf installation is not supported for {service}");
            }
            else
            {
                ServiceConstants constant = ServiceFactoryImpl.GetServiceContants(service);

                try
                {
                    // The registry key is removed before sc is asked to delete the service, and
                    // the mark-for-deletion flag is cleared whatever sc returns.
                    RegistryUtils.DeleteRegSubKey(Constants.ServiceRegistryPath, constant.ServiceName);
                    ServiceControlStatus status = _scHelper.DeleteService(constant.ServiceName);
                    Log.Info($"Deleting service registry -> service is now in {status}");
                    MFDStateHelper.ClearServiceMFD(service);

                    // Any sc result other than MarkForDeletion counts as deleted.
                    if (status != ServiceControlStatus.MarkForDeletion)
                    {
                        deleted = true;
                        string information = $"Successfully deleted service[{constant}] installed as inf.";
                        if (LoggingLevel.HasFlag(Logging.Success))
                        {
                            LogInEventViewer(information, WindowsEventCodes.Msi_ServiceMARKFORDELETION, constant);
                        }
                    }
                    else
                    {
                        string warn = $"Service[{constant}] installed as inf :: Delete status {status}";
                        Log.Info(warn);
                        if (LoggingLevel.HasFlag(Logging.Failure))
                        {
                            LogInEventViewer(warn, WindowsEventCodes.InfServiceMarkForDeletion, constant);
                        }
                    }                    
                }
                catch (Exception e)
                {
                    Log.Info($":{e.Message}: while trying to delete service");
                }
            }

            return deleted;
        }

        /// <summary>
        /// A missing value becomes 0, which is None and suppresses both event entries. A value of 2
        /// logs only successes, and 3 logs both.
        /// </summary>
        private Logging LoggingLevel => (Logging)Config.ReadInt("repairCondition.mfdRepair-v3.inflogging").GetValueOrDefault();

        /// <summary>
        /// A flags enum, so All (3) is Failure (1) combined with Success (2) and HasFlag tests each
        /// bit on its own.
        /// </summary>
        [Flags]
        private enum Logging
        {
            None=0,
            Failure=1,
            Success=2,
            All = 3
        }
    }
}
