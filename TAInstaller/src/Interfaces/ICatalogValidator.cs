/*
 * Checks a list of Conditionals and returns strings; CatalogValidator implements this as an
 * abstract base.
 */
using System;
using System.Collections.Generic;
using TAInstaller.CatalogManager.Models;
namespace TAInstaller.Interfaces
{
    internal interface ICatalogValidator
    {
        IEnumerable<String> ValidateCatalogConditions(List<Conditionals> condition);
    }
}
