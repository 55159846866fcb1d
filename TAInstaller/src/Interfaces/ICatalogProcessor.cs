/*
 * A single call, ProcessCatalog, which reports its outcome as a CatalogProcessStatus.
 */
using TAInstaller.CatalogManager.Models;

namespace TAInstaller.Interfaces
{
    internal interface ICatalogProcessor
    {
        CatalogProcessStatus ProcessCatalog();
    }
}
