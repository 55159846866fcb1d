/*
 * Defines a compact JSON status record for a catalog processing run. It holds a timestamp, the
 * application version and one entry per catalog with counts of files processed, failed and
 * deleted.
 */
using System;
using TAInstaller.JsonHelper;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Reflection;

namespace TAInstaller.CatalogManager.Models
{
    internal class ProcessStatus
    {
        /// <summary>
        /// The converter writes and reads DT in the yyyyMMdd'T'HHmmss layout rather than the
        /// default date format.
        /// </summary>
        [JsonConverter(typeof(EventDateTimeConverterHelper), "yyyyMMdd'T'HHmmss")]
        [JsonProperty("DT")]
        public DateTime? DT { get; set; }

        [JsonProperty("V")]
        public string appVersion { get; set; }

        public List<CatalogProcessStatus> CatStatus { get; set; }

        /// <summary>
        /// Each new instance is stamped with the local time and the executing assembly's version,
        /// and starts with an empty catalog list.
        /// </summary>
        public ProcessStatus()
        {
            this.DT = DateTime.Now;
            this.appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.CatStatus = new List<CatalogProcessStatus>();
        }
    }

    public class CatalogProcessStatus
    {
        /// <summary>
        /// Numeric keys keep each serialized catalog entry short, so any reader must use the same
        /// keys.
        /// </summary>
        [JsonProperty("1")]
        public string Name { get; set; }
        [JsonProperty("2")]
        public bool IsCatDeleted { get; set; }
        [JsonProperty("3")]
        public string CatVersion { get; set; }
        [JsonProperty("4")]
        public int NumberOfFilesToProcess { get; set; }
        [JsonProperty("5")]
        public int FilesFailedToProcess { get; set; }
        [JsonProperty("6")]
        public int FilesToDelete { get; set; }
        [JsonProperty("7")]
        public int FilesFailedDelete { get; set; }
        [JsonProperty("8")]
        public bool UpdatedDataFromCacheToApp { get; set; }

        public CatalogProcessStatus() { }

        public CatalogProcessStatus(string name, string version)
        {
            this.Name = name;
            this.CatVersion = version;
        }
    }
}
