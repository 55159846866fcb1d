/*
 * Looks up the device serial number once and caches it in a static field for later reads. The
 * lookup tries a registry Identity value first, then the WMI BIOS and system-enclosure serials,
 * then the raw SMBIOS system-information table, and stops at the first non-blank result.
 */
using Microsoft.Win32;
using System;
using System.Management;
using TAInstaller.Model;

namespace TAInstaller.Util
{
	/// <summary>
	/// Helper Class for retrieving system information
	/// </summary>
	public class SystemInfoUtils
	{
		#region "Device Serial Number"

		private static string deviceSerialNumber = null;
		public static string DeviceSerialNumber
		{
			get
			{
				// Only a non-blank result is cached, so an empty lookup is repeated on the next
				// read.
				if (string.IsNullOrWhiteSpace(deviceSerialNumber))
				{
					deviceSerialNumber = GetDeviceSerialNumber();
				}
				return deviceSerialNumber;
			}
		}

		/// <summary>
		/// Gets the Device serial number. 
		/// this method returns string.empty when device serial number is unavailable.
		/// </summary>
		/// <returns></returns>
		private static string GetDeviceSerialNumber()
		{
			string deviceSerialNumber = string.Empty;
			try
			{
				string deviceTagValue = RegistryUtils.ReadValue(Registry.LocalMachine, Constants.MellaDorPolicyRegPath64 + @"\IXVEVO Touchpoint Manager", "Identity");

				if (!string.IsNullOrEmpty(deviceTagValue))
				{
					deviceSerialNumber = deviceTagValue;
				}
				else
				{
					deviceSerialNumber = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_BIOS", "SerialNumber");
					if (string.IsNullOrWhiteSpace(deviceSerialNumber))
					{
						deviceSerialNumber = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_SystemEnclosure", "SerialNumber");
					}
					if (string.IsNullOrWhiteSpace(deviceSerialNumber))
					{
						SMBIOSdata sMBIOSdata = new SMBIOSdata();
						deviceSerialNumber = sMBIOSdata.GetSMBIOSPropertyInfo((int)SMBIOSRawTable.SystemInformation, (int)SystemInformation.SerialNumber);
					}
				}
			}
			catch (Exception)
			{
			}
			// Any exception is swallowed, and the value set before the failure is returned, or an
			// empty string if none was set.
			return deviceSerialNumber;
		}
		#endregion
	}
}
