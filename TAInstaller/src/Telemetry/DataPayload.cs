/*
 * Describes one telemetry event record. It carries identifiers for the run, device and
 * application, the deployers involved, the event's type, result and message, and timestamps.
 * EventType and EventResult serialize to JSON as member names rather than numbers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using TAInstaller.Util;
using TAInstaller.Model;
using Newtonsoft.Json;

namespace TAInstaller.Telemetry
{
    public class DataPayload
    {
        public string ExecutionUUID { get; set; }
        /// <summary>
        /// Nullable, so it serializes as null when unset, whereas UtcDateTime always has a value
        /// and defaults to DateTime.MinValue.
        /// </summary>
        public DateTime? DateTime { get; set; }
        public string TouchpointAnalyticsID { get; set; }
        public string SerialNumber { get; set; }
        public string UUID { get; set; }
        public string ApplicationCode { get; set; }
        public string ApplicationVersion { get; set; }
        public string InstallerVersion { get; set; }
        public string CurrentDeployer { get; set; }
        public string AllDeployers { get; set; }
        /// <summary>
        /// StringEnumConverter writes the member name, e.g. "NOTSET", instead of the underlying
        /// integer.
        /// </summary>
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
            return new DataPayload();
        }

        public bool Upload()
        {
            return true;
        }
    }
}
