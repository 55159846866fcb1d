/*
 * Reads one WMI property named by Name from the given namespace and class, and hands it to
 * Conditionals for matching.
 */
namespace TAInstaller.CatalogManager.Models
{
    using System;
    using TAInstaller.Util;

    public class WMIConditionals : Conditionals
    {
        public string WmiNamespace { get; set; }

        public string WmiClassName { get; set; }
        
        public override object GetActualValue()
        {
            Log.Debug($"Validating WMI condition for Namespace:{WmiNamespace}, ClassName: {WmiClassName}, Property Name: {Name}");
            // Returns null when either name is missing, which makes validation yield no files.
            if (string.IsNullOrEmpty(WmiNamespace) || string.IsNullOrEmpty(WmiClassName))
            {
                Log.Warning($"WMI Namespace or Class Name empty/Null ::Namespace: {WmiNamespace}, ClassName: {WmiClassName}");
                return null;
            }

            try
            {
                // The namespace is placed under root, so namespace cimv2 and class Win32_BIOS give
                // root\cimv2:Win32_BIOS.
                return WmiUtils.GetSingleWmiValue<object>($"root\\{WmiNamespace}:{WmiClassName}", Name);
            }
            catch (ArgumentException)
            {
                // Only ArgumentException is caught here; other exceptions reach the caller.
                Log.Error($"Invalid Wmi Query or Property not present. NameSpace:: {WmiNamespace}, ClassName:: {WmiClassName}, PropertyName:: {Name}.");
            }
            return null;
        }
    }
}
