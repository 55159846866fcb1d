/*
 * Processes an external catalog into its fixed base folder, with no cleanup, no versioned
 * subfolders and no registry updates.
 */
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Models;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Processors
{
    internal class NonDeletableCatalogProcessor : ExternalCatalogProcessor
    {
        public override bool _Cleanup => false;
        public override bool _SupportVersion => false;
        public override bool _UpdateToRegistry => false;

        public NonDeletableCatalogProcessor(ExternalLibrary library, CatalogValidator validator) : base(library, validator) { }

        /// <summary>
        /// Skips the version and GUID subfolders, so every sync writes straight into
        /// CatalogDestinationBasePath.
        /// </summary>
        protected override string GetLatestDestDirPathForSync()
        {
            return _catalog.Metadata.CatalogDestinationBasePath;
        }
    }
}
