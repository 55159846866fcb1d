using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using TAInstaller.Util;
using TAInstaller.Model;
using Newtonsoft.Json;
using CommonHelperLibrary.Jwt;

namespace TAInstaller.Telemetry
{
    /// <summary>
    /// Telemetry record shape. Enum properties serialize as member names through
    /// StringEnumConverter.
    /// </summary>
    public class DataPayload
    {
        public string ExecutionUUID { get; set; }
        public DateTime? DateTime { get; set; }
        public string TouchpointAnalyticsID { get; set; }
        public string SerialNumber { get; set; }
        public string UUID { get; set; }
        public string ApplicationCode { get; set; }
        public string ApplicationVersion { get; set; }
        public string InstallerVersion { get; set; }
        public string CurrentDeployer { get; set; }
        public string AllDeployers { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public EventType EventType { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public EventResult EventResult { get; set; }
        public string EventMessage { get; set; }
        public string CatalogFile { get; set; }
        public DateTime UtcDateTime { get; set; }
        public string ConfigurationEnvironment { get; set; }

        public static DataPayload Create(Manifest manifest, string deployer, EventType eventType = EventType.NOTSET, EventResult eventResult = EventResult.NOTSET, string eventMessage = "")
        {
            DataPayload payload = new DataPayload();

            return payload;
        }

        public bool Upload()
        {
            return true;
        }
    }


    /// <summary>
    /// Events Upload
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// Serialized by name, so renaming a member changes the emitted value. NOTSET is the
        /// default in Create.
        /// </summary>
        NOTSET,
        Start,
        DownloadSettings,
        DownloadFiles,
        AppSpecificUninstall,
        AppSpecificInstall,
        HandleMfd,
        Cleanup,
        ReadCatalog
    }

    /// <summary>
    /// Event Result
    /// </summary>
    public enum EventResult
    {
        /// <summary>
        /// Serialized by name; NOTSET is the default in Create.
        /// </summary>
        NOTSET,
        Success,
        Fail
    }
}
