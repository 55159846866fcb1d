/*
 * Repairs a Windows service installed from a plain executable rather than an MSI. When sc config
 * reports mark-for-deletion, PerformRepair deletes the service's registry key. Otherwise, unless a
 * Services console is open, it starts the service, creating it first when sc reports it is not
 * installed, and clears the stored mark-for-deletion flag. Its toggle comes from the
 * "repairCondition.mfdRepair-v3.exe" config key.
 */
using System;
using System.ServiceProcess;
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using TAInstaller.Helpers;

namespace TAInstaller.Util.Recovery
{
    internal sealed class ExeRecovery : AbsRecoveryMechanism, IDisposable
    {
        /// <summary>
        /// A separate helper instance from the base class's static one, used here for config, start
        /// and create calls.
        /// </summary>
        private readonly ServiceControlHelper _scHelper;
        protected override Enums.InstallerType InstallerType => Enums.InstallerType.NonMsi;
        /// <summary>
        /// Evaluated on every access, so each repair call reads the toggle afresh.
        /// </summary>
        protected override bool MfdRepairEnable => Convert.ToBoolean(Config.ReadBool("repairCondition.mfdRepair-v3.exe"));

        protected override bool RepairOnFileMissingEnable => throw new System.NotSupportedException();

        public ExeRecovery() : base() { _scHelper = new ServiceControlHelper(); }

        protected override bool PerformRepair(Enums.MFDSource service)
        {
            /*
             * How does repair work ?
             * If service is found in RUNNING or STOPPED states, Repair will try to START the service
             * Check if ServicesConsole is running. If running will not perform repair.
             */
            bool serviceStarted = false;
            ServiceConstants constant = ServiceFactoryImpl.GetServiceContants(service);
            try
            {
                // Calls the private overload below, which returns only the sc config result, or
                // Unknown when it throws.
                var status = GetServiceStatus(constant);
                if (status == ServiceControlStatus.MarkForDeletion)
                {
                    // This branch only removes the registry key. serviceStarted stays false, so
                    // RepairService reports failure, and the stored mark-for-deletion flag is not
                    // cleared here.
                    RegistryUtils.DeleteRegSubKey(Constants.ServiceRegistryPath, constant.ServiceName);
                    Log.Info($"Deleting service[{constant}] registry entry");
                }
                else if (GetServiceConsoleRunning() == false)
                {
                    serviceStarted = StartService(constant);
                    // The flag is cleared whether or not the start succeeded.
                    MFDStateHelper.ClearServiceMFD(service);
                }
                else
                {
                    Log.Info("Services console found running; cannot repair MSI");
                }
            }
            catch (Exception e)
            {
                Log.Info($"::{e.Message}:: while trying to recover {service}");
            }

            // Returns whether the service was started, which RepairService logs as the result.
            return serviceStarted;
        }

        public void Dispose() {  }

        /// <summary>
        /// Takes no action and reports success.
        /// </summary>
        public override bool ForceRepairIfFileMissing(Enums.MFDSource service)
        {
            Log.Info($"This method is not supported by {InstallerType}, returning true");
            return true;
        }

        /// <summary>
        /// Needs a non-empty ServicePath. It creates the service with binPath and DisplayName
        /// arguments and returns true only when creation reports Sucess.
        /// </summary>
        private bool InstallService(ServiceConstants properties)
        {
            bool installed = false;
            if (!string.IsNullOrEmpty(properties.ServicePath))
            {
                try
                {
                    var returned = _scHelper.CreateService(properties.ServiceName, 
                        EnumerableHelper.ValueAt("binPath", properties.ServicePath),
                        EnumerableHelper.ValueAt("DisplayName", properties.ServiceDisplayName));
                    if (returned == ServiceControlStatus.Sucess)
                    {
                        installed = true; 
                    }
                }
                catch (Exception ex)
                {
                    Log.Info($"Exception ::{ex.Message}:: installing {properties}");
                }
            }
            Log.Info($"service[{properties}] install result : {installed}");

            return installed;
        }

        /// <summary>
        /// When the service is not installed it is created, and the loop makes
        /// a second start attempt.
        /// </summary>
        private bool StartService(ServiceConstants properties)
        {
            int tries = 2;
            bool start = false;
            // tries goes 2, then 1, then fails the check at 0. The loop body therefore runs at
            // most twice: an attempt that reports not installed, followed by one attempt after
            // installing.
            while (0 < tries--)
            {
                try
                {
                    var returned = _scHelper.StartService(properties.ServiceName);
                    if (returned == ServiceControlStatus.Sucess)
                    {
                        start = true;
                        break;
                    }
                    else if (returned == ServiceControlStatus.ServiceNotInstalled)
                    {
                        if (!InstallService(properties))
                        {
                            Log.Info($"Failed to create service");
                            break;
                        }
                        Log.Info($"{properties} was not installed; Trying again to start {properties}");
                    }
                    else
                    {
                        Log.Info($"{properties} is in {returned} state");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Info($"cannot start service- " + ex.Message);
                    start = false;
                    break;
                }
            }
            Log.Info($"{properties} start result  ::{start}::");

            return start;
        }

        private ServiceControlStatus GetServiceStatus(ServiceConstants serviceProperties)
        {
            try
            {
                // Any exception becomes Unknown, which PerformRepair treats like any
                // non-mark-for-deletion state and proceeds to a start attempt.
                return _scHelper.ConfigService(serviceProperties.ServiceName, EnumerableHelper.ValueAt("DisplayName", serviceProperties.ServiceDisplayName));
            }
            catch (Exception)
            { return ServiceControlStatus.Unknown; }
        }
    }
}
