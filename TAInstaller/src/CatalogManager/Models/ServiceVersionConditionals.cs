/*
 * Supplies the file version of the binary for the service named Name, as the value Conditionals
 * compares against.
 */
namespace TAInstaller.CatalogManager.Models
{
    using System;
    using System.Diagnostics;
    using TAInstaller.Util;
    public class ServiceVersionConditionals : Conditionals
    {
        /// <summary>
        /// Returns 0.0 when the path does not exist or any step throws, such as a null FileVersion.
        /// A 0.0 reading can only meet a minimum of 0.0.
        /// </summary>
        public sealed override object GetActualValue()
        {
            Version version = null;
            try
            {
                var serviceDllPath = InfUtils.GetServicePath(this.Name);
                if (System.IO.File.Exists(serviceDllPath))
                {
                    return new Version(FileVersionInfo.GetVersionInfo(serviceDllPath).FileVersion);
                }                
            }
            catch { }

            return version ?? new Version();
        }
    }
}
