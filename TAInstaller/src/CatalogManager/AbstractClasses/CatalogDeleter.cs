/*
 * Deletes a catalog's associated directory and then its catalog file, and defines the base for
 * processors that act on a local catalog path. The directory is removed first, and the catalog
 * file is deleted only when that removal succeeds as a whole, so a missing or locked folder leaves
 * the catalog in place. When files are locked, the code falls back to deleting the folder's files
 * one by one and logs each one that fails.
 */
using System;
using System.IO;
using TAInstaller.CatalogManager.Models;
using CommonHelperLibrary.Utils;
using TAInstaller.Util;
using TAInstaller.Interfaces;
using System.Diagnostics;

namespace TAInstaller.CatalogManager.AbstractClasses
{
    /// <summary>
    /// Subclasses supply ProcessCatalog, and the only state they share is the catalog path given to
    /// the constructor.
    /// </summary>
    internal abstract class CatalogDeleter : ICatalogProcessor
    {
        protected string LocalCatalogPath;

        protected CatalogDeleter(string localCatalogPath)
        {
            LocalCatalogPath = localCatalogPath;
        }
        public abstract CatalogProcessStatus ProcessCatalog();


        /// <summary>
        /// Returns true only when the directory was deleted and FileSystemUtils.DeleteFile reported
        /// success for the catalog. An empty directory path returns false before anything is
        /// touched.
        /// </summary>
        public static bool DeleteLocalCatalog(string CatalogPath, string associatedDir)
        {
            bool response = false;
            bool associatedDirDeleted = false;
            DirectoryInfo folder = null;
            if (string.IsNullOrEmpty(associatedDir))
            {
                Log.Info("Associated Directory Path Invalid");
                return false;
            }

            /*Deleting Catalog's Assosiated folder*/
            try
            {
                Log.Debug("Deleting Catalog's Assosiated folder :" + associatedDir);
                folder = new DirectoryInfo(associatedDir);
                // A recursive delete, so the folder's files and subfolders go with it.
                folder.Delete(true);
                associatedDirDeleted = true;
            }
            catch (DirectoryNotFoundException)
            {
                Log.Info("Catalog Folder " + associatedDir + " Deletion Failed. Folder not found");
            }
            catch (IOException)
            {
                // Even if every file is removed here, associatedDirDeleted stays false, so the
                // catalog file is kept and the method returns false.
                Log.Info("Catalog Folder " + associatedDir + " Deletion Failed. One or more file is locked");
                FileInfo[] Files = folder?.GetFiles("*.*", SearchOption.AllDirectories);
                foreach (FileInfo file in Files)
                {
                    try
                    {
                        FileSystemUtils.DeleteFile(file.FullName, true);
                    }
                    //Special IOException catching in case a a delete use case cannot be hand for the file
                    catch (IOException)
                    {
                        Log.Info("Can not Delete File " + file.FullName + " as it is used by another resource. Will Retry deleting on TAI Exit");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in Deleting Catlog file " + file.FullName + ". Reason:" + ex.Message);
                    }
                }

            }
            catch (Exception ex)
            {
                string error_message = "Error In Deleting directory " + associatedDir + ": Reason:: " + ex.Message;
                Log.Error(error_message);
                // Unexpected errors also go to the Windows event log, as an Information entry with
                // the catalog deletion code.
                EventLogUtils.WriteEntryInEvents(error_message, EventLogEntryType.Information, WindowsEventCodes.Catalog_Deletion_Error);
            }
            /*Done Deleting Catalog's Assosiated folder*/


            /*Deleting Catalog*/
            try
            {
                if (associatedDirDeleted)
                {
                    Log.Info("Catalog Associated Folder Deleted.");
                    Log.Info("Deleting Catalog " + CatalogPath + ".");
                    response = FileSystemUtils.DeleteFile(CatalogPath, true);
                }

            }
            catch (Exception ex)
            {
                string error_message = "Error in Deleting Catalog " + CatalogPath + ". Reason:: " + ex.Message;
                Log.Error(error_message);
                EventLogUtils.WriteEntryInEvents(error_message, EventLogEntryType.Information, WindowsEventCodes.Catalog_Deletion_Error);
            }
            /*Done Deleting Catalog*/
            return response;
        }
    }
}
