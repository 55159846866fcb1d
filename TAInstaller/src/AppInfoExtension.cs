/*
 * Reads the file version of the running program's assembly and returns true with it as a Version,
 * or false with 0.0 when it can't be read or parsed. The executing assembly is tried first and the
 * entry assembly second; the loop stops at the first whose file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using TAInstaller.Interfaces;
using TAInstaller.Util;

namespace TAInstaller
{

    public static class AppInfoExtension
    {
        public static bool GetInstalledVersion(this IAppInformationHelper appInfo, out Version installedVer)
        {
            // An out parameter must be set before any return, so it starts at 0.0.
            installedVer = new Version();
            try
            {
                // Lazy means GetEntryAssembly runs only if the executing assembly gives no usable
                // file.
                var assemblies = new[]
                {
                    new Lazy<Assembly>(() => Assembly.GetExecutingAssembly()),
                    new Lazy<Assembly>(() => Assembly.GetEntryAssembly())
                };
                FileInfo fileInfo = null;

                foreach (var asm in assemblies)
                {
                   
                    try
                    {
                        var pathToAssembly = asm.Value.Location;

                        if (string.IsNullOrWhiteSpace(pathToAssembly))
                            continue;

                        fileInfo = new FileInfo(pathToAssembly);
                        if (fileInfo.Exists)
                            break;
                    }
                    catch (Exception)
                    {
                    }
                }

                var versionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);

                if (!(Version.TryParse(versionInfo?.FileVersion?.ToString() ?? string.Empty, out installedVer)))
                {
                    // TryParse sets the out value to null on failure, so it is reset to 0.0 here.
                    installedVer = new Version();
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Warning(e.Message ?? "");
            }

            return false;

        }
    }

}
