/*
 * Static helpers over the Windows service control manager and the MFD state. They read a service's
 * status, check whether a service exists, and map three known service names to their MFD sources
 * so MFDStateHelper can flag or query them.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using TAInstaller.Helpers;

namespace TAInstaller.Util
{
    class ServiceStatus
    {
        public static ServiceControllerStatus GetServiceStatus(String service_name)
        {
            // ServiceController.Status throws InvalidOperationException when no service has this
            // name.
            return new ServiceController(service_name).Status;
        }

        /// <summary>
        /// Names are compared ignoring case. A name matching none of the three leaves the MFD state
        /// untouched, and a null name throws.
        /// </summary>
        public static void SetServiceMFDStatus(string service_name)
        {
            if (service_name.ToLower().Equals("hpLHAgent".ToLower()))
            {
                MFDStateHelper.SetServiceinMFD(Enums.MFDSource.TMService);
            }
            else if (service_name.ToLower().Equals("HpTouchpointAnalyticsService".ToLower()))
            {
                MFDStateHelper.SetServiceinMFD(Enums.MFDSource.TAService);
            }
            else if (service_name.ToLower().Equals("hpLHWatchdog".ToLower()))
            {
                MFDStateHelper.SetServiceinMFD(Enums.MFDSource.WatchdogService);
            }

        }

        public static bool GetMFDStatusTM => MFDStateHelper.IsServiceinMFD(Enums.MFDSource.TMService);

        public static bool GetMFDStatusTA => MFDStateHelper.IsServiceinMFD(Enums.MFDSource.TAService);

        public static bool GetMFDStatusWD => MFDStateHelper.IsServiceinMFD(Enums.MFDSource.WatchdogService);


        /// <summary>
        /// Matches case-insensitively against every installed service. If enumeration throws, the
        /// method answers true, so callers treat a failed check as an installed service.
        /// </summary>
        public static bool ISServiceInstalled(string service_name)
        {
            try
            {
                if (ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.ToLower() == service_name.ToLower()) == null)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Info("Detection of " + service_name + " Service failed, returning false, treating it as installed" + ex.Message);
                return true;
            }
        }
    }
}
