/*
 * Validator the factory picks for unavailable libraries: it ignores all conditions and returns an
 * empty set, so no dependency is reported as valid.
 */
using System.Collections.Generic;
using System.Linq;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Models;
using TAInstaller.CatalogManager.Utils;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Processors
{
    internal class CatalogCleaner : CatalogValidator
    {
        public override IEnumerable<string> ValidateCatalogConditions(List<Conditionals> conditions)
        {
            Log.Info("Assuming all dependencies are blacklisted. returning empty set for cleanup");
            return Enumerable.Empty<string>();
        }
    }
}
