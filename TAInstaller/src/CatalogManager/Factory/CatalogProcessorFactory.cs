/*
 * Chooses the processor for one library entry. The CatalogType picks the processor class, and the
 * Available flag picks the validator it is given. Available entries get ExternalCatalogValidator,
 * which intersects condition results. Unavailable entries get CatalogCleaner, which reports no
 * valid dependency.
 */
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Processors;

namespace TAInstaller.CatalogManager.Factory
{
    public class CatalogProcessorFactory
    {
        /// <summary>
        /// A null appSetting throws NullReferenceException at the switch.
        /// </summary>
        internal static CatalogProcessor GetCatalogProcessor(ExternalLibrary appSetting)
        {
            CatalogProcessor returnValue = null;
            switch (appSetting.Type)
            {
                case CatalogType.Diag:
                    if (appSetting.Available)
                    {
                        returnValue = new ExternalCatalogProcessor(appSetting,new ExternalCatalogValidator());
                    }
                    else
                    {
                        returnValue = new ExternalCatalogProcessor(appSetting,new CatalogCleaner());
                    }
                    break;
                case CatalogType.NonDeletable:
                    if (appSetting.Available)
                    {
                        returnValue = new NonDeletableCatalogProcessor(appSetting,new ExternalCatalogValidator());
                    }
                    else
                    {
                        returnValue = new NonDeletableCatalogProcessor(appSetting, new CatalogCleaner());
                    }
                    break;
                // Any other CatalogType throws InvalidAppCatalogException, so callers never
                // receive a null processor.
                default:
                    throw new InvalidAppCatalogException();
            }
            return returnValue;
        }
    }
}
