/*
 * Selects files to act on from the deleteFiles entries of the installer config. The static
 * constructor reads that token once, and each instance deserializes it into FileDetails entries.
 * FilteredFiles then walks the enabled entries, resolving each directory and splitting its filter
 * string into conditions. The conditions field is shared state that must hold the current entry's
 * conditions before GetFilterData or the virtual Get* methods run. Subclasses implement Process
 * and may override the Get* methods to change the version, name and date bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TAInstaller.Model;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    internal abstract class AbstractPerformActionOnDemand
    {
        protected readonly TAApplication _installedApp;
        protected static readonly JToken _jToken;
        /// <summary>
        /// Stays null when the deleteFiles token is missing or empty, and then FilteredFiles
        /// returns an empty list.
        /// </summary>
        private readonly List<FileDetails> _fileDetails;
        protected Version _installedVersion;

        protected AbstractPerformActionOnDemand(TAApplication installedApp)
        {
            _installedApp = installedApp;

            var json = _jToken?.ToString();
            if (!string.IsNullOrEmpty(json))
            {
                _fileDetails = JsonConvert.DeserializeObject<List<FileDetails>>(json);
            }
        }

        static AbstractPerformActionOnDemand()
        {
            _jToken = TAIConfig
                .GetInstance()
                .GetJsonObject()?
                .SelectToken("deleteFiles");
        }

        protected virtual Version GetApplicationVersion()
        {
            var conditions = GetFilterData<Version>("TACVersion =");

            return conditions?.FirstOrDefault() ?? new Version();
        }

        protected virtual List<string> GetFileName()
        {
            return GetFilterData<string>("FileName like") ?? new string[] { "*.*" }.ToList();
        }

        protected virtual DateTime? GetFileCreationStartData()
        {
            // A missing or unparsable first date is null and falls back to DateTime.MinValue, so
            // no lower bound applies.
            return fCreationFilter?.ElementAtOrDefault(0) ?? DateTime.MinValue;
        }

        protected virtual DateTime? GetFileCreationEndData()
        {
            // A missing second date falls back to now, so "CreationTime between (01012020)"
            // selects files from 1 Jan 2020 until the current time.
            return fCreationFilter?.ElementAtOrDefault(1) ?? DateTime.Now;
        }

        protected IEnumerable<FileInfo> FilteredFiles()
        {
            var result = new List<FileInfo>();
            var version = _installedApp?.Version;

            foreach (var iterator in _fileDetails ?? Enumerable.Empty<FileDetails>())
            {
                if (iterator.Enable)
                {
                    try
                    {
                        // AddRange enumerates the lazy query returned by the private overload, so
                        // the directory searches run here, and any failure is swallowed before
                        // moving on to the next entry. A null result for a skipped entry becomes
                        // an empty list.
                        result.AddRange(FilteredFiles(version, iterator.DirectoryPath, iterator.Filter) ?? new List<FileInfo>());
                    }
                    catch { }
                }
            }

            return result;
        }

        private IEnumerable<FileInfo> FilteredFiles(string version, string dirPath, string query)
        {
            try
            {
                // An unparsable installed version, such as null or "2.x", skips the entry with an
                // info log.
                if (!Version.TryParse(version, out _installedVersion))
                {
                    Log.Info($"Installed version is not valid version format '{version}'");
                }
                else
                {
                    var dirInfo = new DirectoryInfo(GetRelativeDirPath(dirPath));

                    if (dirInfo.Exists)
                    {
                        var dirArray = dirInfo.GetFiles();
                        if ((dirArray != null) && (dirArray.Length > 0))
                        {
                            // Splits on '&', so "TACVersion = 2.1&FileName like
                            // (*.log,*.txt)&CreationTime between (01012020,31122020)" gives three
                            // conditions.
                            conditions = query.Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList()
                                ?? new List<string>();

                            Version TACVersion = GetApplicationVersion();

                            if (PadVersion(_installedVersion) <= PadVersion(TACVersion))
                            {
                                var fFilters = GetFileName();
                                fCreationFilter = GetFilterData<DateTime?>("CreationTime between") ?? new List<DateTime?>();
                                var startDate = GetFileCreationStartData();
                                var endDate = GetFileCreationEndData();

                                // Each pattern is searched in the top directory only, and a file
                                // is kept when its LastWriteTime lies within the inclusive start
                                // and end bounds.
                                return fFilters?.
                                        SelectMany(item => dirInfo.GetFiles(item, SearchOption.TopDirectoryOnly))?.
                                        Where((item) => (item.LastWriteTime >= startDate) && (item.LastWriteTime <= endDate));
                            }
                            else
                            {
                                Log.Info($"Installed version '{_installedVersion}' More than requested version '{TACVersion}' so skipping process.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e.Message ?? "");
            }

            return null;
        }

        /// <summary>
        /// Treats undefined build and revision parts as 0, so "2.1" and "2.1.0" compare equal.
        /// </summary>
        protected static Version PadVersion(Version v)
        {
            return v == null ? null : new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        private List<string> conditions = null;
        private List<DateTime?> fCreationFilter = null;

        /// <summary>
        /// Uses the first condition that starts with breakCondition, compared trimmed and
        /// case-insensitively. It removes the prefix and parentheses and splits the rest on commas,
        /// so "FileName like (*.log,*.txt)" gives *.log and *.txt. It returns null when no
        /// condition matches or an exception is thrown.
        /// </summary>
        private List<T> GetFilterData<T>(string breakCondition)
        {
            List<T> output = null;

            try
            {
                foreach (var condition in conditions ?? Enumerable.Empty<string>())
                {
                    if (!string.IsNullOrEmpty(condition))
                    {
                        if (condition.Trim().ToLower().StartsWith(breakCondition?.Trim()?.ToLower()))
                        {
                            var splitArray = condition.Replace(breakCondition, string.Empty).
                                Replace("(", string.Empty).Replace(")", string.Empty).
                                Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                            if ((splitArray != null) && (splitArray.Length > 0))
                            {
                                output = Array.ConvertAll(splitArray, (element) => ConvertToGenericType<T>(element))?.ToList();

                                return output;
                            }
                        }
                    }
                }
            }
            catch {}

            return output;
        }

        /// <summary>
        /// Tokens are trimmed, and dates are parsed as ddMMyyyy, so "31122020" becomes 31 Dec 2020
        /// at local midnight. Empty tokens and unparsable dates become default(T), and an
        /// unparsable version becomes 0.0.
        /// </summary>
        private T ConvertToGenericType<T>(string element)
        {
            object obj = null;
            
            if (!string.IsNullOrEmpty(element))
            {
                element = element?.Trim() ?? string.Empty;

                if (typeof(T) == typeof(string))
                {
                    obj = element;
                }
                else if (typeof(T) == typeof(DateTime?))
                {
                    if (DateTime.TryParseExact(element, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dt))
                    {
                        obj = dt;
                    }
                }
                else if (typeof(T) == typeof(Version))
                {
                    if (Version.TryParse(element, out Version ver))
                    {
                        obj = ver;
                    }
                    else
                    {
                        obj = new Version();
                    }
                }
            }

            if (obj == null)
            {
                obj = default(T);
            }

            return (T)obj;
        }

        /// <summary>
        /// A first segment naming an Environment.SpecialFolder, optionally wrapped in %, is
        /// replaced by that folder's path, e.g. "%LocalApplicationData%\Logs". Any other path is
        /// returned unchanged.
        /// </summary>
        private string GetRelativeDirPath(string fPath)
        {
            var tArray = fPath?.Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new string[] { };
            if (Enum.TryParse(tArray.ElementAtOrDefault(0)?.Replace("%", string.Empty) ?? string.Empty, out Environment.SpecialFolder specialFolder))
            {
                fPath = fPath?.Replace(tArray.ElementAtOrDefault(0), Environment.GetFolderPath(specialFolder));
            }

            return fPath;
        }

        protected class FileDetails
        {
            [JsonProperty("enable")]
            public bool Enable { get; set; }

            [JsonProperty("dPath")]
            public string DirectoryPath { get; set; }

            [JsonProperty("filter")]
            public string Filter { get; set; }
        }

        public abstract void Process(object input = null);
    }
}
