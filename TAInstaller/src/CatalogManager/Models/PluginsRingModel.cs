/*
 * Describes a deserialized list of plugin ring entries, each an ExternalLibrary with an index,
 * catalog and package versions and a SHA-256 hash.
 */
namespace TAInstaller.CatalogManager.Models
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class PluginsRingModel
    {
        public List<PluginsRinglist> pluginsRingList { get; set; } = new List<PluginsRinglist>();
    }

    public class PluginsRinglist : ExternalLibrary
    {
        [JsonProperty("index")]
        public int Index { get; set; }

        /// <summary>
        /// LibraryName and CatalogURL are overridden here to bind them to this JSON's property
        /// names.
        /// </summary>
        [JsonProperty("libraryName")]
        public override string LibraryName { get; set; }

        [JsonProperty("catalogVersion")]
        public string CatalogVersion { get; set; }

        [JsonProperty("pluginPkgVersion")]
        public string PluginPkgVersion { get; set; }

        [JsonProperty("CatalogURL")]
        public override string CatalogURL { get; set; }

        [JsonProperty("Sha256Hash")]
        public string Sha256Hash { get; set; }
    }

}
