/*
 * Keeps one external catalog library in step with its remote source and then publishes the files
 * it lists. ProcessCatalog must run first: it builds the data-bin helper and the CacheFile,
 * downloads or reloads the catalog JSON, parses it into _catalog, and then fetches each listed
 * file into a per-library temp folder under Constants.CATALOG_Temp_PATH, reusing local copies when
 * it can. SyncCacheData, which needs _catalog already loaded, copies the temp folder into the
 * latest destination folder that the subclass picks. It then prunes stale folders and files, and
 * records that folder in the registry and in a watcher file. Subclasses supply the catalog type,
 * the file list, the destination folder and the toggles that turn cleanup, versioned fallback
 * folders and registry updates on or off.
 */
using CommonHelperLibrary.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using TAInstaller.CatalogManager.Models;
using TAInstaller.CatalogManager.Utils;
using TAInstaller.Interfaces;
using TAInstaller.Model;
using TAInstaller.Util;
using Microsoft.Win32;
using TAInstaller.Helpers;
using TAInstaller.CustomException;

namespace TAInstaller.CatalogManager.AbstractClasses
{
    /// <summary>
    /// Concrete subclasses also decide which files are valid (GetCatalogFiles) and where synced
    /// files land (GetLatestDestDirPathForSync); every other step is shared through this base
    /// class.
    /// </summary>
    public abstract class CatalogProcessor : ICatalogProcessor, ICatalogDownloader
    {

        /// <summary>
        /// Library settings that drive every decision here: availability toggle, entitlement
        /// whitelist, minimum TA version, URLs, local catalog path and name.
        /// </summary>
        protected ExternalLibrary _library { get; private set; }

        /// <summary>
        /// Wraps the local catalog JSON path; used for directory creation, log file names, the MRU
        /// file name passed to downloads, and deletion of the catalog itself.
        /// </summary>
        protected FileSystemUtils _localCatalog { get; private set; }

        /// <summary>
        /// Null until ProcessCatalog creates it, so IsAvailable reports false and LoadCatalog
        /// cannot be used before then.
        /// </summary>
        private CacheFile _cachefile { get; set; }

        /// <summary>
        /// Must be a Catalog subtype with a public parameterless constructor, because LoadCatalog
        /// instantiates it through Activator.CreateInstance.
        /// </summary>
        public abstract Type _ofCatalog { get; }

        /// <summary>
        /// Gates temp-folder cleanup, DeleteUnusedDirectories and CleanupCatalogDir; the final
        /// deletion of the whole destination base path is gated separately by _library.Cleanup.
        /// </summary>
        public abstract bool _Cleanup { get; }

        /// <summary>
        /// When true and the destination folder stays locked after stopping the TA service, sync
        /// copies into a new GUID-named sibling folder instead of overwriting in place.
        /// </summary>
        public abstract bool _SupportVersion { get; }

        /// <summary>
        /// When true, SyncCacheData writes or removes the registry value and the watcher .cache
        /// file for the synced folder.
        /// </summary>
        public abstract bool _UpdateToRegistry { get; }

        public CatalogProcessor(ExternalLibrary library)
        {
            _library = library;
            this._localCatalog = new FileSystemUtils(library.CatalogLocalPath);
        }

        /// <summary>
        /// Implementations fill validCatalogFiles from _catalog, so this is only meaningful after
        /// LoadCatalog has run.
        /// </summary>
        protected abstract void GetCatalogFiles(out List<CatalogFile> validCatalogFiles);

        /// <summary>
        /// May return null or empty; SyncCacheData then stops with a warning, and
        /// UpdateCatalogDestinationFilesToCache ends in its catch block.
        /// </summary>
        protected abstract string GetLatestDestDirPathForSync();

        /// <summary>
        /// Set by ProcessCatalog from LoadCatalog; SyncCacheData and the cleanup helpers
        /// dereference it without a null check, so ProcessCatalog has to run first.
        /// </summary>
        protected abstract Catalog _catalog { get; set; }

        protected virtual Catalog LoadCatalog()
        {
            // An instance of _ofCatalog is created only to call GetCatalogFromJsonContent on the
            // content that the CacheFile holds after Download.
            return ((Catalog)Activator.CreateInstance(_ofCatalog)).GetCatalogFromJsonContent(_cachefile.Content);
        }

        bool ICatalogDownloader.IsAvailable => this._cachefile?.IsAvailable ?? false;

        /// <summary>
        /// Re-evaluates every check (and logs) on each read, because it calls the explicit
        /// interface method each time.
        /// </summary>
        public virtual bool CanDownload => ((ICatalogDownloader)this).CanDownload();

        /// <summary>
        /// Returns true only when the library is available, the entitlements match (or the
        /// whitelist waives them), and, unless the minimum version is "*", the TA service is
        /// installed the right way and is new enough; any exception yields false.
        /// </summary>
        bool ICatalogDownloader.CanDownload()
        {
            try
            {
                if (!_library.Available)
                {
                    Log.Debug("Catalog Name: " + _library.LibraryName + " Can not Process.  Reason:: Available toggle is false for: " + _library.LibraryName);
                    return false;
                }

                // Lower-cased here and in the whitelist below so the match ignores case, for
                // example "Pro" matches "pro".
                var currentEntitlments = EntitlementHelper.GetCurrentEntitlements?.Select(x => x.ToLower()).ToList();
                bool allowcurrentEntitlments = true;
                // With no current entitlements, a "-" entry in the whitelist waives the
                // entitlement check; without it, an empty list intersects to zero and fails below.
                if ((currentEntitlments?.Count() ?? 0) <= 0)
                {
                    if (_library.WhitelistedEntitlements?.Contains("-") == true)
                    {
                        allowcurrentEntitlments = false;
                    }
                }

                // A null entitlement list makes the lifted comparison false, so the library is
                // treated as not entitled.
                bool entitlmentsmathed = currentEntitlments?.Intersect(_library.WhitelistedEntitlements?.Select(x => x.ToLower())).Count() > 0;
                if (allowcurrentEntitlments && !entitlmentsmathed)
                {
                    Log.Debug("Catalog Name: " + _library.LibraryName + " Can not Process.  Reason:: Entitlment is not supported for: " + _library.LibraryName + "Current Entitlments: " + string.Join(", ", currentEntitlments) + " Supported Entitlments: " + string.Join(", ", _library.WhitelistedEntitlements));
                    return false;
                }

                // "*" skips the install-type and version checks entirely.
                if (_library.MinimumTaVersion != "*")
                {
                    if (!ServiceFactoryImpl.GetInstalledVersion(Enums.MFDSource.TAService, out var version, out var instType))
                    {
                        Log.Debug("Catalog Name: " + _library.LibraryName + " Can not Process.  Reason::TAC is not installed");
                        return false;
                    }
                    else
                    {
                        Log.Debug($"TA Service installed as :: {instType}");
                        // Msi installs always pass; Inf installs pass only when the installed
                        // application's deployer string contains "TPM" (case-sensitive); any other
                        // installer type is rejected.
                        if (instType != Enums.InstallerType.Msi && (instType != Enums.InstallerType.Inf || GetDeployer()?.Contains("TPM") != true))
                        {
                            Log.Debug($"Expected deployer:: TPM, Expected installed Type: Msi or Inf");
                            Log.Debug($"Catalog Name: {_library.LibraryName} Can not Process.  Reason:: Installer Type:: {instType} and Current Deployer is:: {GetDeployer()}");
                            return false;
                        }
                    }

                    // Version.CompareTo ordering, for example installed 2.5.0 against minimum
                    // "2.6" is negative, so processing is refused.
                    if (version.CompareTo(new Version(_library.MinimumTaVersion)) < 0)
                    {
                        Log.Debug($"Catalog Name: {_library.LibraryName} Can not Process.  Reason:: Current TAC Version: {version} Min TAC Version: {_library.MinimumTaVersion}");
                        return false;
                    }
                }
                Log.Debug("Catalog Name: " + _library.LibraryName + " Can be processed");
                return true;
            }
            catch (Exception ex)
            {
                string error = "Error in calculating CanProcess catalog. Reason: " + ex.Message;
                Log.Info(error);
                EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Information, WindowsEventCodes.External_Catalog_Process_Error);
            }
            return false;
        }


        /// <summary>
        /// Returns the Deployers string of the installed application named by the manifest, or ""
        /// when it is not found or anything throws.
        /// </summary>
        private string GetDeployer()
        {
            try
            {
                // A manifest file on disk takes precedence over the embedded manifest.
                string manifestfile = Constants.MANIFEST_LOCAL_FILE_FULLNAME;
                Manifest manifest;
                if (File.Exists(manifestfile))
                {
                    Log.Info("USING LOCAL FILE MANIFEST!");
                    manifest = Manifest.GetManifestFromFile(manifestfile);
                }
                else
                {
                    manifest = Manifest.GetEmbeddedManifest();
                }
                return TAApplication.GetApplicationInstalled(manifest.ApplicationCode)?.Deployers ?? "";
            }
            catch (Exception ex)
            {
                Log.Error($"Error in Geting Deployer name: Reason::{ex}");
            }
            return "";
        }

        /// <summary>
        /// Refreshes the local catalog through the CacheFile built in ProcessCatalog; errors are
        /// logged, not thrown, so ProcessCatalog always goes on to LoadCatalog.
        /// </summary>
        void ICatalogDownloader.Download()
        {
            // With no URL configured nothing is refreshed, and LoadCatalog works with whatever the
            // CacheFile already holds.
            if (string.IsNullOrEmpty(_library.CatalogURL))
            {
                Log.Error(_localCatalog.FileInfo.Name + " Catalog URL Empty");
                return;
            }
            // Even when downloading is not allowed, an existing local catalog is still passed
            // through UpdateLoadFile; in that case the CacheFile was built with an empty URL in
            // ProcessCatalog.
            if (!CanDownload && !File.Exists(_library.CatalogLocalPath))
            {
                Log.Info(_localCatalog.FileInfo.Name + " Can not download");
                return;
            }
            try
            {
                this._localCatalog.CheckAndCreateDirectory();
                _cachefile.UpdateLoadFile();
                // On a public-key failure the data bin file is removed, so the next ProcessCatalog
                // builds its DataBinHelper without the old file.
                if (_cachefile.GetLastException is InvalidPublicKeyException)
                {
                    _binHelper.DeleteDataBinFile();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in Updating Catalog. Reason: " + ex.Message);
            }
        }

        public string CatalogName => _library.LibraryName;

        /// <summary>
        /// Entry point that must precede SyncCacheData: it sets _binHelper, _cachefile and _catalog
        /// in that order, because Download uses the first two and GetCatalogFiles relies on the
        /// third.
        /// </summary>
        public CatalogProcessStatus ProcessCatalog()
        {
            _binHelper = new DataBinHelper(Constants.DATA_BIN_PATH, Constants.DATA_BIN_URL);
            CatalogProcessor processor = this;
            // Only a downloadable library gets a CacheFile with URL, metaname and installer public
            // key; otherwise the CacheFile only knows the local path.
            _cachefile = CanDownload ? new CacheFile(_library.CatalogLocalPath, _library.CatalogURL, _library.CatalogMetaname, _binHelper?.InstallerPublicKey) : new CacheFile(_library.CatalogLocalPath, string.Empty, string.Empty);

            // A metaname without a hyphen (including null or empty) falls back to the local
            // metaname "contenthash256".
            if (!DoesMetanameContainsHyphen(_library.CatalogMetaname))
            {
                _cachefile.LocalMetaName = "contenthash256";
            }

            ((ICatalogDownloader)processor).Download();

            _catalog = LoadCatalog();

            // Runs the file download, then cleanup, through the explicit interface implementation
            // below.
            return ((ICatalogProcessor)this).ProcessCatalog();
        }

        /// <summary>
        /// Null until ProcessCatalog has loaded a catalog with metadata.
        /// </summary>
        public string GetDistinationBasePath()
        {
            return _catalog?.Metadata?.CatalogDestinationBasePath;
        }

        private bool DoesMetanameContainsHyphen(string str)
        {
            return !string.IsNullOrEmpty(str) && str.Contains("-");
        }

        /// <summary>
        /// Order matters: files are fetched before Cleanup, so Cleanup removes from the temp folder
        /// only what is no longer listed.
        /// </summary>
        CatalogProcessStatus ICatalogProcessor.ProcessCatalog()
        {
            //ProcessCatalogFiles
            List<CatalogFile> validFiles;
            GetCatalogFiles(out validFiles);
            // Duplicate file names collapse into one dictionary entry, so FilesFailedToProcess
            // counts distinct names while NumberOfFilesToProcess counts list entries; for example,
            // 5 listed files with 1 failure report 5 and 1.
            Dictionary<string, Tuple<bool, string>> validFilesDownLoadStatus = ProcessValidFiles(validFiles);

            // cleanup
            List<FileInfo> failedFiles = Cleanup(validFiles, out int numerOfFilesToDelete, out bool isCatDeleted);
            //Send status
            return new CatalogProcessStatus(_library.LibraryName, _catalog.Metadata.ApplicationVersion)
            {
                NumberOfFilesToProcess = validFiles.Count,
                FilesFailedToProcess = validFilesDownLoadStatus.Where(x => !x.Value.Item1).Count(),
                FilesToDelete = numerOfFilesToDelete,
                FilesFailedDelete = failedFiles.Count,
                IsCatDeleted = isCatDeleted
            };
        }



        /// <summary>
        /// Maps each file name to (success, reason) after fetching into the temp folder for this
        /// library, the same folder that GetCatalogTempPath and Cleanup use.
        /// </summary>
        protected virtual Dictionary<string, Tuple<bool, string>> ProcessValidFiles(IEnumerable<CatalogFile> filesToDownload)
        {
            Dictionary<string, Tuple<bool, string>> catalogProcessStatus = new Dictionary<string, Tuple<bool, string>>();

            Log.Info($"Number of files to Process is: #{filesToDownload.Count()} [{string.Join(", ", filesToDownload.Select(x => x.FileName))}]");
            string tempDestBasePath = Path.Combine(Constants.CATALOG_Temp_PATH, _library.LibraryName);

            // Registers what is already in the destination folder in DownloadedFileCache first, so
            // CopyExistingFile can reuse those files instead of downloading them again.
            UpdateCatalogDestinationFilesToCache();
            foreach (var catalogfile in filesToDownload)
            {
                bool downloaded = ProcessCatalogFile(catalogfile, tempDestBasePath, out string reason);
                // The first result for a repeated file name is kept; later entries with that name
                // are still processed but not recorded.
                if (!catalogProcessStatus.ContainsKey(catalogfile.FileName))
                {
                    catalogProcessStatus.Add(catalogfile.FileName, new Tuple<bool, string>(downloaded, reason));
                }
                Log.Debug($"{catalogfile.FileName} download Status: {downloaded}: Reason: {reason}");
            }

            return catalogProcessStatus;
        }

        /// <summary>
        /// Returns the files that could not be deleted; both counters stay at their defaults when
        /// the _Cleanup toggle is off.
        /// </summary>
        protected virtual List<FileInfo> Cleanup(IEnumerable<CatalogFile> validFiles, out int numberOfFilesToDelete, out bool catalogDeleted)
        {
            catalogDeleted = false;
            numberOfFilesToDelete = 0;
            List<FileInfo> failedToDeletedFiles = new List<FileInfo>();
            if (!_Cleanup)
            {
                Log.Info("Skipping Cleanup as toggle is OFF");
                return failedToDeletedFiles;
            }
            // Stale files are removed first so that DeleteCatalog sees an empty folder only when
            // no listed file is present.
            failedToDeletedFiles = DeleteLocalCatalogFiles(GetCatalogTempPath(), validFiles.ToList(), out numberOfFilesToDelete);
            catalogDeleted = DeleteCatalog(GetCatalogTempPath());

            return failedToDeletedFiles;
        }


        /// <summary>
        /// Removes every file under the temp folder, in any subfolder, whose plain name is not
        /// among the valid file names; matching is by name only, so a listed name found in another
        /// subfolder is kept.
        /// </summary>
        private List<FileInfo> DeleteLocalCatalogFiles(string baseDirPath, List<CatalogFile> validFiles, out int NumberOfFilesToDelete)
        {
            List<FileInfo> failedToDeletedFiles = new List<FileInfo>();
            NumberOfFilesToDelete = 0;
            try
            {
                DirectoryInfo tempCatalogDir = new DirectoryInfo(baseDirPath);
                if (!tempCatalogDir.Exists)
                {
                    return failedToDeletedFiles;
                }

                var filesInDir = tempCatalogDir.GetFiles("*.*", SearchOption.AllDirectories).ToList();

                var filenames = validFiles.Select(t => t.FileName);
                // Lazily evaluated, so the count, the log and the loop each re-run the filter.
                var filesToDelete = filesInDir.Where(file => !filenames.Contains(file.Name)
                                         );

                Log.Info($"Number of files to delete is: #{filesToDelete.Count()} [{string.Join(", ", filesToDelete.Select(x => x.Name))}]");
                NumberOfFilesToDelete = filesToDelete.Count();
                foreach (var fileToDelete in filesToDelete)
                {
                    try
                    {
                        // Only a false return from DeleteFile is recorded as a failure; files that
                        // throw are just logged and do not count.
                        if (!FileSystemUtils.DeleteFile(fileToDelete.FullName, true))
                        {
                            failedToDeletedFiles.Add(fileToDelete);
                        }
                    }
                    catch (IOException iOException)
                    {
                        Log.Info($"File currently locked: {iOException.Message}");
                    }
                    catch (Exception exception)
                    {
                        Log.Error($"Error in Deleting catalog file: {fileToDelete.FullName}. Reason:{exception.Message}");
                    }
                }

            }
            catch (Exception ex)
            {
                string error = "Error in Deleting catalog files. Reason: " + ex.Message;
                Log.Error(error);
                EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Information, WindowsEventCodes.Catalog_Deletion_Error);
            }

            return failedToDeletedFiles;
        }

        /// <summary>
        /// Returns true only when the local catalog JSON itself was deleted, which requires an
        /// empty temp folder and a library that can no longer be downloaded.
        /// </summary>
        private bool DeleteCatalog(string baseDirPath)
        {
            bool catalogDeleted = false;
            try
            {
                DirectoryInfo tempCatalogDir = new DirectoryInfo(baseDirPath);
                if (!tempCatalogDir.Exists)
                {
                    return catalogDeleted;
                }
                // Counts files in all subfolders, so any remaining file keeps both the folder and
                // the catalog.
                var filesInDir = tempCatalogDir.GetFiles("*.*", SearchOption.AllDirectories).ToList();

                if (filesInDir.Count > 0)
                {
                    Log.Info($"Catalog not marked for deletion. Reason: Can Download::{CanDownload}, Files existed in folder: {filesInDir.Count}");
                    return catalogDeleted;
                }
                Log.Info("Deleting Folder " + tempCatalogDir.FullName);
                // Non-recursive delete: leftover empty subfolders make it throw, which is logged
                // in the catch, and the catalog stays.
                tempCatalogDir.Delete();
                tempCatalogDir.Refresh();
                // A downloadable library keeps its catalog JSON even after its temp folder is
                // gone.
                if (!CanDownload && !tempCatalogDir.Exists)
                {
                    Log.Info("Deleting Catalog " + _localCatalog.FileInfo.FullName);
                    catalogDeleted = FileSystemUtils.DeleteFile(_localCatalog.FileInfo.FullName, true);
                }

            }
            catch (Exception ex)
            {
                Log.Info($"Error in Deleting Catalog {_localCatalog.FileInfo.FullName}. Reason:: {ex}");
            }
            return catalogDeleted;
        }

        /// <summary>
        /// Tries, in order: a local file whose SHA-256 already matches, a copy from
        /// DownloadedFileCache, and finally a download; reason is set only on failure paths.
        /// </summary>
        protected virtual bool ProcessCatalogFile(CatalogFile catalogfile, string destinationBasePath, out string reason)
        {
            bool downloaded = false;
            reason = "";
            try
            {
                var localHashMatched = false;
                // For example, a base of Temp\Lib with destination "sub" and file "a.json" becomes
                // Temp\Lib\sub\a.json.
                string targetFilePath = Path.Combine(Path.Combine(destinationBasePath, catalogfile.Destination), catalogfile.FileName);
                // Rejects destinations such as "..\..\x" that resolve outside the temp folder for
                // this library.
                if (!IsPathInsideDirectory(destinationBasePath, targetFilePath))
                {
                    reason = "Catalog file path is outside the destination folder";
                    Log.Error($"Catalog File: {catalogfile.FileName} skipped. Reason:: {reason}");
                    return false;
                }
                FileSystemUtils fileSystemUtils = new FileSystemUtils(targetFilePath);
                var fileExist = fileSystemUtils.FileInfo.Exists;
                if (fileExist &&
                    CryptoUtils.HashWithSha256(fileSystemUtils.FileInfo.FullName) == catalogfile.Hashsha256)
                {
                    localHashMatched = true;
                }
                // A file already in place with the expected hash needs no copy or download.
                if (fileExist && localHashMatched)
                {
                    return true;
                }

                // Check if the file already exists. Don't have to download all over again...
                if (CopyExistingFile(catalogfile, fileSystemUtils))
                {
                    return true;
                }

                try
                {
                    // The MRU file name is derived from the local catalog file name, for example
                    // "lib.json" gives "lib.jsonMRU.xml".
                    DownloadManager.DownloadBinaryFile(catalogfile.SourceLocation + "/" + catalogfile.FileName, fileSystemUtils, _localCatalog.FileInfo.Name + "MRU.xml", true, out var message);
                    fileSystemUtils.FileInfo.Refresh();
                    downloaded = fileSystemUtils.FileInfo.Exists;
                    if (downloaded)
                    {
                        Log.Debug("Catalog File: " + catalogfile.FileName + " Downloaded Successfully. Updating Cahce");
                        // Records the new location so later runs or other libraries can copy this
                        // file instead of downloading it.
                        DownloadedFileCache.GetInstance().UpdateCacheData(catalogfile, fileSystemUtils.FileInfo.FullName);
                    }
                    downloaded = !string.IsNullOrEmpty(message);
                }
                catch (Exception ex)
                {
                    Log.Error("Error when Downloading of file at path - " + catalogfile.SourceLocation + ". Error - " + ex.Message);
                    downloaded = false;
                    reason = "Error when Downloading of file";
                }
            }
            catch (Exception ex)
            {
                string error = "Error in processing diagCatalog Files. Reason: " + ex.Message;
                reason = error;
                Log.Info(error);
                EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Information, WindowsEventCodes.External_Files_Missing_Or_Corrupted);
            }
            return downloaded;
        }

        /// <summary>
        /// Same folder that ProcessValidFiles downloads into: Constants.CATALOG_Temp_PATH combined
        /// with the library name.
        /// </summary>
        private string GetCatalogTempPath()
        {
            return Path.Combine(Constants.CATALOG_Temp_PATH, _library.LibraryName); ;
        }

        /// <summary>
        /// Returns whether path resolves inside basePath, comparing full paths case-insensitively.
        /// </summary>
        private static bool IsPathInsideDirectory(string basePath, string path)
        {
            // A trailing separator is forced so that a sibling such as C:\T\Lib2 does not pass as
            // inside C:\T\Lib; an empty base means the current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // For example, base C:\T\Lib and path C:\T\Lib\..\x.json resolve to C:\T\Lib\ and
            // C:\T\x.json, so the result is false.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the temp folder into the latest destination, cleans up around it and publishes
        /// the result; returns true once these steps finish, and false on an invalid catalog, a
        /// missing destination path or an exception.
        /// </summary>
        public bool SyncCacheData(bool forceSync)
        {
            bool success = false;
            try
            {

                Log.Debug("Catalog Sync Started for :: " + _library.LibraryName);
                // Dereferences _catalog, so ProcessCatalog must have run on this instance.
                if (!this._catalog.IsValidCatalog())
                {
                    Log.Info("Invalid Catalog Skipping Sync");
                    return success;
                }
                DirectoryInfo tsourceDir = new DirectoryInfo(GetCatalogTempPath());
                string latestDirDestDir = this.GetLatestDestDirPathForSync();
                if (string.IsNullOrEmpty(latestDirDestDir))
                {
                    Log.Warning("Can not sync Catalog files. Latest Directory Path is null or empty:: " + latestDirDestDir);
                    return false;
                }
                DirectoryInfo tDestDir = new DirectoryInfo(latestDirDestDir);
                Log.Debug("Latest Directory to Update from Cache data :: " + tDestDir.FullName);

                // The non-short-circuit | evaluates CanDownload (and its logging) on every call; a
                // forced sync copies even when downloading is not allowed.
                if ((CanDownload | forceSync) && tsourceDir.Exists)
                {

                    string copiedFilePath = CopyUpdatedFilesFromCache(tsourceDir, tDestDir, forceSync);
                    Log.Debug("Coppied File Path: " + copiedFilePath);
                    // CopyUpdatedFilesFromCache may return a new GUID folder, or null when the
                    // source is unusable, in which case the original destination is kept.
                    tDestDir = new DirectoryInfo(copiedFilePath ?? latestDirDestDir);

                }
                DestDirectoryCleanup(tsourceDir, tDestDir);

                if (_UpdateToRegistry)
                {
                    Log.Debug("Updating Registry for:: " + _library.LibraryName);
                    tDestDir.Refresh();
                    // Removes the published entry when the library is neither downloadable nor
                    // force-synced, or when the destination ended up empty.
                    bool deleteRegistry = (CanDownload == false && forceSync == false) || tDestDir.IsEmpty();
                    UpdateRegistry(tDestDir, deleteRegistry);

                    UpdateToFileForWatcher(tDestDir, deleteRegistry);
                }
                Log.Debug("Catalog Sync Successfull For " + _library.LibraryName);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format($"Error in Syncing cache data for {_library.LibraryName}. Reason{ex}"));
            }
            return success;
        }

        /// <summary>
        /// Maintains &lt;CATALOG_UPDATES_DIR&gt;\&lt;key&gt;.cache, whose text is the destination
        /// folder as "parent\name"; the file is deleted when deleteFile is set.
        /// </summary>
        private void UpdateToFileForWatcher(DirectoryInfo latestDir, bool deleteFile)
        {
            try
            {
                // The key is the name of the catalog destination base folder, the same name used
                // for the registry value.
                string filename = GetRegistryKey();
                string fullFilePath = Path.Combine(Constants.CATALOG_UPDATES_DIR, filename + ".cache");
                if (deleteFile)
                {
                    if (File.Exists(fullFilePath))
                    {
                        File.Delete(fullFilePath);
                        Log.Info($"Deleting file {fullFilePath}. Result:: {!File.Exists(fullFilePath)}");
                    }
                    return;
                }

                // For example, C:\Data\Lib\v3 is stored as "Lib\v3".
                string newFileDir = Path.Combine(latestDir.Parent.Name, latestDir.Name);
                FileInfo cacheFile = new FileInfo(fullFilePath);
                cacheFile.Refresh();
                if (!cacheFile.Directory.Exists)
                {
                    cacheFile.Directory.Create();
                }
                if (!File.Exists(fullFilePath))
                {
                    File.WriteAllText(fullFilePath, newFileDir);
                    Log.Info($"Creating file {fullFilePath}. Result:: {File.Exists(fullFilePath)}");
                    return;
                }

                // Rewritten only when the content differs, so the file changes only when the
                // published folder changes.
                if (File.ReadAllText(fullFilePath) != newFileDir)
                {
                    File.WriteAllText(fullFilePath, newFileDir);
                    Log.Info($"Updated new data to file " + fullFilePath + ".");
                }
            }
            catch (Exception ex)
            {
                string error = $"Error in Updating file for Watcher. Reason::{ex}";
                Log.Error(error);
                EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Error, WindowsEventCodes.Error_Updating_Data_in_Watcher);
            }

        }

        /// <summary>
        /// Prunes the destination tree around latestDir and, when the library cleanup toggle is on,
        /// removes the whole destination base path once nothing usable remains.
        /// </summary>
        private void DestDirectoryCleanup(DirectoryInfo sourceDir, DirectoryInfo latestDir)
        {
            Log.Debug("Starting Directory Cleanup for:: " + _library.LibraryName);
            //CleanupDir for Catalog Destination
            try
            {
                if (!Directory.Exists(this._catalog.Metadata.CatalogDestinationBasePath))
                {
                    Log.Debug("No Directory Present to clean");
                    return;
                }
                // DeleteUnusedDirectories(x) removes the other subfolders and loose files of x's
                // parent, so this call clears siblings of latestDir's parent.
                DeleteUnusedDirectories(latestDir.Parent);
                // This call then clears siblings of latestDir and loose files in its parent.
                DeleteUnusedDirectories(latestDir);

                // Mirrors deletions from the temp source into latestDir before the emptiness check
                // below.
                CleanupCatalogDir(sourceDir, latestDir);
                latestDir.Refresh();
                if (Directory.Exists(this._catalog.Metadata.CatalogDestinationBasePath))
                {
                    if (latestDir.Exists == false || latestDir.IsEmpty() == true)
                    {
                        // Uses the library setting, not the _Cleanup toggle, before deleting the
                        // whole base path recursively.
                        if (this._library.Cleanup)
                        {
                            Directory.Delete(this._catalog.Metadata.CatalogDestinationBasePath, true);
                        }
                    }
                }
                Log.Debug("Catalog/Directory Cleanup is successful for " + _library.LibraryName);
            }
            catch (Exception ex)
            {
                Log.Error($"Error in Cleaning catalog directory. Reason:: {ex}");
            }

        }

        /// <summary>
        /// Skipped when _Cleanup is off or the parent folder is missing.
        /// </summary>
        private void DeleteUnusedDirectories(DirectoryInfo latestDir)
        {
            try
            {
                latestDir.Refresh();
                if (!this._Cleanup || latestDir == null || latestDir.Parent?.Exists != true)
                {
                    return;
                }
                var dirstodelete = latestDir.Parent.GetDirectories().Where(x => x.Name != latestDir.Name);
                List<FileInfo> fileNotDeletedList = new List<FileInfo>();
                foreach (var dir in dirstodelete)
                {
                    // A folder reported as locked triggers a TA service stop, and then the lock is
                    // checked again.
                    if (dir.IsLocked())
                    {
                        CommonUtil.StopTAService();
                    }
                    dir.Refresh();
                    if (!dir.IsLocked())
                    {
                        dir.Delete(true);
                        Log.Debug(dir.FullName + " is deleted");
                    }
                    else
                    {
                        Log.Debug("Directory(" + dir.FullName + ") is locked. Trying to delete Files under the same.");
                        // A folder still locked is not removed; its files are queued for
                        // individual deletion instead.
                        fileNotDeletedList.AddRange(dir.GetFiles("*.*", SearchOption.AllDirectories));
                    }
                }
                // Loose files directly in the parent are always queued as well; files that throw
                // IOException are left in place.
                fileNotDeletedList.AddRange(latestDir.Parent.GetFiles());
                foreach (var file in fileNotDeletedList)
                {
                    try
                    {
                        FileSystemUtils.DeleteFile(file.FullName);
                    }
                    catch (IOException)
                    {
                        Log.Debug(file.FullName + " is Locked by some Process and can not be deleted.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while deleting unused Directories from:{latestDir.Parent}. Reason::{ex}");
            }
        }

        /// <summary>
        /// Returns the name of the destination base folder, or "" when the metadata or path is
        /// missing and DirectoryInfo throws.
        /// </summary>
        private string GetRegistryKey()
        {
            try
            {
                return new DirectoryInfo(_catalog?.Metadata?.CatalogDestinationBasePath)?.Name ?? "";
            }
            catch (Exception ex)
            {
                Log.Error($"Error while fetching registry key for :: {_library.LibraryName}. Reason:: {ex}");
            }
            return "";
        }

        /// <summary>
        /// Reads back the value written by UpdateRegistry, a "parent\name" relative path; returns
        /// null on failure.
        /// </summary>
        protected string GetValidDirPathFromRegistry()
        {
            try
            {
                return RegistryUtils.ReadValue(Registry.LocalMachine, Constants.HP_PelroRaUpdater_REG_PATH, GetRegistryKey());
            }
            catch (Exception ex)
            {
                Log.Error($"Error in Reading latest Dir path from registry for:{_library.LibraryName}.  Reason::{ex}");
            }
            return null;
        }

        /// <summary>
        /// Writes or deletes the HKLM value named by GetRegistryKey under the path in Constants;
        /// returns false only if registry access throws.
        /// </summary>
        private bool UpdateRegistry(DirectoryInfo LatestDirPath, bool deleteRegistry)
        {
            try
            {
                // A missing destination or one with no parent cannot be published, so the value is
                // removed instead.
                if (LatestDirPath == null || !LatestDirPath.Exists || LatestDirPath.Parent == null)
                {
                    deleteRegistry = true;
                }
                // Opens the key writable, creating it when it does not exist.
                var RegistryKey = Registry.LocalMachine.OpenSubKey(Constants.HP_PelroRaUpdater_REG_PATH, true) ?? Registry.LocalMachine.CreateSubKey(Constants.HP_PelroRaUpdater_REG_PATH);

                string name = GetRegistryKey();
                if (deleteRegistry)
                {
                    Log.Debug($@"Deleting Registry Value for :: {name}");
                    if (RegistryKey?.GetValueNames()?.Contains(name) == true)
                    {
                        RegistryKey.DeleteValue(name);
                    }
                    return true;
                }
                // Same "parent\name" text as the watcher file, for example "Lib\v3".
                RegistryUtils.WriteValue(RegistryKey, name, RegistryValueKind.String, Path.Combine(LatestDirPath.Parent.Name, LatestDirPath.Name));
                Log.Debug(@"Registry Updated Successfully");
                return true;

            }
            catch (Exception ex)
            {
                Log.Error($"Error in updating registry for:{_library.LibraryName}.  Reason::{ex}");
            }
            return false;
        }

        /// <summary>
        /// Recursively makes DestDirectory mirror the file names in sourceDir: files without a
        /// source counterpart are deleted, and subfolders are paired by name.
        /// </summary>
        private void CleanupCatalogDir(DirectoryInfo sourceDir, DirectoryInfo DestDirectory)
        {
            try
            {
                if (!this._Cleanup)
                {
                    Log.Debug("Catalog Cleanup is turned off");
                    return;
                }
                DestDirectory.Refresh();
                if (!DestDirectory.Exists)
                {
                    Log.Debug($"Cleanup not needed as Destination Directory Not exist. Dir: {DestDirectory}");
                    return;
                }
                // A missing or empty source means nothing should remain, so the whole destination
                // folder is deleted, after stopping the TA service if it is reported locked.
                if (!sourceDir.Exists || sourceDir.IsEmpty())
                {
                    try
                    {
                        Log.Debug("Deleting Directory:: " + DestDirectory.FullName);
                        if (DestDirectory.IsLocked())
                        {
                            CommonUtil.StopTAService();
                        }
                        DestDirectory.Refresh();
                        Directory.Delete(DestDirectory.FullName, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Error In deleting Catalog Folder. Reason:: {ex}");
                    }
                    return;
                }
                // Only the top level is compared here; deeper levels are handled by the recursion
                // below.
                var filestoBeDeleted = DestDirectory.GetFiles().Where(file => !sourceDir.GetFiles().Select(@file => @file.Name).Contains(file.Name));

                foreach (var file in filestoBeDeleted)
                {
                    try
                    {
                        FileSystemUtils.DeleteFile(file.FullName);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Error while deleting file: {file.FullName}. Reason: {ex}");
                    }
                }

                // Non-recursive delete, attempted only when no file remains anywhere below.
                if (DestDirectory.GetFiles("*.*", SearchOption.AllDirectories).Count() == 0)
                {
                    DestDirectory.Delete();
                }

                foreach (var dir in DestDirectory.GetDirectories())
                {
                    var sourceSubDir = new DirectoryInfo(Path.Combine(sourceDir.FullName, dir.Name));
                    CleanupCatalogDir(sourceSubDir, dir);
                }
                DestDirectory.Refresh();
            }
            catch (Exception ex)
            {
                Log.Error($"Error in cleaning up catalog directory: {DestDirectory.FullName}. Reason: {ex}");
            }
        }

        /// <summary>
        /// Returns the folder that now holds the synced files: DestDirectory, a new GUID folder, or
        /// null when the source is missing.
        /// </summary>
        private string CopyUpdatedFilesFromCache(DirectoryInfo SourceDir, DirectoryInfo DestDirectory, bool ForceSync)
        {
            Log.Debug("Started Copying files from cache for:: " + _library.LibraryName);
            try
            {
                if (SourceDir == null || DestDirectory == null || !SourceDir.Exists)
                {
                    Log.Debug($"invalid Source Or Destination:: Source:{SourceDir} , Dest::{DestDirectory}");
                    return null;
                }
                // A first-time sync copies the whole tree and stops the TA service unless forced,
                // so it restarts on the new files.
                if (!DestDirectory.Exists)
                {
                    Log.Debug("Destination Directory dose not exist. Creating Destination Directory");
                    SourceDir.CopyTo(DestDirectory);
                    DestDirectory.Refresh();
                    if (!ForceSync && DestDirectory.Exists)
                    {
                        Log.Info("Stop TA Service as Catalog sync for First Time. Intended Restart");
                        CommonUtil.StopTAService();
                    }
                    return DestDirectory.FullName;
                }

                List<Tuple<FileInfo, string>> FilesToCopyToDest = new List<Tuple<FileInfo, string>>();
                // Collects only new or changed files; an empty result means the destination is
                // already current.
                GetFilesToCopy(SourceDir, DestDirectory, ref FilesToCopyToDest);

                if (FilesToCopyToDest == null || FilesToCopyToDest.Count == 0)
                {
                    Log.Info("No Files To Update for " + _library.LibraryName);
                    return DestDirectory.FullName;
                }

                Log.Debug($"{DestDirectory} Needs to Update");

                Log.Debug($"Number Of files to copy:: {FilesToCopyToDest.Count}");
                //Check if folder is locked); then stop TA.
                if (DestDirectory != null && DestDirectory.IsLocked() && _SupportVersion)
                {
                    Log.Debug($"{DestDirectory} is Locked. Stopping Service");
                    CommonUtil.StopTAService();
                    DestDirectory.Refresh();
                    if (DestDirectory != null && DestDirectory.IsLocked())
                    {
                        // If the folder is still locked, everything goes into a fresh sibling
                        // folder, which later cleanup treats as the latest and keeps while
                        // removing its siblings.
                        string newDestDir = Path.Combine(DestDirectory.Parent.FullName, Guid.NewGuid().ToString());
                        Log.Debug("Directory Locked:" + DestDirectory.FullName + ". Copying to New folder: " + newDestDir);
                        SourceDir.CopyTo(new DirectoryInfo(newDestDir));
                        return newDestDir;
                    }
                }

                // Copies changed files in place, creating any missing subfolders and overwriting
                // existing files.
                foreach (var fileCopy in FilesToCopyToDest)
                {
                    if (!Directory.Exists(Path.GetDirectoryName(fileCopy.Item2)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fileCopy.Item2));
                    }
                    fileCopy.Item1.CopyTo(fileCopy.Item2, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in copying files while syncing Cache data for {_library.LibraryName}. Reason::{ex}");
            }
            return DestDirectory.FullName;

        }

        /// <summary>
        /// Appends (source file, target path) pairs for files that are missing in DestDir or differ
        /// by SHA-256, recursing into each source subfolder.
        /// </summary>
        private void GetFilesToCopy(DirectoryInfo SourceDir, DirectoryInfo DestDir, ref List<Tuple<FileInfo, string>> FilesToCopyToDest)
        {
            // Case-insensitive path comparison: copying a folder onto itself adds nothing.
            if (SourceDir?.FullName.ToLower() == DestDir?.FullName.ToLower())
            {
                return;
            }
            if (!DestDir.Exists)
            {
                foreach (var item in SourceDir.GetFiles("*", SearchOption.AllDirectories))
                {
                    // For example, source C:\T\Lib with file C:\T\Lib\sub\x.dat maps to
                    // <DestDir>\sub\x.dat.
                    FilesToCopyToDest.Add(new Tuple<FileInfo, string>(item, Path.Combine(DestDir.FullName, item.FullName.Substring(SourceDir.FullName.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))));
                }
                return;
            }
            foreach (var file in SourceDir.GetFiles())
            {
                // Name match is case-sensitive; when nothing matches, the file is queued without
                // hashing.
                var targetFile = DestDir?.GetFiles()?.SingleOrDefault(x => x.Name == file.Name);
                if (targetFile != null && CryptoUtils.HashWithSha256(file?.FullName) == CryptoUtils.HashWithSha256(targetFile?.FullName))
                {
                    continue;
                }

                FilesToCopyToDest.Add(new Tuple<FileInfo, string>(file, Path.Combine(DestDir.FullName, file.Name)));
            }

            var dirsPresentInCatLib = SourceDir.GetDirectories();
            foreach (var dir in dirsPresentInCatLib)
            {
                var destSubDir = new DirectoryInfo(Path.Combine(DestDir.FullName, dir.Name));
                GetFilesToCopy(dir, destSubDir, ref FilesToCopyToDest);
            }
        }

        /// <summary>
        /// Copies a file that DownloadedFileCache already knows about to destPath; returns true
        /// only if the copy now exists.
        /// </summary>
        private bool CopyExistingFile(CatalogFile catalogfile, FileSystemUtils destPath)
        {
            Util.Log.Debug("Cheking If File Already Exist for Copying. Name:: " + catalogfile.FileName);
            bool success = false;
            try
            {
                DownloadedFileCache downloadedFileCache = DownloadedFileCache.GetInstance();
                if (!downloadedFileCache.IsDownloaded(catalogfile, out DownloadedFileModel cachedData))
                {
                    Util.Log.Debug($@"File:{catalogfile.FileName} Not exist localy.");
                    return false;
                }
                Util.Log.Info("File exist localy. Using Copy from : " + cachedData.DownloadLocation);

                // An empty placeholder file is created first, together with its directory, and
                // File.Copy then overwrites it.
                if (!destPath.FileInfo.Exists)
                {
                    destPath.CheckAndCreateDirectory();
                    destPath.FileInfo.Create().Close();
                }
                File.Copy(cachedData.DownloadLocation, destPath.FileInfo.FullName, true);
                Util.Log.Debug($"File Copied Successfully from {cachedData.DownloadLocation} to {destPath.FileInfo.FullName}.");
                destPath.FileInfo.Refresh();
                success = destPath.FileInfo.Exists;
                // Records the new copy as another known location for this catalog file.
                if (success)
                {
                    downloadedFileCache.UpdateCacheData(catalogfile, destPath.FileInfo.FullName);
                }
            }
            catch (Exception ex)
            {
                string error = $"Error in Copiying Catalog File {catalogfile.FileName} To {destPath}. Reason: {ex.Message}";
                Log.Info(error);
                EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Error, WindowsEventCodes.External_File_Copying_Error);
            }
            return success;

        }
        /// <summary>
        /// Created in ProcessCatalog and used by Download to clear the data bin file after a
        /// public-key failure.
        /// </summary>
        private DataBinHelper _binHelper;
        /// <summary>
        /// Hashes every file under the latest destination folder and adds it to
        /// DownloadedFileCache, so files already synced can be copied back into the temp folder
        /// instead of downloaded.
        /// </summary>
        private void UpdateCatalogDestinationFilesToCache()
        {
            try
            {
                // A null or invalid path from the subclass throws here and ends in the catch,
                // which logs it.
                var dir = new DirectoryInfo(GetLatestDestDirPathForSync());
                if (!dir.Exists)
                {
                    return;
                }
                var downloadedfiles = dir.GetFiles("*", SearchOption.AllDirectories);
                List<DownloadedFileModel> downloadedFileModels = new List<DownloadedFileModel>();
                foreach (var file in downloadedfiles)
                {
                    var hash = CryptoUtils.HashWithSha256(file.FullName);
                    downloadedFileModels.Add(new DownloadedFileModel(file.Name, file.FullName, hash));
                }

                if (downloadedFileModels.Count == 0)
                {
                    return;
                }
                // Skipped when the folder has no files, so the cache is updated only with real
                // entries.
                DownloadedFileCache.GetInstance().UpdateCacheData(downloadedFileModels);
            }
            catch (Exception ex)
            {
                string error = $"Error in Updating Files from Catalog Destination to DownloadFileCache.cache for: {_library.LibraryName}. Error:: {ex}";
                Log.Info(error);
                EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Error, WindowsEventCodes.External_File_Cache_Error);
            }


        }
    }
}
