/*
 * Loads the MSI-installer logging settings once into a shared singleton. It uses them to build the
 * installer's logging arguments, to decide per device serial number whether logging applies, and
 * to copy the tail of the resulting log file into the Windows event log. GetMsiInstallationLogsCmd
 * has to run before AddInEventViewer, because it records the log file path that AddInEventViewer
 * later reads and may delete. All per-app-type settings pass through the indexer, so an app type
 * with no entry reads as default settings rather than an error. Most public methods catch
 * exceptions, log a warning and fall back to false or an empty string.
 */
using System;
using System.IO;
using System.Linq;
using CommonHelperLibrary.Utils;
using TAInstaller.Enums;
using TAInstaller.Model;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Instances come only from Instance, because the constructor is private; the configuration
    /// itself is static and shared.
    /// </summary>
    public sealed class MsiInstallationLogsHelper : IAccessMsiInstallationLogsConfig
    {
        /// <summary>
        /// The serial number lookup is deferred until a serial check actually runs, then cached for
        /// this instance.
        /// </summary>
        private readonly Lazy<string> _lazyDeviceSn;
        /// <summary>
        /// Set by GetMsiInstallationLogsCmd and read by AddInEventViewer; it stays empty until a
        /// command is built and is reset to empty when a build fails.
        /// </summary>
        private string _logFilePath = string.Empty;

        /// <summary>
        /// Guards the one-time creation in Instance and every read of the shared configuration
        /// through the indexer.
        /// </summary>
        private static readonly object _opsMutex = new object();
        private static MsiInstallationLogsHelper _instance = null;
        /// <summary>
        /// Static, so every instance shares it, including the temporary one handed to the
        /// configuration loader.
        /// </summary>
        private static MsiInstallationLogsConfig _msiInstallationLogsConfig = null;
        /// <summary>
        /// Passed to the event log writer in AddInEventViewer.
        /// </summary>
        private static readonly string _name = typeof(MsiInstallationLogsHelper).Name;
        private MsiInstallationLogsHelper()
        {
            _lazyDeviceSn = new Lazy<string>(() => SystemInfoUtils.DeviceSerialNumber);
        }
        public string MsiInstallerLogsFilePath { get { return _logFilePath; } }
        /// <summary>
        /// Looks up the settings for one app type under the lock. An app type with no entry, or
        /// with a null entry, yields a fresh default AppMsiLogInfo, so once a configuration is
        /// loaded callers always receive an object.
        /// </summary>
        public AppMsiLogInfo this[MsiAppType apptype]
        {
            get
            {
                lock (_opsMutex)
                {
                    if (_msiInstallationLogsConfig?.AppMsiKeyValue?.Count < 0)
                    {
                        return new AppMsiLogInfo();
                    }
                    if (!_msiInstallationLogsConfig.AppMsiKeyValue.TryGetValue(apptype, out AppMsiLogInfo taAppTypeInfo))
                    {
                        return new AppMsiLogInfo();
                    }
                    return taAppTypeInfo ?? new AppMsiLogInfo();
                }
            }
        }
        /// <summary>
        /// Double-checked creation: the unlocked null test skips the lock once the instance exists,
        /// and the second test inside the lock stops two threads from both loading. A throwaway
        /// instance is passed to the configuration reader, and the kept instance is created only
        /// after loading returns a configuration. When no configuration is found, or loading
        /// throws, null is returned and the next call tries again.
        /// </summary>
        public static MsiInstallationLogsHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_opsMutex)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                _msiInstallationLogsConfig = MsiInstallationLogsConfig.GetMsiInstallerConfiguration(new MsiInstallationLogsHelper());
                                if (_msiInstallationLogsConfig == null)
                                {
                                    Log.Info("No msi-installer logs configuration found.");
                                    return null;
                                }
                                _instance = new MsiInstallationLogsHelper();
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex.Message ?? "");
                            }
                        }
                    }
                }
                return _instance;
            }
        }
        /// <summary>
        /// The order of the gates matters: the per-app Enable flag first, then the deny list, then
        /// the allow list, so a deny entry always beats an allow entry. A "*" in either list
        /// matches every device. For example, an empty deny list with allow ["*"] gives true, while
        /// deny ["*"] with allow ["*"] gives false. A serial number found in neither list gives
        /// false. appTypeInfo is filled only on a true result.
        /// </summary>
        public bool AllowedForMsiInstallerLogsForSerialNo(MsiAppType appType, out AppMsiLogInfo appTypeInfo)
        {
            appTypeInfo = null;
            if (!EnableMsiInstallationLogs(appType))
            {
                Log.Info($"[{appType}] Msi Installation logs is not enabled");
                return false;
            }

            // Read only after the enable check, so the serial number is never fetched for a
            // disabled app type.
            var deviceSerialNumber = _lazyDeviceSn.Value;
            if (_msiInstallationLogsConfig.DeviceSnDeny.Contains("*"))
            {
                Log.Info($"[{appType}] Msi Installation logs is denied for all serial-no");
                return false;
            }

            if (_msiInstallationLogsConfig.DeviceSnDeny.Contains(deviceSerialNumber))
            {
                Log.Info($"[{appType}] Msi Installation logs is denied for '{deviceSerialNumber}'");
                return false;
            }

            if (_msiInstallationLogsConfig.DeviceSnAllow.Contains("*"))
            {
                Log.Info($"[{appType}] Msi Installation logs is allowed for all serial-no");
                appTypeInfo = this[appType];
                return true;
            }

            if (_msiInstallationLogsConfig.DeviceSnAllow.Contains(deviceSerialNumber))
            {
                Log.Info($"[{appType}] Msi Installation logs is allowed for '{deviceSerialNumber}'");
                appTypeInfo = this[appType];
                return true;
            }
            Log.Info($"[{appType}] Msi Installation logs is not allowed");
            return false;
        }

        /// <summary>
        /// Builds the logging arguments from the configured Cmd template, splitting it into tokens
        /// on single spaces. Tokens without a backslash are copied verbatim; tokens with one are
        /// treated as paths, expanded and wrapped in double quotes. Returns empty when logging is
        /// disabled for the app type or when building throws, and in the throwing case also clears
        /// the remembered log path.
        /// </summary>
        public string GetMsiInstallationLogsCmd(MsiAppType appType)
        {
            try
            {
                if (!EnableMsiInstallationLogs(appType))
                {
                    return string.Empty;
                }

                var cmdParts = (_msiInstallationLogsConfig?.Cmd ?? string.Empty)
                    .Trim().Split(' ');
                var cmd = new System.Text.StringBuilder();
                foreach (var part in cmdParts ?? Enumerable.Empty<string>())
                {
                    // Adds the separating space before every token except the first one that
                    // produced output.
                    if (!string.IsNullOrWhiteSpace(cmd.ToString()))
                    {
                        cmd.Append(" ");
                    }

                    // For a path token, the first segment that names an Environment.SpecialFolder
                    // once its percent signs are removed is swapped for that folder's path. For
                    // example, in "%CommonApplicationData%\Logs\%AppType%.log" the first segment
                    // matches. After that swap, %AppType% becomes the enum name, %Guid% a new GUID
                    // on every call and %DateTime% today's date as yyyyMMdd, and doubled
                    // backslashes collapse to one.
                    if (part.Contains(@"\"))
                    {
                        string foldername = string.Empty;
                        string foldervalue = string.Empty;
                        // Enum.TryParse is case-sensitive here, so a segment matches only when its
                        // spelling is exactly an enum member's.
                        foreach (var item in part.Split('\\'))
                        {
                            if (!string.IsNullOrWhiteSpace(item))
                            {
                                string variable = item.Contains("%") ? item.Replace("%", "") : item;
                                if (Enum.TryParse(variable, out Environment.SpecialFolder outKey))
                                {
                                    foldername = $"%{variable}%";
                                    foldervalue = Environment.GetFolderPath(outKey);
                                    break;
                                }
                            }
                        }

                        // With no special folder found, foldername is empty and the token is
                        // left without folder expansion.
                        cmd.Append(@"""" + (string.IsNullOrEmpty(foldername) ? part : part.Replace(foldername, foldervalue))
                            .Replace("%AppType%", appType.ToString())
                            .Replace("%Guid%", Guid.NewGuid().ToString())
                            .Replace("%DateTime%", DateTime.Now.ToString("yyyyMMdd"))
                            .Replace(@"\\", @"\") + @"""");
                    }
                    else
                    {
                        cmd.Append(part);
                    }
                }

                // Parses the finished command for its log file path and stores it, so a later
                // AddInEventViewer call knows which file to read and delete.
                _logFilePath = GetLogFileFromCmd(cmd.ToString());
                return cmd.ToString(); 
            }
            catch (Exception ex)
            {
                _logFilePath = string.Empty;
                Log.Warning(ex.Message ?? "");
            }
            return string.Empty;
        }

        // logs file contents into event viewer as 'information'
        public void AddInEventViewer(int exitCode, MsiAppType appType)
        {
            // Created before the gates so that the finally block can still delete the log file on
            // every early return; it is null when no log path has been recorded.
            FileSystemUtils fsUtils = null;
            try
            {
                fsUtils = !string.IsNullOrWhiteSpace(MsiInstallerLogsFilePath)
                   ? new FileSystemUtils(MsiInstallerLogsFilePath) : null;

                if (!EnableMsiInstallationLogs(appType))
                {
                    return;
                }
                if (!AllowedToWriteInEventViewer(appType))
                {
                    return;
                }
                if (!AllowedForMsiInstallerLogsForSerialNo(appType, out var appTypeInfo))
                {
                    return;
                }
                if (appTypeInfo == null)
                {
                    return;
                }
                if (appTypeInfo.StatusCodes == null || appTypeInfo.StatusCodes.Count <= 0)
                {
                    return;
                }
                // Only exit codes listed in StatusCodes get written; ClearMsiInstalltionLogsFile
                // keeps the log file for exactly these codes.
                if (!appTypeInfo.StatusCodes.Contains(exitCode))
                {
                    return;
                }
                if (fsUtils.FileInfo == null || !fsUtils.FileInfo.Exists)
                {
                    return;
                }

                // The split is on either CR or LF, and dropping empty entries removes the blank
                // pieces that each CRLF pair would otherwise leave.
                var allLines = (fsUtils.ReadToEndWithPermission() ?? string.Empty)
                    .Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                    ?? new string[] { };

                if (allLines == null || allLines.Length == 0)
                {
                    return;
                }

                // A MaxLines of zero or less, or one that cannot be read, disables writing.
                int maxLines = GetMaxLinesAllowedAsEvMessage(appType);
                if (maxLines <= 0)
                {
                    return;
                }

                var maxLinesFromLastOne = new System.Text.StringBuilder();
                // Walks backwards from the last line, prepending each non-blank line so the
                // original order is kept. The counter is decremented after each insert and the
                // loop stops once it drops below zero. For example, MaxLines 2 with lines a, b, c,
                // d gives "b\r\nc\r\nd\r\n", which is three lines.
                for (int j = allLines.Length - 1; j >= 0; j--)
                {
                    if (!string.IsNullOrWhiteSpace(allLines[j]))
                    {
                        maxLinesFromLastOne.Insert(0, $"{allLines[j]}\r\n");
                        if ((--maxLines) < 0)
                        {
                            break;
                        }
                    }
                }

                var message = maxLinesFromLastOne.ToString();
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                // A configured EventViewerSource takes precedence; otherwise one of two fixed
                // source names is used, chosen by whether the app type is TacClient.
                var source = this[appType]?.EventViewerSource
                    ?? (appType == MsiAppType.TacClient ? "HPTADiag" : "BRIDELINDiag") ?? string.Empty;

                if (string.IsNullOrWhiteSpace(source))
                {
                    return;
                }

                EventLogUtils.WriteEntryInEvents(message,
                            System.Diagnostics.EventLogEntryType.Information,
                            WindowsEventCodes.Msi_Installation_Logging, _name,
                            System.Diagnostics.EventLogEntryType.Information, source);
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message ?? "");
            }
            finally
            {
                // Runs on every exit path, including exceptions, so log cleanup does not depend on
                // whether writing succeeded.
                ClearMsiInstalltionLogsFile(appType, fsUtils, exitCode);
            }
        }
        /// <summary>
        /// Missing settings, or a lookup that throws, read as disabled.
        /// </summary>
        public bool EnableMsiInstallationLogs(MsiAppType appType)
        {
            try
            {
                return this[appType]?.Enable ?? false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message ?? "");
            }
            return false;
        }
        /// <summary>
        /// Returns false when the settings are missing or the lookup throws.
        /// </summary>
        public bool AllowedToWriteInEventViewer(MsiAppType appType)
        {
            try
            {
                return this[appType]?.AddInEventViewer ?? false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message ?? "");
            }
            return false;
        }
        private string GetLogFileFromCmd(string input)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    return string.Empty;
                }
                // Same rule as the command builder: the second token is the log path, read whole
                // up to its closing quote when quoted. Quotes are stripped, and a missing parent
                // folder is created so the installer can write there.
                var rest = input.Trim();
                rest = rest.IndexOf(' ') < 0 ? string.Empty : rest.Substring(rest.IndexOf(' ')).TrimStart();
                // For example, with input '-x "C:\Logs\a b.log"', the text after the first space
                // starts with a quote, so everything up to the next quote, C:\Logs\a b.log, is
                // taken. Without a leading quote, only the text up to the next space is used.
                var output = (rest.StartsWith("\"")
                    ? rest.Substring(1).Split('"')[0]
                    : rest.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                        .ElementAtOrDefault(0) ?? string.Empty)
                    .Replace("\"", "");

                if (string.IsNullOrEmpty(output))
                {
                    return string.Empty;
                }

                var fileinfo = new FileInfo(output);
                if (!fileinfo.Directory.Exists)
                {
                    fileinfo.Directory.Create();
                }
                // FullName resolves a relative path against the process's current directory.
                return fileinfo.FullName;
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message ?? "");
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns 0 when settings are missing, which makes AddInEventViewer write nothing.
        /// </summary>
        private int GetMaxLinesAllowedAsEvMessage(MsiAppType appType)
        {
            try
            {
                return this[appType]?.MaxLines ?? 0;
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message ?? "");
            }
            return 0;
        }
        /// <summary>
        /// Deletes the log only when DeleteLogFile is set and the exit code is not listed in
        /// StatusCodes, so logs for listed codes are kept. A null fsUtils means no path was
        /// recorded, so there is nothing to delete.
        /// </summary>
        private void ClearMsiInstalltionLogsFile(MsiAppType appType, FileSystemUtils fsUtils, int exitCode)
        {
            try
            {
                if (this[appType] == null)
                {
                    return;
                }
                if (!this[appType].DeleteLogFile)
                {
                    return;
                }
                if (this[appType].StatusCodes.Contains(exitCode))
                {
                    return;
                }
                if (fsUtils == null)
                {
                    return;
                }
                fsUtils.Delete();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message ?? "");
            }
        }
    }
}
