/*
 * Loads the installer's file catalog from a download, a local file or an encrypted local cache,
 * and rejects JSON whose signature does not check against the installer public key. Every loader
 * goes through GetCatalogFromJsonContent, which verifies, strips the signature and deserializes.
 * After loading, ChangePaths expands placeholders and sets each file's LocalSourceLocation, which
 * CatalogFile.LocalSourceFullName needs.
 */
using CommonHelperLibrary.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TAInstaller.Util;

namespace TAInstaller.Model
{
    public class Catalog
    {
        public string ApplicationCode { get; set; }
        public string ApplicationVersion { get; set; }
        public string CatalogSourceLocationBasePath { get; set; }
        public string TAMisLocationBasePath { get; set; }
        public string Hash { get; set; }
        public List<CatalogFile> Files { get; set; }

        public Catalog()
        {
            Files = new List<CatalogFile>();
        }

        private static string CACHED_FILE_PATH = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "catalog.cache");

        /// <summary>
        /// Uses catalog.cache only if it was written less than 12 hours ago in UTC: written 11
        /// hours ago is used, 13 hours ago is ignored. Decryption or signature failures are logged
        /// and give null, as does a missing or stale file.
        /// </summary>
        public static Catalog GetCachedCatalog()
        {
            if (File.Exists(CACHED_FILE_PATH) && DateTime.UtcNow - File.GetLastWriteTimeUtc(CACHED_FILE_PATH) < TimeSpan.FromHours(12))
            {
                try
                {
                    return Catalog.GetCatalogFromJsonContent(CryptoUtils.DecryptString(File.ReadAllText(CACHED_FILE_PATH)));
                }
                catch (Exception ex)
                {
                    Log.Error("Error loading cached catalog. " + ex.Message);
                }
            }

            return null;
        }

        public static Catalog GetCatalogFromUrlFile(string urlFile, bool updateProxyInfo, bool cache = false)
        {
            var json = DownloadManager.DownloadCompressedJSON(urlFile, Constants.CatalogFromUrlFile, updateProxyInfo);
            var catalog = GetCatalogFromJsonContent(json);
            // Parsing comes before caching, so a download that fails the signature check throws
            // and is never written. The cache holds the encrypted signed JSON, so reading it back
            // verifies the signature again.
            if (cache)
            {
                var fileSys = new FileSystemUtils(CACHED_FILE_PATH);
                fileSys.Delete();
                fileSys.WriteAllText(CryptoUtils.EncryptString(json));
            }

            return catalog;
        }

        public static Catalog GetCatalogFromLocalFile(string pFilePath)
        {
            Catalog catalog = null;

            if (File.Exists(pFilePath))
            {
                try
                {
                    var fsUtil = new FileSystemUtils(pFilePath);
                    catalog = GetCatalogFromJsonContent(fsUtil.ReadToEnd());
                }
                catch (Exception ex)
                {
                    throw new Exception($"An exception occured during Catalog file load. {pFilePath} Error Message: {ex.Message}", ex);
                }
            }
            else
            {
                throw new Exception($"Catalog file was not found on temporary application folder. {pFilePath}");
            }

            return catalog;
        }

        /// <summary>
        /// Errors are logged and rethrown with throw;, which keeps the original stack trace.
        /// </summary>
        private static Catalog GetCatalogFromJsonContent(string jsonCatalog)
        {
            try
            {
                var sigCheck = new SignatureHelper("", Constants.INSTALLER_PUBLIC_KEY);
                bool isValid = sigCheck.CheckSignedString(jsonCatalog);
                if (!isValid)
                    throw new Exception("Catalog signed error.");

                return JsonConvert.DeserializeObject<Catalog>(sigCheck.RemoveSignature(jsonCatalog));
            }
            catch (Exception ex)
            {
                Log.Error("Error getting catalog: {0}", ex.Message);
                throw;
            }
        }

        public void ChangePaths(string localCatalogApplicationVersionPath)
        {
            foreach (var file in this.Files)
            {
                file.Destination = file.Destination.Replace("[ProgramFiles64Folder]", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                // Swaps the base path prefix: with base "src/app", SourceLocation "src/app/1.0"
                // and argument "C:\cache", the result is "C:\cache/1.0".
                file.LocalSourceLocation = file.SourceLocation.Replace(this.CatalogSourceLocationBasePath, localCatalogApplicationVersionPath);
            }
        }

        /// <summary>
        /// Removes only the first file whose Name matches exactly and case-sensitively; no match
        /// leaves the list unchanged.
        /// </summary>
        public void RemoveFile(string fileName)
        {
            try
            {
                var fileToRemove = this.Files.FirstOrDefault(_o => _o.Name == fileName);
                if (fileToRemove != null)
                {
                    this.Files.Remove(fileToRemove);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error removing file from Catalog. " + ex.Message);
                throw;
            }
        }
    }
}
