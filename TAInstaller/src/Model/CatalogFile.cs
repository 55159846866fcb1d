/*
 * Describes one catalog entry: where its file comes from, where it is installed, its hashes and
 * computed full paths. LocalSourceLocation and the computed properties are JsonIgnore, so they
 * never come from catalog JSON; Catalog.ChangePaths fills LocalSourceLocation after loading.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using TAInstaller.Util;
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;

namespace TAInstaller.Model
{
    public class CatalogFile
    {
        public string LocalFilePath { get; set; }
        public string Name { get; set; }
        public string SourceLocation { get; set; }
        public string Destination { get; set; }
        public string Hash { get; set; }
        public string Hashsha256 { get; set; }
        [JsonIgnore]
        public string LocalSourceLocation { get; set; }
        [DefaultValue(false)]
        public bool IsCriticalDependency { get; set; }
        [DefaultValue(false)]
        public bool ShouldRemediate { get; set; }

        [JsonIgnore]
        public string LocalSourceFullName
        {
            get
            {
                // Path.Combine throws while LocalSourceLocation is still null, that is, before
                // Catalog.ChangePaths ran.
                return Path.Combine(this.LocalSourceLocation, this.Name);
            }
        }

        [JsonIgnore]
        public string SourceFullName
        {
            get
            {
                return Path.Combine(this.SourceLocation, this.Name);
            }
        }

        [JsonIgnore]
        public string DestinationFullName
        {
            get
            {
                return Path.Combine(this.Destination, this.Name);
            }
        }

        [JsonIgnore]
        public string GetVersion
        {
            get
            {
                // Takes the last '/'-separated segment, e.g. "base/app/2.3.1" gives "2.3.1"; a
                // location without '/' is returned whole.
                var splittedArray = SourceLocation.Split('/');
                if (splittedArray != null && splittedArray.Count() > 0)
                    return splittedArray.Last();

                return string.Empty;
            }
        }

        public string GetLocalCatalogSourceFullFileName(string localCatalogApplicationVersionPath)
        {
            return localCatalogApplicationVersionPath;
        }
    }
}
