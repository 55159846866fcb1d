/*
 * Supplies the device's current entitlements, lowercased, as a list of strings that Conditionals
 * matches case-insensitively against its lists.
 */
namespace TAInstaller.CatalogManager.Models
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Linq;
    using TAInstaller.Helpers;

    public class EnumConditionals : Conditionals
    {
        [JsonProperty("Values")]
        public List<string> EnumMap { get; set; }

        public sealed override object GetActualValue()
        {
            return EntitlementHelper.GetCurrentEntitlements
                .ToList()
                .Select(x => x.ToLower())
                .ToList();
        }
    }
}
