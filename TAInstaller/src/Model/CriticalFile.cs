/*
 * Names a file that must exist by a location and a file name read from JSON, and checks whether it
 * is on disk. GetDirectory maps the location to a folder constant, CriticalFileFullpath joins it
 * with FileName, and Exists tests that path.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Model
{
    class CriticalFile
    {
        [JsonProperty("location")]
        public CriticalFileLocation Location { get; set; }

        [JsonProperty("filename")]
        public string FileName { get; set; }

        public bool Exists
        {
            get
            {
                try
                {
                    var filePath = this.CriticalFileFullpath;
                    // Any exception while building the path, such as Path.Combine on a null
                    // FileName, is reported as a missing file.
                    return (!string.IsNullOrEmpty(filePath) && File.Exists(filePath));
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private string CriticalFileFullpath
        {
            get
            {
                var directory = GetDirectory();
                // Empty comes back only when both are empty; with just one empty, Path.Combine
                // returns the other.
                if (string.IsNullOrEmpty(directory) && string.IsNullOrEmpty(FileName))
                    return string.Empty;

                return Path.Combine(directory, FileName);
            }
        }

        private string GetDirectory()
        {
            string directory;

            switch (Location)
            {
                case CriticalFileLocation.Tools:
                    directory = Constants.TMToolsFolder;
                    break;

                case CriticalFileLocation.Agent:
                    directory = Constants.TMAgentFolder;
                    break;

                case CriticalFileLocation.Provider:
                    directory = Constants.TMProviderFolder;
                    break;

                case CriticalFileLocation.TAInstaller:
                    directory = Constants.TAIMSMPATH;
                    break;

                // Locations other than the four listed get an empty directory.
                default:
                    directory = string.Empty;
                    break;
            }

            return directory;
        }
    }
}
