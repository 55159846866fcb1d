/*
 * Reads device identity values from HKEY_LOCAL_MACHINE registry locations; for the serial number,
 * it falls back to WMI queries of the BIOS and then the system enclosure when the registry value
 * is blank. Both lookups catch any exception, log its message and return whatever was found,
 * starting from an empty string.
 */
using System;
using hpReport.Utils;

namespace HPLogUploadTool.Utils
{
    public class DeviceUtils
    {
        // registry key for cloud provider service
        private const string BRIDELIN_POLICY_REGKEY = @"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";
        private const string BRIDELIN_AGENT_REGKEY = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
        private const string Reg_Serial_Number_Key = "serialNumber";
        private const string Reg_Device_SNRID_Key = "DeviceSNRID";
        /// <summary>
        /// 获取中设备序列号
        /// </summary>
        /// <returns></returns>
        public static string GetDeviceSerialNumber() {
            string deviceSerialNumber = string.Empty;
            try {
                // GetValue returns null when the key is absent and the empty default when only the
                // value is missing; both fail the whitespace check and trigger the WMI fallback.
                object value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\" + BRIDELIN_POLICY_REGKEY, Reg_Serial_Number_Key, string.Empty);
                deviceSerialNumber = (string)value;
                if (string.IsNullOrWhiteSpace(deviceSerialNumber)) {//read from BIOS
                    deviceSerialNumber = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_BIOS", "SerialNumber");
                    if (string.IsNullOrWhiteSpace(deviceSerialNumber))//read from enclosure
                    {
                        deviceSerialNumber = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_SystemEnclosure", "SerialNumber");
                    }
                }
            } catch (Exception ex) {
                EventLogUtils.Text(ex.Message);
            }
            return deviceSerialNumber;
        }
        public static string GetDeviceID() {
            string deviceId = string.Empty;
            try {
                object value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\" + BRIDELIN_AGENT_REGKEY, Reg_Device_SNRID_Key, string.Empty);
                // A non-string value, such as a DWORD, makes this cast throw, which leaves the
                // result empty.
                deviceId = (string)value;
            } catch (Exception ex) {
                EventLogUtils.Text(ex.Message);
            }
            return deviceId;
        }
    }
}
