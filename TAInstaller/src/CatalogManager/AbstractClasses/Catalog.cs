/*
 * Base model for a catalog: metadata plus a list of files, both created empty in the constructor,
 * with subclasses supplying loading from a local file or from JSON.
 */
using TAInstaller.CatalogManager.Models;
using System.Collections.Generic;

namespace TAInstaller.CatalogManager.AbstractClasses
{
    /// <summary>
    /// Represents catalog object
    /// </summary>
    public abstract class Catalog
    {
        protected Catalog()
        {
            Files = new List<CatalogFile>();
            Metadata = new Metadata();
        }

        public Metadata Metadata { get; set; }
        public List<CatalogFile> Files { get; set; }

        public abstract Catalog GetCatalogFromLocalFile(string pFilePath);
        public abstract Catalog GetCatalogFromJsonContent(string jsonCatalog);

        /// <summary>
        /// True only with at least one file, non-null metadata and a non-empty destination path.
        /// </summary>
        public bool IsValidCatalog()
        {
            if (Files.Count > 0 && Metadata != null &&
                !string.IsNullOrEmpty(Metadata.CatalogDestinationBasePath))
            {
                return true;
            }

            return false;
        }
    }
}
