using System;
using System.Collections.Generic;
using System.Text;
using TAInstaller.Model;

namespace TAInstaller.Util
{
	/// <summary>
	/// Reader for the raw SMBIOS tables that Windows serves through the WMI class
	/// MSSMBios_RawSMBiosTables. The tables are read on the first lookup; when the source is not
	/// available the exception goes to the caller.
	/// </summary>
	public class SMBIOSdata
	{
		private List<SMBIOStable> _tables;

		/// <summary>
		/// Returns the string that the byte at offset of the first structure of the given type
		/// refers to, e.g. (1, 7) gives the system serial number; empty when the structure, the
		/// offset or the string is absent.
		/// </summary>
		public string GetSMBIOSPropertyInfo(int type, int offset)
		{
			if (_tables == null)
			{
				_tables = Parse(WmiUtils.GetSingleWmiValue<byte[]>("root\\WMI:MSSMBios_RawSMBiosTables", "SMBiosData"));
			}

			foreach (SMBIOStable table in _tables)
			{
				if (table.m_bTableType == type && offset < table.p_bFormattedSection.Length)
				{
					int index = table.p_bFormattedSection[offset];
					return index > 0 && index <= table.p_sStrings.Length ? table.p_sStrings[index - 1] : string.Empty;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Each structure is a formatted section (type, length, handle, fields) followed by its
		/// strings, each ended by a zero byte, the set ended by one more zero byte. Type 127 ends
		/// the table.
		/// </summary>
		private static List<SMBIOStable> Parse(byte[] data)
		{
			var tables = new List<SMBIOStable>();
			int position = 0;
			while (position + 4 <= data.Length)
			{
				var table = new SMBIOStable
				{
					m_bTableType = data[position],
					m_bFormattedSectionLength = data[position + 1],
					m_wHandle = BitConverter.ToInt16(data, position + 2)
				};
				int length = table.m_bFormattedSectionLength;
				if (length < 4 || position + length > data.Length)
				{
					break;
				}
				table.p_bFormattedSection = new byte[length];
				Array.Copy(data, position, table.p_bFormattedSection, 0, length);

				int start = position + length;
				int end = start;
				while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
				{
					end++;
				}
				table.p_bUnformattedSection = new byte[end - start];
				Array.Copy(data, start, table.p_bUnformattedSection, 0, end - start);
				if (table.p_bUnformattedSection.Length > 0)
				{
					table.p_sStrings = Encoding.ASCII.GetString(table.p_bUnformattedSection).Split('\0');
				}

				tables.Add(table);
				if (table.m_bTableType == 127)
				{
					break;
				}
				position = end + 2;
			}
			return tables;
		}
	}
}
