/*
 * Snapshots every string-typed property of six WMI classes into one dictionary keyed by property
 * name, built once by the singleton. Classes are read in list order. When a property name repeats,
 * a later value replaces an earlier one only if the earlier is null or empty, so the first
 * non-empty value wins. Each class query has its own try, so a failing class is logged and written
 * to the event log while the others still load. AddData lets callers add entries without
 * overwriting collected ones.
 */
using System;
using System.Collections.Generic;
using System.Management;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager
{
    public sealed class WMIData
    {
        /// <summary>
        /// The reference is readonly, but the dictionary's contents can still be changed through
        /// it.
        /// </summary>
        public readonly Dictionary<string, object> WmiData;
        private static WMIData _instance = null;

        /// <summary>
        /// Expression-bodied, so a new list is built on each access. The order matters, because
        /// earlier classes win name collisions.
        /// </summary>
        private List<Tuple<string, string>> wmiQueries => new List<Tuple<string, string>>()
        {
            new Tuple<string,string>("root\\cimv2","Win32_ComputerSystem"),
            new Tuple<string,string>("root\\cimv2","Win32_BaseBoard"),
            new Tuple<string,string>("root\\cimv2","Win32_ComputerSystemProduct"),
            new Tuple<string,string>("root\\cimv2","Win32_BIOS"),
            new Tuple<string,string>("root\\cimv2","Win32_SystemEnclosure"),
            new Tuple<string,string>("root\\wmi","MS_SystemInformation")
        };

        /// <summary>
        /// getters for different system fields
        /// </summary>
        private WMIData()
        {
            WmiData = new Dictionary<string, object>();
            wmiQueries.ForEach((query) => {
                try
                {

                    // Create a ManagementObjectSearcher for the desired wmi class
                    using (var managementObjectSearcher = new ManagementObjectSearcher(query.Item1, "SELECT * FROM " + query.Item2))
                    {
                        // Get a collection of ManagementObjects
                        using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
                        {
                            // Loop through the collection and extract any string-based properties
                            foreach (ManagementBaseObject obj in managementObjectCollection)
                            {
                                foreach (PropertyData property in obj.Properties)
                                {
                                    // String arrays also report CimType.String, which is why a
                                    // stored value may be a string[].
                                    if(property.Type == CimType.String)
                                    {
                                        // An existing entry is replaced only when it holds null,
                                        // an empty string or an empty string list.
                                        if (WmiData.ContainsKey(property.Name))
                                        {
                                            // If the property is a string property
                                            switch (WmiData[property.Name])
                                            {
                                                case null:
                                                    WmiData[property.Name] = property.Value;
                                                    break;
                                                case string str when string.IsNullOrEmpty(str):
                                                    WmiData[property.Name] = property.Value;
                                                    break;
                                                case string[] strArray when strArray !=null && strArray.Length == 0:
                                                    WmiData[property.Name] = property.Value;
                                                    break;
                                                // A List<string> value can only have been put there
                                                // through AddData.
                                                case List<string> strList when strList != null && strList.Count == 0:{
                                                    WmiData[property.Name] = property.Value;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            WmiData.Add(property.Name,property.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The tuple prints as "(namespace, class)", e.g. "(root\cimv2, Win32_BIOS)".
                    var errMsg = $"Error executing query:{query} Reason:{e.Message}";
                    Log.Error(errMsg);
                    EventLogUtils.WriteEntryInEvents(errMsg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.Catalog_Remediation_Error);
                }
            });
        }

        /// <summary>
        /// Returns null both when the name is absent and when the stored value is null.
        /// </summary>
        public object GetDataValue(string dataName)
        {
            WMIData obj = GetInstance();
            if (WmiData.ContainsKey(dataName) == true)
                return obj.WmiData[dataName];
            else
                return null;
        }
        /// <summary>
        /// Later calls reuse the first snapshot, so values never refresh during the process.
        /// </summary>
        public static WMIData GetInstance()
        {
            if (_instance == null)
            {
                _instance = new WMIData();
            }
            return _instance;
        }

        /// <summary>
        /// Adds only a new name; an existing value, even a null one, is kept.
        /// </summary>
        internal void AddData(string name, object value)
        {
            if(!WmiData.ContainsKey(name))
                WmiData.Add(name, value);
        }
    }
}
