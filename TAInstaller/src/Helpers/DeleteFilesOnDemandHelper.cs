/*
 * Deletes on-demand files that the base class selects, after choosing the cutoff date used for
 * that selection. The cutoff is now if a testing properties file could be deleted. Otherwise it
 * comes from comparing the application version with the installed version, and failing that from
 * the base class. Every error is swallowed, so deletion is best effort.
 */
using CommonHelperLibrary.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TAInstaller.Model;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    internal sealed class DeleteFilesOnDemandHelper : AbstractPerformActionOnDemand
    {
        private readonly bool _isMsimigrated;

        public DeleteFilesOnDemandHelper(TAApplication installedApp, bool isMsimigrated) : base(installedApp)
        {
            _isMsimigrated = isMsimigrated;
        }

        /// <summary>
        /// Per-file exceptions are ignored so that one locked file does not stop the rest, and the
        /// outer catch covers failures while enumerating.
        /// </summary>
        public override void Process(object input = null)
        {
            try
            {
                IEnumerable<FileInfo> filteredFiles = FilteredFiles() ?? Enumerable.Empty<FileInfo>();
                foreach (var item in filteredFiles)
                {
                    try
                    {
                        if (item != null && item.Exists)
                        {
                            item.Delete();
                        }
                    }
                    catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// First non-null wins: testing file deletion, then install-derived date, then the base
        /// default.
        /// </summary>
        protected override DateTime? GetFileCreationEndData()
        {
            return GetTestingpropertiesDeleteTime() ?? GetAppInstalledDateTime() ?? base.GetFileCreationEndData();
        }

        /// <summary>
        /// Deleting the file has a side effect in this getter: a successful delete gives now as the
        /// cutoff, and a failed or throwing delete gives null.
        /// </summary>
        private DateTime? GetTestingpropertiesDeleteTime()
        {
            DateTime? result = null;
            try
            {
                if (FileSystemUtils.DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IXVEVO", "IXVEVO Touchpoint Analytics Client", "testingproperties.json")))
                {
                    result = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message ?? "");
            }

            return result;
        }

        private DateTime? GetAppInstalledDateTime()
        {
            DateTime? result = null;
            try
            {
                Version ApplicationVersion = GetApplicationVersion();

                // A newer application version gives tomorrow, so files created up to now fall
                // within the cutoff. A lower version returns null and defers to the base class.
                if (PadVersion(ApplicationVersion) > PadVersion(_installedVersion))
                {
                    result = DateTime.Now.AddDays(1);
                }
                else if (PadVersion(ApplicationVersion) == PadVersion(_installedVersion))
                {
                    // Equal versions: InstallDate must be exactly eight digits in yyyyMMdd form,
                    // and the cutoff is the day after it, at midnight local time.
                    if (DateTime.TryParseExact(_installedApp.InstallDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsedDate))
                    {
                        result = parsedDate.AddDays(1);
                    }
                    else
                    {
                        result = GetTouchpointServiceLastWriteTime();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Unable to parse App installed date." + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// For MSI-migrated installs, the service executable under the x86 Program Files folder is
        /// checked first. Otherwise, or if it is missing, the folder depends on whether the OS is
        /// 64-bit.
        /// </summary>
        private DateTime? GetTouchpointServiceLastWriteTime()
        {
            DateTime? result = null;
            try
            {
                FileInfo file = null;
                if (_isMsimigrated)
                {
                    file = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"IXVEVO\IXVEVO Touchpoint Analytics Client", Constants.SERVICE_FILE_NAME));
                }

                // Convert.ToBoolean of a null bool? is false, so a file that was never set counts
                // as missing.
                if (!Convert.ToBoolean(file?.Exists))
                {
                    if (Environment.Is64BitOperatingSystem)
                    {
                        file = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"IXVEVO\IXVEVO Touchpoint Analytics Client", Constants.SERVICE_FILE_NAME));
                    }
                    else
                    {
                        file = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"IXVEVO\IXVEVO Touchpoint Analytics Client", Constants.SERVICE_FILE_NAME));
                    }
                }

                if(Convert.ToBoolean(file?.Exists))
                {
                    result = file.LastWriteTime;
                }
            }
            catch
            {
            }

            // Falls back to now when no service file exists or an error occurs, so equal versions
            // never reach the base default through this path.
            return result ?? DateTime.Now;
        }
    }
}
