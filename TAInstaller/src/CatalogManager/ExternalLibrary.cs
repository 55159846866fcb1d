/*
 * Describes one external catalog library read from JSON, plus derived values that are never
 * serialized: a meta name built from name and version, a local catalog path, and the entitlements
 * this library allows. EntitlementList is ignored by JSON, so WhitelistedEntitlements means
 * something only after the caller assigns that list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using TAInstaller.CatalogManager.Utils;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager
{
    public class ExternalLibrary
    {
        private string _catalogMetaname = null;

        [JsonIgnore]
        public string CatalogMetaname
        {
            // A stored name wins. Otherwise it is built from LibraryName and Version, e.g. "Diag"
            // and "1.2" give "diag-ch-v1.2". It throws when LibraryName is null, because the name
            // is lowercased.
            get => _catalogMetaname ?? CommonUtil.GetCatalogMetaName(LibraryName, Version);
            set => _catalogMetaname = value;
        }

        [JsonIgnore]
        public string CatalogLocalPath => Path.Combine(Constants.CATALOG_BASE_PATH, $"{LibraryName}.json");

        [JsonProperty("LibraryName")]
        public virtual string LibraryName { get; set; }

        [JsonProperty("SupportedEntitlement")]
        public string SupportedEntitlement { get; set; }

        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("cleanup")]
        public bool Cleanup { get; set; }

        [JsonProperty("Type")]
        public CatalogType Type { get; set; }

        [JsonProperty("Version")]
        public string Version { get; set; }

        [JsonProperty("MinimumTaVersion")]
        public string MinimumTaVersion {get; set;}
        
        [JsonProperty("CatalogURL")]
        public virtual string CatalogURL {get; set;}

        /// <summary>
        /// Recomputed on each read by picking entries of EntitlementList through the bit string in
        /// SupportedEntitlement; see ResolveBinary for the bit order and the "*" and "-" cases.
        /// </summary>
        [JsonIgnore]
        public List<string> WhitelistedEntitlements => CommonUtil.ResolveBinary(SupportedEntitlement, EntitlementList);

        [JsonIgnore]
        public List<string> EntitlementList { get; set; }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Runs after Json.NET fills the object. It precomputes the meta name only when both
            // parts are present; otherwise clearing it sends the getter back to computing on
            // demand.
            if (!string.IsNullOrEmpty(LibraryName) && !string.IsNullOrEmpty(Version))
            {
                _catalogMetaname = CommonUtil.GetCatalogMetaName(LibraryName, Version);
            }
            else
            {
                _catalogMetaname = null;
            }
        }
    }
}
