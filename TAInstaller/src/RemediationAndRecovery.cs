/*
 * Runs a fixed sequence of device recovery steps, and processes external app catalogs based on the
 * "ExternalAppSettings" config section. In RunSteps, most steps sit in their own try/catch, so one
 * failing step does not stop the ones after it. ProcessExternalCatalog reads the library settings
 * and may narrow them through the ring-for-plugins override. It then turns libraries off for the
 * --uninstall or --sync-ccd-only flags and refreshes the config header metadata. After that it
 * processes each library through a factory-made processor, syncs cache data, optionally deletes
 * catalog folders, and logs a JSON status. The header refresh compares a metastore value with an
 * encrypted local cache file, and that file is deleted when the refresh fails, so the next run
 * tries again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommonHelperLibrary.Utils;
using Newtonsoft.Json;
using TAInstaller.CatalogManager;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Factory;
using TAInstaller.CatalogManager.Models;
using TAInstaller.CatalogManager.Utils;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.RingForPluginsNamespace;
using TAInstaller.Util;
using TAInstaller.Util.Recovery;

namespace TAInstaller
{
    /// <summary>
    /// Remediation and Recovery
    /// </summary>
    class RemediationAndRecovery
    {
        /// <summary>
        /// Method for Recovery
        /// </summary>
        /// <param name="selfRepair"></param>
        /// <param name="args"></param>
        internal static void RunSteps(bool selfRepair, List<string> args)
        {
            // Any failure in the MSI device repair is caught with no logging, so the later steps
            // still run.
            try
            {
                using (MSIDevicesRecovery recovery = new MSIDevicesRecovery())
                {
                    recovery.RepairMSIDevices(selfRepair);
                }
            }
            catch (Exception)
            {
            }

            // Repair of a corrupt service file uses the same pattern: failures are caught and not
            // logged.
            try
            {
                using (MsiRecovery recovery = new MsiRecovery())
                {
                    recovery.RepairDueToServiceFileCorrupt();
                }
            }
            catch (Exception ex)
            {

            }
            // A failure while logging certificate details is logged and the sequence continues.
            try
            {
                var logHelper = new CertificateLogHelper();
                logHelper.LogCertificateDetails();
            }
            catch (Exception ex)
            {
                Log.Error("Log Certificate Details Exception: " + ex.Message);
            }

            // Unlike its neighbours, this step has no try/catch, so an exception here leaves
            // RunSteps and skips the repair and Smart Health steps below.
            Log.Info("Check for force device policy upload for \'1.8\'");
            var helper = new ForceDevicePolicyUpload();
            helper.CheckDevicePolicyUploadRequired();
            // CanUpload is only meaningful after CheckDevicePolicyUploadRequired has run, so these
            // two calls must stay in this order.
            if (helper.CanUpload)
            {
                helper.AppendPayload();
            }

            // The flag must match the argument string exactly; other arguments are ignored.
            if (args.Contains("--repair-before-enroll"))
            {
                Log.Info("Called from repair task. Perform repair tasks");
                RepairBeforeEnrollTask.PerformRepairTasks();
            }

            // The Smart Health update runs last, and its failures are logged with the reason only.
            try
            {
                ProcessInfo.CheckAndUpdateSH();
            }
            catch (Exception e)
            {
                Log.Error($"Smart Health Update failed. Reason: {e.Message}");
            }
        }

        /// <summary>
        /// Process External Catalog
        /// </summary>
        /// <returns></returns>
        internal static ExitCodes ProcessExternalCatalog(List<string> args)
        {

            // Any exception that reaches the outer catch is logged and written to the event log,
            // and the method still returns Success.
            try
            {
                var externalLibrariesInfo = TAIConfig.GetInstance().ReadObject<ExternalAppsSettingsConfig>("ExternalAppSettings");


                #region Ring for Plugins
                try
                {
                    // The ring override receives the settings by ref and may change which external
                    // libraries remain in them.
                    if (RingForPluginsSingleton.GetInstance().ShouldRunRingsForPlugins())
                    {
                        var pluginsRingModel = RingForPluginsHelper.GetPluginsForRingsData();
                        RingForPluginsHelper.OverridePluginsRingConfiguration(ref pluginsRingModel, ref externalLibrariesInfo);

                        // Null settings or a null list both count as zero here, so an empty ring
                        // result returns Failed before any catalog is touched.
                        if ((externalLibrariesInfo?.ExternalLibraries?.Count ?? 0) == 0)
                        {
                            Log.Info("ProcessExternalCatalog() - Found NO Plugins for Ring. Returning from ProcessExternalCatalog");
                            return ExitCodes.Failed;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error in the ring step also ends processing with Failed rather than
                    // continuing with the unfiltered settings.
                    Log.Error("ProcessExternalCatalog() - Error occurred. " + ex.ToString());
                    return ExitCodes.Failed;
                }

                #endregion

                Log.Info("External Catalog Remediation :" + (externalLibrariesInfo.Available ? "Started" : "Toggled OFF"));

                // Libraries are only marked unavailable and stay in the list, so they still get
                // processors, which UninstallCatalogs uses later to find their folders.
                if (args.Contains("--uninstall"))
                {
                    string msg = "Uninstall:: Removing All Catalogs.";
                    Log.Info(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.Unistall_Remove_Catalog, "BRIDELINDiag", EventLogEntryType.Error, "HPTAClient");
                    externalLibrariesInfo.ExternalLibraries.ForEach(x => x.Available = false);

                }

                // Sync-only mode clears both Available and Cleanup on every library. It also skips
                // the header update below and is passed as forceSync to the cache sync.
                var syncCcdOnly = args?.Contains("--sync-ccd-only") ?? false;
                if (syncCcdOnly == true)
                {

                    var msg = "Force Sync:: Catalog sync only downloading and processing will be skipped";
                    Log.Info(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.Sync_Catalog_only, "BRIDELINDiag", EventLogEntryType.Warning, "HPTAClient");
                    externalLibrariesInfo.ExternalLibraries.ForEach(x =>
                    {
                        x.Available = false;
                        x.Cleanup = false;
                    });
                }               

                // A null or false master toggle returns Success here, before any processing or
                // uninstall folder deletion happens.
                if (externalLibrariesInfo?.Available != true)
                {
                    Log.Info("External Catalog Proceessing Master Toggle is Turned Off. Skipping All catalogs from processing.");
                    return ExitCodes.Success;
                }



                // The header update is bypassed in sync-only mode; when it fails, processing stops
                // but the method still reports Success.
                if (!syncCcdOnly && !UpdateConfigHeaderMetadata())
                {
                    string msg = "Could not update TAI Config Headers into Metastore. Skipping Catalog Processing";
                    Log.Info(msg);                    
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.Config_Header_Update_Error, "BRIDELINDiag", EventLogEntryType.Error, "HPTAClient");
                    return ExitCodes.Success;
                }

                // catalogStatus is keyed by library name, so a duplicate name overwrites the
                // earlier entry, while processStatus.CatStatus keeps both.
                var catalogStatus = new Dictionary<string, CatalogProcessStatus>();
                var processStatus = new ProcessStatus();
                var catalogProcessorList = new List<CatalogProcessor>();

                // A null library list is treated as empty.
                foreach (ExternalLibrary externalLibrary in externalLibrariesInfo.ExternalLibraries ?? Enumerable.Empty<ExternalLibrary>())
                {
                    try
                    {
                        // Every library gets the shared entitlement list from the settings before
                        // its processor is chosen.
                        externalLibrary.EntitlementList = externalLibrariesInfo.EntitlementList;


                        // If creating or running a processor throws, that library is left out of
                        // all three collections, so it gets no cache sync and no uninstall
                        // cleanup.
                        var catalogProcessor = CatalogProcessorFactory.GetCatalogProcessor(externalLibrary);

                        var catalogProcessStatus = catalogProcessor.ProcessCatalog();

                        catalogStatus[externalLibrary.LibraryName] = catalogProcessStatus;

                        processStatus.CatStatus.Add(catalogProcessStatus);

                        catalogProcessorList.Add(catalogProcessor);

                        // Debug log
                        Log.Debug("Catalog Status: " + JsonConvert.SerializeObject(catalogProcessStatus));
                    }
                    catch (InvalidAppCatalogException ex)
                    {
                        Log.Warning("[InvalidAppCatalogException] No external library type found. " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[Exception] No external library type found. " + ex.Message);
                    }
                }
                // Cache sync runs only after every catalog has been processed, and it records its
                // result on the matching entries in processStatus.
                UpdateCacheDataToApp(catalogProcessorList, syncCcdOnly, ref processStatus);

                // Folder deletion comes after cache sync, so syncing still sees the catalog
                // folders.
                if (args.Contains("--uninstall"))
                {
                    // Deleting manually
                    UninstallCatalogs(catalogProcessorList);
                }

                string processStatusJson = JsonConvert.SerializeObject(processStatus);
                Log.Info("Catalogs Process Status : " + processStatusJson);

                // The status JSON always goes to the log, but it goes to the event log only when
                // the setting enables it.
                if (externalLibrariesInfo.EventLogForCatalogStatus)
                {
                    EventLogUtils.WriteEntryInEvents(processStatusJson, EventLogEntryType.Information, WindowsEventCodes.Catalog_Process_Status, "BRIDELINDiag", EventLogEntryType.Information, "HPTAClient");
                }

            }
            catch (Exception e)
            {
                string msg = "Error in Remediating External Catalog. Reason:" + e.Message;
                Log.Error(msg);

                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.Catalog_Remediation_Error, "BRIDELINDiag", EventLogEntryType.Error, "HPTAClient");
            }
            finally
            {
                // The finally block starts the service on every exit from the try, including the
                // early returns above.
                CommonUtil.StartService();
            }
            // Success is returned on every path except the two Failed returns in the ring step.
            return ExitCodes.Success;
        }

        /// <summary>
        /// Uninstall catalogs
        /// </summary>
        /// <param name="catalogProcessorList"></param>
        private static void UninstallCatalogs(List<CatalogProcessor> catalogProcessorList)
        {
            // The parent of each destination base path is deleted, not the base path itself. For
            // example, a base path of D:\Cat\Lib1 adds D:\Cat.
            List<string> FoldersToDelete = new List<string>();
            catalogProcessorList.ForEach(x =>
            {
                if (x._Cleanup)
                {
                    string basePath = x.GetDistinationBasePath();
                    // This return only skips the current processor inside the ForEach lambda.
                    if (string.IsNullOrEmpty(basePath))
                    {
                        return;
                    }
                    var directoryInfo = new DirectoryInfo(basePath);
                    // A parent folder is added only if it exists and is not already in the list.
                    if (directoryInfo.Parent.Exists && !FoldersToDelete.Contains(directoryInfo.Parent.FullName))
                    {
                        FoldersToDelete.Add(directoryInfo.Parent.FullName);
                    }
                }
            });

            // These fixed folders are added without a duplicate check; the Directory.Exists test
            // makes a repeated path harmless, because it is already gone.
            FoldersToDelete.Add(Constants.CATALOG_BASE_PATH);
            FoldersToDelete.Add(Constants.CATALOG_Temp_PATH);
            FoldersToDelete.Add(Constants.DATA_BIN_PATH);

            foreach (var folderPath in FoldersToDelete)
            {
                // Each folder is deleted recursively in its own try, so one failure does not stop
                // the others.
                try
                {
                    if (Directory.Exists(folderPath))
                        Directory.Delete(folderPath, true);
                }
                catch (Exception e)
                {
                    Log.Error($"Error in deleting {folderPath} while Uninstall. Reason:: {e}");
                }
            }
        }

        /// <summary>
        /// For each processor, calls SyncCacheData and stores the result on the status entry whose
        /// Name equals the processor's CatalogName. The status object is updated in place.
        /// </summary>
        private static void UpdateCacheDataToApp(List<CatalogProcessor> catalogProcessorList, bool forceSync, ref ProcessStatus processStatus)
        {
            try
            {
                if (catalogProcessorList == null || catalogProcessorList.Count == 0)
                    return;


                foreach (var catProcessor in catalogProcessorList)
                {
                    try
                    {
                        bool isSuccess = catProcessor.SyncCacheData(forceSync);
                        // SingleOrDefault throws if two entries share a name; the inner catch logs
                        // it, and that catalog's flag stays unset.
                        var catProcessStatus = processStatus?.CatStatus?.SingleOrDefault(x => x.Name == catProcessor.CatalogName);

                        if (catProcessStatus != null)
                        {
                            catProcessStatus.UpdatedDataFromCacheToApp = isSuccess;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Error in UpdateCacheDataToApp for External Catalog. Reason: " + ex.Message);

                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error In Updating Cache data to Application: Reason::{e}");
            }
        }
        /// <summary>
        /// Returns false when the metastore header value is invalid or the update throws. Returns
        /// true when no update is needed or the update completes.
        /// </summary>
        private static bool UpdateConfigHeaderMetadata()
        {
            bool isSuccess = true;
            try
            {


                // null means the metastore value was empty or whitespace; an exception from this
                // call lands in the catch below.
                var hashCheck = TAIConfigHeaderUpdateRequired();

                if (!hashCheck.HasValue)
                {
                    return false;                   
                }
               

                if (hashCheck == false)
                {
                    Log.Debug("TAIConfig Header Update Dose not required. Using local cache");
                    return isSuccess;                    
                }
                else
                {
                    Log.Debug("Updating TAIConfig Header in local cache ");
                }

                // The result of TryUpdateMetaStore is not checked; only an exception makes this
                // method return false.
                MetaStoreHelper.GetInstance().TryUpdateMetaStore(CollectionSet.TAIConfigHeaderPinset);
            }
            catch(Exception ex)
            {
                string msg = $"Error updating Config Header Metadata. Reason:{ex.Message}";
                Log.Error(msg);
                isSuccess = false;
                EventLogUtils.WriteEntryInEvents(msg,EventLogEntryType.Error,WindowsEventCodes.Config_Header_Update_Error,"HPTADiag",EventLogEntryType.Error,"HPTAClient");
                try
                {
                    // Clear the cached value so the next run performs the header update again.
                    GetLocalTAIConfigHeaderHash(out var headerCache);
                    // Reading the hash again recreates the cache file handle, and creates the
                    // pinset folder if it is missing, just to delete the file.
                    headerCache.FileInfo.Delete();
                }
                catch (Exception)
                {
                }
               
            }

            return isSuccess;

        }

        /// <summary>
        /// Returns null for an empty metastore value and false when it equals the decrypted cached
        /// value. Otherwise it stores the new value encrypted and returns true. Errors are logged
        /// and rethrown.
        /// </summary>
        private static bool? TAIConfigHeaderUpdateRequired()
        {
         
            try
            {
                var lastModifiedDate = MetaStoreHelper.GetInstance().GetMetaFromStore("taiconfig-headerinfo-v1", false);
                // IsNullOrWhiteSpace already covers the empty case.
                if (string.IsNullOrEmpty(lastModifiedDate) || string.IsNullOrWhiteSpace(lastModifiedDate))
                {
                    Log.Error("lastModifiedDate in leaf pinset for config header is Invalid");
                    return null;
                }

                string existingHash = GetLocalTAIConfigHeaderHash(out var fileInfoUtils);

                // The raw metastore value is compared with the decrypted cache. A missing cache
                // yields an empty string, so the first run with a valid value always returns true.
                if (lastModifiedDate.Equals(existingHash))
                {
                    Log.Debug("Old and new config header hash is same.");
                    return false;
                }

                Log.Debug("New Config Header Hash detected. Storing new hash to cache");
                // The value is encrypted before it is written, and GetLocalTAIConfigHeaderHash
                // decrypts it on read.
                var encryptedHashString = CryptoUtils.EncryptString(lastModifiedDate);

                // The new value is cached before the metastore update runs; if that update throws,
                // the cache is cleared so the next run retries it.
                fileInfoUtils.WriteAllText(encryptedHashString);                

            }
            catch (Exception e)
            {
                string msg = $"Error in calculating if TAI Config Header Update Required. Reason:{e.Message}";
                Log.Error(msg);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.Config_Header_Update_Error, "HPTADiag", EventLogEntryType.Error, "HPTAClient");
                throw;
            }
            return true;
        }

        /// <summary>
        /// The out parameter is always set to the cache file under PINSET_FOLDER, even when an
        /// empty string is returned, so callers can write or delete that file.
        /// </summary>
        private static string GetLocalTAIConfigHeaderHash(out FileSystemUtils fileInfoUtils)
        {
            var hashString = string.Empty;

            fileInfoUtils = new FileSystemUtils(new FileInfo(Path.Combine(Constants.PINSET_FOLDER, "taiconfig-header-hash.cached")));

            try
            {
                // If the folder is missing, it is created and an empty hash is returned, because
                // the file cannot exist yet.
                if (!fileInfoUtils.FileInfo.Directory.Exists)
                {
                    fileInfoUtils.FileInfo.Directory.Create();
                    return hashString;
                }

                if (!fileInfoUtils.FileInfo.Exists)
                {
                    return hashString;
                }

                //read the existing header lastmodifieddate
                string encryptedTAIConfigHashString = fileInfoUtils.ReadToEndWithPermission().Trim();
                // A read or decrypt failure is logged and yields an empty hash, which the caller
                // treats as a changed header and overwrites.
                hashString = CryptoUtils.DecryptString(encryptedTAIConfigHashString);

            }
            catch (Exception e)
            {
                string msg = $"Error Reading Config Header local Hash. Reason:{e.Message}";
                Log.Error(msg);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.Config_Header_Update_Error, "HPTADiag", EventLogEntryType.Error, "HPTAClient");

            }

            // A whitespace-only decrypted value is returned as an empty string.
            if (!string.IsNullOrWhiteSpace(hashString))            
                return hashString;

            return string.Empty;
        }
    }
}
