using System;
using TAInstaller.Enums;

namespace TAInstaller.Helpers
{
    public interface IApplicationUpgradeHelper
    {
        /// <summary>
        /// specification on using this method CanUpgrade
        /// 1. If requestedVer is 5.1.xxx.xxx and current installed "Service" version is 5.0.xxx.xxx,
        /// return true, you may upgrade to the mentioned service either using sc.exe or C#
        /// otherwise return false
        /// 2. If requestedVer is 5.1.xxx.xxx and current installed "Service" version is 6.0.xxx.xxx,
        /// return false, your requestedVersion is higher version and hence it will be unsupported
        /// 3. If unable to find the "Service" version return false.
        /// </summary>
        /// <param name="requestedVer">Version requested for an upgrade</param>
        /// <param name="appType">Application types "Service" like TA-Service, TM-Service or WatchdogService</param>
        /// <returns></returns>
        bool CanUpgrade(string requestedVer, MFDSource appType);
        /// <summary>
        /// Takes an already parsed Version and follows the same rules as the string overload. A
        /// requested version below the installed one, or a service whose version cannot be read,
        /// gives false.
        /// </summary>
        bool CanUpgrade(Version requestedVer, MFDSource appType);
    }
}
