/*
 * Holds, for one main file name, the whitelist and blacklist used in an enum condition's map.
 */
using System.Collections.Generic;

namespace TAInstaller.CatalogManager.Models
{
    public class MapCondition
    {
        public string MainFileName { get; set; }
        public List<string> Whitelist { get; set; }
        public List<string> Blacklist { get; set; }
    }
}
