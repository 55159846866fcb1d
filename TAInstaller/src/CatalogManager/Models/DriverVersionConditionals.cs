/*
 * Supplies the installed version of the driver whose device name equals Name, as the value
 * Conditionals compares against.
 */
namespace TAInstaller.CatalogManager.Models
{
    using System;
    using System.Management;
    using TAInstaller.Util;

    public class DriverVersionConditionals : Conditionals
    {
        /// <summary>
        /// Any failure, including a missing driver or unparsable version text, yields version 0.0
        /// instead of null.
        /// </summary>
        public sealed override object GetActualValue()
        {
            Version version = null;
            try
            {
                var driverDetails = InfUtils.GetInstalledDriverW($"DeviceName='{Name}'", true);
                return new Version(driverDetails.Version);
            }
            catch { }

            return version ?? new Version();
        }
    }
}
