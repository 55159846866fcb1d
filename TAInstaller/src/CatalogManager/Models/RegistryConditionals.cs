/*
 * Reads a registry value under HKEY_LOCAL_MACHINE, at RegKeyPath with value name RegKey, as the
 * actual value of a condition. String, expandable and multi-string values are read as string,
 * DWord as int and QWord as long. A missing value, any other value kind, or any exception gives
 * null, and exceptions are logged.
 */
using Microsoft.Win32;
using System;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Models
{ 
    public class RegistryConditionals : Conditionals
    {
        public String RegKeyPath { get; set; }
        public String RegKey { get; set; }

        public override object GetActualValue()
        {
            Log.Debug("Validating Registry condition for " + Name);
            try
            {
                // Uses the default registry view for the running process.
                RegistryKey key = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Default, RegKeyPath, false);
                if (key.GetValue(RegKey) == null)
                {
                    return null;
                }

                RegistryValueKind regValueKind = key.GetValueKind(RegKey);

                switch (regValueKind)
                {
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                    case RegistryValueKind.MultiString:
                        return RegistryUtils.ReadValue<string>(key, RegKey);
                    case RegistryValueKind.DWord:
                        return RegistryUtils.ReadValue<int>(key, RegKey);
                    case RegistryValueKind.QWord:
                        return RegistryUtils.ReadValue<long>(key, RegKey);
                }


            }
            catch (Exception ex)
            {
                Log.Error($"Error in Getting actual data from Registry condition. Reason:: {ex}");
            }
            return null;
        }



    }
}
