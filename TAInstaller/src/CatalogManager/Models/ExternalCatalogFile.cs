/*
 * A catalog file entry as parsed from JSON: LocalFilePath and Hash are kept out of JSON, and the
 * two flags stay false unless the JSON sets them.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using TAInstaller.CatalogManager.AbstractClasses;

namespace TAInstaller.CatalogManager.Models
{

    public class ExternalCatalogFile : CatalogFile
    {
        [JsonIgnore]
        public string LocalFilePath { get; set; }

        [JsonIgnore]
        public string Hash { get; set; }

        [DefaultValue(false)]
        public bool IsCriticalDependency { get; set; }

        [DefaultValue(false)]
        public bool ShouldRemediate { get; set; }
    }
}
