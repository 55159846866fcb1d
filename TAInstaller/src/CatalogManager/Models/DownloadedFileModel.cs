/*
 * Records a downloaded catalog file by name, local path and SHA-256 hash, with identity based on
 * name and hash only.
 */
using System.Collections.Generic;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Models
{
    public class DownloadedFileModel
    {
        public string FileName { get; set; }
        public string DownloadLocation { get; set; }
        public string FileHash { get; set; }

        public DownloadedFileModel() { }

        public DownloadedFileModel(string fileName, string downloadLocation, string fileHash)
        {
            FileName = fileName;
            DownloadLocation = downloadLocation;
            FileHash = fileHash;
        }

        /// <summary>
        /// A null catalogFile leaves FileName and FileHash null rather than throwing.
        /// </summary>
        public DownloadedFileModel(CatalogFile catalogFile, string downloadPath)
        {
            FileName = catalogFile?.FileName;
            FileHash = catalogFile?.Hashsha256;
            DownloadLocation = downloadPath;
        }

        /// <summary>
        /// Equality uses FileName and FileHash with case-sensitive string comparison.
        /// DownloadLocation is ignored, so the same file in two folders counts as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is DownloadedFileModel))
            {
                return false;
            }

            var other = obj as DownloadedFileModel;

            if (other?.FileName != this.FileName)
            {
                return false;
            }

            if (other?.FileHash != this.FileHash)
            {
                Log.Debug("File Hash Dose Not match");
                return false;
            }
            Log.Debug("Matched In Equals");
            return true;
        }

        /// <summary>
        /// Combines the same two fields Equals uses, so equal models hash alike in sets and
        /// dictionaries.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -643147747;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.FileName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.FileHash);
            return hashCode;
        }
    }
}
