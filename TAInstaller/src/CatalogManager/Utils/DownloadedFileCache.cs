/*
 * Keeps a JSON file under the catalog base path listing files already downloaded, each with its
 * location and SHA-256 hash, so a catalog file can be reused instead of fetched again. The single
 * instance loads the file once into a static list, dropping entries whose file is gone or whose
 * hash no longer matches. IsDownloaded looks up a catalog file and rechecks its hash on disk. The
 * two UpdateCacheData overloads add hash-verified entries and rewrite the whole file, keeping only
 * entries whose file still exists. Errors are logged and written to the event log rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Models;
using TAInstaller.Util;
using System.IO;
using Newtonsoft.Json;
using CommonHelperLibrary.Utils;

namespace TAInstaller.CatalogManager.Utils
{
    internal sealed class DownloadedFileCache
    {
        private static readonly string path = Path.Combine(Constants.CATALOG_BASE_PATH, "DownloadFileCache.cache");
        /// <summary>
        /// Static, but filled by the private constructor, so it holds data only after GetInstance
        /// has run.
        /// </summary>
        private static List<DownloadedFileModel> _cacheContent { get; set; }
        private static DownloadedFileCache _instance { get; set; }
        private FileSystemUtils _cacheFile = new FileSystemUtils(path);

        private DownloadedFileCache()
        {
            _cacheContent = ReadCacheContent();
        }

        private List<DownloadedFileModel> ReadCacheContent()
        {
            Log.Debug($"Reading cache data from {path} ");
            List<DownloadedFileModel> result = new List<DownloadedFileModel>();
            try
            {
                // A missing cache file means an empty cache, not an error.
                if (!_cacheFile.FileInfo.Exists)
                {
                    return result;
                }
                // If the file holds JSON null, result becomes null, the filter below throws, and
                // null is returned. IsDownloaded treats that as an empty cache. If the filter
                // itself throws, the unfiltered list is returned.
                result = JsonConvert.DeserializeObject<List<DownloadedFileModel>>(_cacheFile.ReadToEndWithPermission(true));
                // Drops entries whose file is missing or no longer hashes to the recorded value,
                // so removed or altered files are forgotten at load.
                result = result.Where(data =>
                        File.Exists(data.DownloadLocation)
                        && CryptoUtils.HashWithSha256(data.DownloadLocation) == data?.FileHash).ToList();
            }
            catch (Exception e)
            {
                var errMsg = $"Error in reading DownloadedFiles cache. Location :: {path} , Reason:: {e.Message}";
                Log.Error(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg, System.Diagnostics.EventLogEntryType.Error, WindowsEventCodes.External_File_Cache_Error);
            }
            return result;
        }

        /// <summary>
        /// The first call reads the cache file; later calls reuse the same instance and list.
        /// </summary>
        public static DownloadedFileCache GetInstance()
        {
            if (_instance == null)
            {
                _instance = new DownloadedFileCache();
            }
            return _instance;
        }

        /// <summary>
        /// Returns true only when a cached entry equals the catalog file, that entry's file exists,
        /// and its current SHA-256 matches the probe's hash. On any failure downloadedFile is null
        /// and false is returned.
        /// </summary>
        public bool IsDownloaded(CatalogFile catalogFile, out DownloadedFileModel downloadedFile)
        {
            downloadedFile = null;
            if (catalogFile == null) return false;
            try
            {
                Log.Debug("Checking cache data if File already downloaded");
                // Probe with an empty download path, used only for the equality lookups against
                // cached entries.
                DownloadedFileModel file = new DownloadedFileModel(catalogFile, "");
                downloadedFile = null;
                
                if (_cacheContent == null || !_cacheContent.Contains(file))
                {
                    Log.Debug("File Not Present in Download file Cache. File::" + file.FileName);
                    return false;
                }

                //check if existing file is not corrupted
                downloadedFile = _cacheContent.Where(x => x.Equals(file) && File.Exists(x.DownloadLocation)).FirstOrDefault();
                // The hash is recomputed from disk here, because the file may have changed since
                // the cache was loaded.
                if(downloadedFile != null && file.FileHash != CryptoUtils.HashWithSha256(downloadedFile.DownloadLocation))
                {
                    downloadedFile = null;
                }

                Log.Debug((downloadedFile == null) ? $"No Downloaded File Found in cache for {catalogFile.FileName}" :
                    $"Downloaded File found in cache for {catalogFile.FileName} at {downloadedFile.DownloadLocation}");
            }
            catch (Exception e) {
                var errMsg = $"Error in checking Cache data for Catalog file download. Reason:: {e.Message}";
                Log.Error(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg, System.Diagnostics.EventLogEntryType.Error, WindowsEventCodes.External_File_Cache_Error);
            }
            return downloadedFile != null;
        }

        /// <summary>
        /// Adds an entry only when the downloaded file exists and hashes to the catalog's
        /// Hashsha256. Unlike the list overload, it does not check Contains first, so repeated
        /// calls store repeated entries.
        /// </summary>
        public void UpdateCacheData(CatalogFile catalogFile, string downloadedPath)
        {
            try
            {
                if (catalogFile == null || File.Exists(downloadedPath) == false) return;
                
                if (catalogFile.Hashsha256 != CryptoUtils.HashWithSha256(downloadedPath)) return;

                Log.Debug($"Updating cache data in {path}");

                // The cache folder may not exist yet on first write.
                _cacheFile.CheckAndCreateDirectory();

                // Throws NullReferenceException when loading left the list null; the catch logs it
                // and nothing is written.
                _cacheContent.Add(new DownloadedFileModel(catalogFile, downloadedPath));

                // Only entries whose file still exists are written, but the in-memory list keeps
                // the others until the next load.
                var downloadCache = JsonConvert.SerializeObject(_cacheContent?.Where(cacheFile => File.Exists(cacheFile.DownloadLocation)).ToList<DownloadedFileModel>());

                _cacheFile.WriteAllText(downloadCache,true);
                Log.Debug("Cache File Updated");
            }
            catch(Exception)
            {
                string errMsg = $"Error in Updating cache data at Path: {path}";
                Log.Error(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg,System.Diagnostics.EventLogEntryType.Error, WindowsEventCodes.External_File_Cache_Error);
            }
        }

        /// <summary>
        /// Adds each entry whose file currently hashes to its own FileHash and is not already
        /// present, then rewrites the file with entries whose file exists. A null or empty list
        /// leaves the file untouched.
        /// </summary>
        public void UpdateCacheData(List<DownloadedFileModel> FilesToUpdate)
        {
            try
            {
                if (FilesToUpdate == null || FilesToUpdate.Count == 0) return;

                Log.Debug($"Updating cache data in {path}");

                foreach (var file in FilesToUpdate)
                {
                    // An entry whose file changed since it was recorded is skipped rather than
                    // cached with a stale hash.
                    if (file.FileHash != CryptoUtils.HashWithSha256(file.DownloadLocation)) continue;
                    if(_cacheContent.Contains(file) == false)
                        _cacheContent.Add(file);
                }

                var existingFiles = _cacheContent?.Where(cacheFile => File.Exists(cacheFile.DownloadLocation)).ToList<DownloadedFileModel>();

                _cacheFile.CheckAndCreateDirectory();

                var downloadCache = JsonConvert.SerializeObject(existingFiles);
                _cacheFile.WriteAllText(downloadCache, true);
                Log.Debug("Cache File Updated");
            }
            catch (Exception)
            {
                string errMsg = $"Error in Updating cache data list at Path: {path}";
                Log.Error(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg, System.Diagnostics.EventLogEntryType.Error, WindowsEventCodes.External_File_Cache_Error);
            }
        }



    }
}
