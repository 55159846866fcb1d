/*
 * Catalog kinds with fixed numbers: Diag is 0 and therefore the default, NonDeletable is 1.
 */
namespace TAInstaller.CatalogManager
{
    public enum CatalogType
    {
        Diag = 0,
        NonDeletable = 1
    }
}
