/*
 * Catalog metadata read from JSON. The destination path is stored raw through a private property
 * under the JSON name CatalogDestinationBasePath, and the public property returns it passed
 * through EnumerableHelper.GetRelativeDirPath.
 */
using Newtonsoft.Json;
using TAInstaller.Helpers;

namespace TAInstaller.CatalogManager.Models
{

    public class Metadata
    {
        public string ApplicationCode { get; set; }
        public string ApplicationVersion { get; set; }
        public string CatalogSourceLocationBasePath { get; set; }
        [JsonIgnore]
        public string CatalogDestinationBasePath
        {
            get => EnumerableHelper.GetRelativeDirPath(_catalogDestinationBasePath);
            set => _catalogDestinationBasePath = value;
        }

        [JsonProperty("CatalogDestinationBasePath")]
        string _catalogDestinationBasePath { get; set; }
        public string Hash { get; set; }
        public string ParentAppName { get; set; }

    }
}
