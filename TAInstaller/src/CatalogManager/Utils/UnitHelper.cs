/*
 * Gathers identifying facts about this machine from WMI once and serves them by name. These are
 * model and manufacturer, the board product stored as PlatformID, the BIOS serial number, and the
 * SystemSKU split at its first '#' into ProductID and ProductIDSufix. A failure part way stops
 * collection and keeps what was gathered so far, and it is logged and written to the event log.
 * GetUnitData always reads from the shared instance, not from the object it is called on.
 */
using System;
using System.Collections.Generic;
using System.Management;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Utils
{
    public sealed class UnitHelper
    {
        private Dictionary<string, object> UnitData;
        private static UnitHelper _instance = null;

        /// <summary>
        /// Public, so each new UnitHelper runs the WMI queries again; GetInstance keeps just one.
        /// </summary>
        public UnitHelper()
        {
            UnitData = new Dictionary<string, object>();
            try
            {
                List<string> Prop = new List<string> { "Model", "Manufacturer" };
                // Replaces the empty dictionary above with the returned one. Dictionary.Add below
                // throws on a repeated key, which would end collection at that point.
                UnitData = WmiUtils.GetMultipleWmiValues("root\\cimv2:Win32_ComputerSystem", Prop);
                Prop = new List<string> { "Product" };
                var temp = WmiUtils.GetMultipleWmiValues("root\\cimv2:Win32_BaseBoard", Prop);

                if(temp.ContainsKey("Product"))
                {
                    UnitData.Add("PlatformID", temp["Product"]);
                    // Product is removed so the loop copies only the other returned keys under
                    // their own names.
                    temp.Remove("Product");
                    foreach (var prop in temp)
                    {
                        UnitData.Add(prop.Key, prop.Value);
                    }
                }

                Prop = new List<string> { "Serialnumber" };
                var bios = WmiUtils.GetMultipleWmiValues("root\\cimv2:Win32_BIOS", Prop);
                foreach (var prop in bios)
                {
                    UnitData.Add(prop.Key, prop.Value);
                }

                string fullProductID = WmiUtils.GetSingleWmiValue<string>("root\\wmi:MS_SystemInformation", "SystemSKU");
                // Text before the first '#', e.g. "ABC#123" gives "ABC". Without '#', the whole
                // SKU is used. A null SKU throws and ends collection.
                string titledProductId = fullProductID.IndexOf('#') < 0 ? fullProductID : fullProductID.Substring(0, fullProductID.IndexOf('#'));

                UnitData.Add("ProductID", titledProductId);
                UnitData.Add("ProductIDSufix", GetProductIDSuffix(fullProductID));
            }
            catch (Exception e)
            {
                var errMsg = $"Error in Unit Helper.  Reason: {e.Message}";
                Log.Error(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.Unit_Helper);
            }
        }

        private static string GetProductIDSuffix(string fullProductID)
        {
            // The suffix keeps the '#', e.g. "ABC#123" gives "#123". Without '#', it is the whole
            // SKU, and an empty SKU gives "Unknown".
            string titlePart = fullProductID.IndexOf('#') < 0?fullProductID : fullProductID.Substring(fullProductID.IndexOf('#'));
            return titlePart== string.Empty? "Unknown":titlePart;
        }

        public static UnitHelper GetInstance()
        {
            if (_instance == null)
            {
                _instance = new UnitHelper();
            }
            return _instance;
        }

        /// <summary>
        /// Returns null for a name that was never collected.
        /// </summary>
        public object GetUnitData(string dataName)
        {
            UnitHelper obj = GetInstance();
            if (obj.UnitData.ContainsKey(dataName) == true)
                return obj.UnitData[dataName];
            else
                return null;
        }
    }
}
