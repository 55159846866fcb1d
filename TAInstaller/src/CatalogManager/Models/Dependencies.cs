/*
 * Links one catalog file by name to the file names it needs alongside it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TAInstaller.CatalogManager.Models
{
    public class Dependencies
    {
        public string MainFileName { get; set; }
        public List<string> RelatedFiles { get; set; }
    }
}
