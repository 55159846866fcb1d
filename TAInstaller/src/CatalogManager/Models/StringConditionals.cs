/*
 * Takes a condition's actual value from the UnitHelper singleton, looked up by its Name; the
 * method is sealed, so subclasses can't change it.
 */
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Utils;

namespace TAInstaller.CatalogManager.Models
{
   
    public class StringConditionals : Conditionals
    {
        public override sealed object GetActualValue()
        {
            return UnitHelper.GetInstance().GetUnitData(Name);
        }
    }
   
}
