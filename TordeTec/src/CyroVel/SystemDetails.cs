using System;
using System.Globalization;
using System.Management;

namespace CyroVel
{
    /// <summary>
    /// Facts about this device and user that campaign links carry as %variables%. A value that
    /// cannot be read stays empty, and the link then drops that parameter.
    /// </summary>
    public class SystemDetails
    {
        public string Lang;
        public string BornOnDate;
        public string SKUModel;
        public string SerialNumber;
        public string CountryCode;
        public string Manufacturer;
        public string FormFactor;
        public string SysBoardID;
        public string UnitModel;

        public SystemDetails()
        {
            Lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            CountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            // The date Windows was installed (yyyyMMdd) stands for the date the unit went into
            // service.
            string installDate = ReadWmi("Win32_OperatingSystem", "InstallDate");
            BornOnDate = installDate.Length >= 8 ? installDate.Substring(0, 8) : "";
            SKUModel = ReadWmi("Win32_ComputerSystem", "SystemSKUNumber");
            SerialNumber = ReadWmi("Win32_BIOS", "SerialNumber");
            Manufacturer = ReadWmi("Win32_ComputerSystem", "Manufacturer");
            // The first chassis type, e.g. "3" desktop or "10" notebook.
            FormFactor = ReadWmi("Win32_SystemEnclosure", "ChassisTypes");
            SysBoardID = ReadWmi("Win32_BaseBoard", "Product");
            UnitModel = ReadWmi("Win32_ComputerSystem", "Model");
        }

        /// <summary>
        /// Returns the property of the first instance (the first element of an array property),
        /// trimmed, or "" when it cannot be read.
        /// </summary>
        private static string ReadWmi(string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        object value = item[property];
                        return ((value as Array)?.GetValue(0) ?? value)?.ToString().Trim() ?? "";
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
