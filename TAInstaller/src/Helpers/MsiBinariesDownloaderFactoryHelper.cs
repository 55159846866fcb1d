/*
 * Builds the objects that download and check installer packages, each backed by a version catalog,
 * a fallback source, a dependencies source or the installed version. Each catalog-based factory
 * first asks its downloader for a valid application catalog. It then fills one CatalogFile with
 * the download URL, the Program Files destination and the catalog's SHA-256 hash, and stores a
 * Catalog on the downloader before returning it. When no valid catalog or configuration is found,
 * the factories throw ArgumentException or NotValidAppCatalogException, so callers must be ready
 * to catch them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TAInstaller.Enums;
using TAInstaller.Interfaces;
using TAInstaller.Model;
using TAInstaller.Ring;
using TAInstaller.Util;
using VersionCatalogLib;

namespace TAInstaller.Helpers
{
    class MsiBinariesDownloaderFactoryHelper
    {
        public static IMsiDownloadAndValidator CreateMsiBinariesDownloaderInstance(RingDeployment rDeployment, VersionCatalogUtils catalogUtils, MFDSource appType)
        {
            var validInstance = new MsiDownloaderViaVersionCatalog(rDeployment, catalogUtils, appType);
            // errMessage carries the reason when no valid catalog is found; it becomes the
            // exception text, or an empty string if it is null.
            var appCatalog = validInstance.GetValidApplicationCatalog(out string errMessage);
            if (appCatalog == null)
            {
                throw new ArgumentException(errMessage ?? "");
            }

            CatalogFile vcfEntity = new CatalogFile();
            vcfEntity.SourceLocation = Path.Combine(validInstance.GetBinariesDownloadUrl());
            vcfEntity.Destination = Constants.ProgramFilesTacPath;            
            vcfEntity.Hashsha256 = appCatalog.Sha256Hash;
            // The installer file name depends on the app type and the catalog's version. Only the
            // TAService branch sets an application code and a Files list; the other two branches
            // give the downloader an empty Catalog.
            if (appType == MFDSource.TAService)
            {
                vcfEntity.Name = Constants.GetTaMsiInstallerName(appCatalog.AppVersion);
                validInstance.Catalog = new Catalog()
                {
                    ApplicationCode = "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}",
                    ApplicationVersion = appCatalog.AppVersion,
                    CatalogSourceLocationBasePath = validInstance.GetBinariesDownloadUrl(),
                    Files = new List<CatalogFile>() { vcfEntity }
                };
            }
            else if (appType == MFDSource.PluginPkgInstaller)
            {
                vcfEntity.Name = "ppv.json";
                validInstance.Catalog = new Catalog();
            }
            else
            {
                vcfEntity.Name = Constants.GetTmMsiInstallerName(appCatalog.AppVersion);
                validInstance.Catalog = new Catalog();
            }

            return validInstance;
        }

        /// <summary>
        /// No catalog lookup happens here. Version, hash and URL come straight from the
        /// CaslMsiDownloaderViaVersionCatalog instance, and its single dependencies file goes into
        /// a Dependencies subfolder under the Program Files path.
        /// </summary>
        public static CaslMsiDownloaderViaVersionCatalog CreateCaslMsiBinariesDownloaderInstance()
        {
            var validInstance = new CaslMsiDownloaderViaVersionCatalog();
            CatalogFile vcfEntity = new CatalogFile();
            vcfEntity.Name = Constants.TACLIENT_DEPENDENCIES_FILE_NAME;
            vcfEntity.SourceLocation = Path.Combine(validInstance.GetBinariesDownloadUrl());
            vcfEntity.Destination = Path.Combine(Constants.ProgramFilesTacPath, "Dependencies");
            vcfEntity.Hashsha256 = validInstance.GetSha256Hash();
            validInstance.Catalog = new Catalog()
            {
                ApplicationVersion = validInstance.Version(),
                CatalogSourceLocationBasePath = validInstance.GetBinariesDownloadUrl(),
                Files = new List<CatalogFile>() { vcfEntity }
            };
            return validInstance;
        }

        public static IMsiDownloadAndValidator CreateMsiBinariesDownloaderInstance(RingDeployment rDeployment, MFDSource appType)
        {
            // The fallback is refused for TAService and whenever IsRingPolicyEnabled returns a
            // value above zero. It is therefore only built for other app types when that call
            // returns zero or less.
            if (appType == MFDSource.TAService || rDeployment.IsRingPolicyEnabled() > 0)
            {                
                throw new NotValidAppCatalogException("Cannot create fallback instance for invalid configuration");
            }
            return new MsiDownloaderViaFallback();
        }

        public static IMsiDownloadAndValidator CreateInstalledMsiBinariesInstance(VersionCatalogUtils catalogUtils, MFDSource appType)
        {
            string errMessage = null;
            var helper = new DownlaadInstalledMsiViaVersionCatalog(catalogUtils, appType);
            var appCatalog = helper?.GetValidApplicationCatalog(out errMessage);
            if (appCatalog == null)
            {
                // A null or empty reason is replaced by a default message, so the thrown exception
                // never has blank text.
                if (string.IsNullOrEmpty(errMessage))
                {
                    errMessage = "No valid catalog or catalog-entry found.";
                }
                throw new NotValidAppCatalogException(errMessage ?? "");
            }
            CatalogFile vcfEntity = new CatalogFile();
            vcfEntity.SourceLocation = Path.Combine(helper.GetBinariesDownloadUrl());
            vcfEntity.Destination = Constants.ProgramFilesTacPath;
            vcfEntity.Hashsha256 = appCatalog.Sha256Hash;
            var instalTaiconfigQueryModel = TAIConfig.GetInstance();
            if (appType == MFDSource.TAService)
            {
                vcfEntity.Name = Constants.GetTaMsiInstallerName(appCatalog.AppVersion);
                helper.Catalog = new Catalog()
                {
                    ApplicationCode = "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}",
                    ApplicationVersion = appCatalog.AppVersion,
                    CatalogSourceLocationBasePath = helper.GetBinariesDownloadUrl(),
                    Files = new List<CatalogFile>() { vcfEntity }
                };
            }
            else
            {
                // For apps other than TAService, the catalog gets a version and a base path but no
                // Files list and no application code.
                vcfEntity.Name = Constants.GetTmMsiInstallerName(appCatalog.AppVersion);
                helper.Catalog = new Catalog()
                {
                    ApplicationVersion = appCatalog.AppVersion,                    
                    CatalogSourceLocationBasePath = helper.GetBinariesDownloadUrl()
                };
            }

            return helper;
        }
    }
}
