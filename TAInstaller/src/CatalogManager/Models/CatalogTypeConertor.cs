/*
 * Makes Json.NET build each CatalogFile in a catalog as an ExternalCatalogFile, since CatalogFile
 * is abstract.
 */
using Newtonsoft.Json.Converters;
using System;
using TAInstaller.CatalogManager.AbstractClasses;

namespace TAInstaller.CatalogManager.Models
{
    public class CatalogTypeConertor : CustomCreationConverter<CatalogFile>
    {
        public override CatalogFile Create(Type objectType)
        {
            return new ExternalCatalogFile();
        }
    }
}
