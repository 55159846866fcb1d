using System;
using System.Runtime.InteropServices;
using WUApiLib;

namespace TAInstaller.Util
{
    internal class WindowsUpdate
    {
        /// <summary>
        /// Checks whether Windows Update Automatic Updates Service control settings on.
        /// </summary>
        /// <returns>bool false if automatic update are disabled.</returns>
        public static bool ISWUEnabled()
        {
            Type T = Marshal.GetTypeFromCLSID(new Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803"));

            AutomaticUpdates updateObj = (AutomaticUpdates)Activator.CreateInstance(T);

            var notificationLevel = updateObj.Settings.NotificationLevel;

            // Updates count as enabled only when the service is on and the notification level is
            // neither disabled nor 0.
            bool result = updateObj.ServiceEnabled &&
                          !(notificationLevel == AutomaticUpdatesNotificationLevel.aunlDisabled || notificationLevel == AutomaticUpdatesNotificationLevel.aunlNotConfigured);

            Log.Info("Windows updates are " + (result ? "ON" : "OFF"));
            return result;
        }
    }
}
