/*
 * Maps the external-apps settings JSON: an entitlement list, two flags read from the "availableV2"
 * and "EventLogForCatalogStatus" keys, and the external library entries from
 * "ExternalLibrariesV2".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TAInstaller.CatalogManager
{
    public class ExternalAppsSettingsConfig
    {
        [JsonProperty("EntitlementList")]
        public List<string> EntitlementList { get; set; }

        [JsonProperty("availableV2")]
        public bool Available { get; set; }

        [JsonProperty("EventLogForCatalogStatus")]
        public bool EventLogForCatalogStatus {get; set;}

        [JsonProperty("ExternalLibrariesV2")]
        public List<ExternalLibrary> ExternalLibraries { get; set; }
    }
}
