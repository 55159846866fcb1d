/*
 * Reads properties from the instances of a WMI class given by path. It either converts one value
 * to a requested type or gathers several raw values into a dictionary. Both methods report
 * failures as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace TAInstaller.Util
{
    public class WmiUtils
    {
        /// <summary>
        /// Returns the property from the first instance enumerated, converted with
        /// Convert.ChangeType. A class with no instances, a path that fails, and a property that is
        /// missing or cannot convert all end in the final "Management path" exception. The inner
        /// ArgumentException is caught by the empty catch, and execution falls through to that
        /// throw. Example: a null value with a value type T fails conversion.
        /// </summary>
        public static T GetSingleWmiValue<T>(string managementClassPath, string property)
        {
            ManagementClass managementClass = new ManagementClass(managementClassPath);
            try
            {
                ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                if (managementObjectCollection.Count != 0)
                {
                    foreach (ManagementObject managementObject in managementObjectCollection)
                    {
                        try
                        {
                            return (T)Convert.ChangeType(managementObject[property], typeof(T));
                        }
                        catch (Exception)
                        {
                            throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));
        }

        /// <summary>
        /// Each requested name is added once, with its value from the first instance, so later
        /// instances add nothing. Duplicate names in properties are stored once. Values stay uncast
        /// and may be null. A class with no instances returns an empty dictionary. Any failure,
        /// including a missing property, surfaces as the "Management path" exception, because the
        /// outer catch replaces the inner one.
        /// </summary>
        public static Dictionary<string, object> GetMultipleWmiValues(string managementClassPath, List<string> properties)
        {
            ManagementClass managementClass = new ManagementClass(managementClassPath);
            Dictionary<string, object> propValues = new Dictionary<string, object>();

            try
            {
                ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                if (managementObjectCollection.Count != 0)
                {
                    foreach (ManagementObject managementObject in managementObjectCollection)
                    {
                        foreach (var property in properties)
                        {
                            try
                            {
                                if (!propValues.ContainsKey(property))
                                {
                                    propValues.Add(property, managementObject[property]);
                                }
                            }
                            catch (Exception)
                            {
                                throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));
            }

            return propValues;
        }
    }
}
