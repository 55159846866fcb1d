using System.Collections.Generic;
using Newtonsoft.Json;

namespace TAInstaller.CatalogManager.AbstractClasses
{
    /// <summary>
    /// Represents catalog file 
    /// </summary>
    public abstract class CatalogFile
    {

        public string FileName { get; set; }
        public string FileVersion { get; set; }
        public string SourceLocation { get; set; }
        public string Destination { get; set; }
        public string Hashsha256 { get; set; }
        [JsonIgnore]
        public bool DownloadRequired { get; set; }

        [JsonIgnore]
        public bool IsMainFile
        {
            // A ReferencesCount of -1 marks a main file. Setting this property false resets the
            // count to 0.
            get => ReferencesCount == -1;
            set
            {
                if (value)
                {
                    ReferencesCount = -1;
                    return;
                }

                ReferencesCount = 0;
            }
        }

        [JsonIgnore]
        public int ReferencesCount { get; private set; }


        /// <summary>
        /// Internal constructor, so derived types outside this assembly cannot be created.
        /// </summary>
        internal CatalogFile()
        {
            this.ReferencesCount = 0;
        }

        public void IncreaseRefereceCount()
        {
            ReferencesCount = ReferencesCount + 1;
        }
        public void DecreaseRefereceCount()
        {
            // Main files (count -1) are never decremented, and a non-main file stops at 0.
            if (ReferencesCount <= 0)
            {
                return;
            }
            ReferencesCount = ReferencesCount - 1;
        }

        /// <summary>
        /// Equality and GetHashCode use only FileName and FileVersion, so a file stays the same set
        /// or dictionary key while its download flag and reference count change.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as CatalogFile;

            if (item == null)
            {
                return false;
            }

            return FileName == item.FileName
                && FileVersion == item.FileVersion;
        }


        public override int GetHashCode()
        {
            var hashCode = 322845053;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileVersion);
            return hashCode;
        }
    }
}
