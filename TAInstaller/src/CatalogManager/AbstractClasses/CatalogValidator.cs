/*
 * Abstract base that leaves ICatalogValidator's one method, ValidateCatalogConditions, to
 * subclasses, which turn a Conditionals list into strings.
 */
using System.Collections.Generic;
using TAInstaller.CatalogManager.Models;
using TAInstaller.Interfaces;

namespace TAInstaller.CatalogManager.AbstractClasses
{
    abstract class CatalogValidator : ICatalogValidator
    {
        public abstract IEnumerable<string> ValidateCatalogConditions(List<Conditionals> conditions);
    }
}
