/*
 * Selects and places the files of an external catalog. GetCatalogFiles asks the validator which
 * file names pass the catalog's conditions and keeps the matching catalog entries. It then expands
 * them through the catalog's dependency list, marking main and related files for download and
 * counting references to related files. GetLatestDestDirPathForSync picks the folder to sync into,
 * reusing the one recorded in the registry when it belongs to the current application version.
 * Cleanup follows the library setting, and the processor opts into versioned folders and registry
 * updates.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Models;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Processors
{
    internal class ExternalCatalogProcessor : CatalogProcessor
    {
        private CatalogValidator _validator;

        public ExternalCatalogProcessor(ExternalLibrary library, CatalogValidator validator) : base(library)
        {
            // When downloads are not allowed, a CatalogCleaner replaces the supplied validator, so
            // validation goes through the cleaner instead.
            _validator = CanDownload ? validator : new CatalogCleaner();
        }

        public override Type _ofCatalog => typeof(ExternalCatalog);

        public override bool _Cleanup => _library.Cleanup;

        public override bool _SupportVersion => true;

        public override bool _UpdateToRegistry => true;

        protected override Catalog _catalog { get; set; }

        /// <summary>
        /// Only files reached through a Dependencies entry end up in the result. A valid file that
        /// is neither a MainFileName nor a related file of a selected main file is dropped. Any
        /// exception, such as a null name list from the validator, leaves an empty list.
        /// </summary>
        protected override void GetCatalogFiles(out List<CatalogFile> validCatalogFiles)
        {
            try
            {
                List<string> validCatalogFilenames = _validator.ValidateCatalogConditions((_catalog as ExternalCatalog).Conditions)?.ToList();
                validCatalogFiles = _catalog.Files
                                .Where((CatalogFile cf) => validCatalogFilenames.Contains(cf.FileName))
                                .ToList();
                validCatalogFiles = ProcessDependancies(validCatalogFiles).ToList();
            }
            catch (Exception ex)
            {
                Log.Info($"Error in getting catalog files. Reason: {ex.Message}");
                validCatalogFiles = new List<CatalogFile>();
            }
        }

        /// <summary>
        /// Suppose the stored path is 2.1\abc, ApplicationVersion is 2.1 and base\2.1\abc exists;
        /// then that folder is returned. A different version or a missing folder gives
        /// base\2.1\&lt;new GUID&gt;, so each such call produces a fresh path.
        /// </summary>
        protected override string GetLatestDestDirPathForSync()
        {
            string regPath = GetValidDirPathFromRegistry();
            string latestDirname;

            if (regPath?.Split('\\').FirstOrDefault() == _catalog?.Metadata?.ApplicationVersion)
            {
                string versionSpecificDir = Path.Combine(_catalog?.Metadata?.CatalogDestinationBasePath, regPath);
                if (Directory.Exists(versionSpecificDir))
                {
                    return versionSpecificDir;
                }
            }

            latestDirname = Path.Combine(_catalog.Metadata.ApplicationVersion, Guid.NewGuid().ToString());
            return Path.Combine(_catalog?.Metadata?.CatalogDestinationBasePath, latestDirname);
        }


        /// <summary>
        /// Errors in one dependency entry are logged and the loop moves on to the next. Examples
        /// are a MainFileName absent from Files, which leaves mainFile null, or one listed twice,
        /// which makes SingleOrDefault throw.
        /// </summary>
        private IEnumerable<CatalogFile> ProcessDependancies(IEnumerable<CatalogFile> validCatalogFiles)
        {
            var availableCatFiles = validCatalogFiles.Select(t => t.FileName).ToList();

            Log.Debug("Processing dependancies");

            HashSet<CatalogFile> filesToDownload = new HashSet<CatalogFile>();
            string name = "";
            foreach (var file in (_catalog as ExternalCatalog)?.Dependencies)
            {
                try
                {

                    // Stops early once no catalog file remains outside the result set.
                    if (_catalog.Files.Except(filesToDownload).Count() == 0)
                        return filesToDownload;
                    // Trimming rewrites the dependency object itself, so later uses see the
                    // trimmed names.
                    file.MainFileName = file.MainFileName.Trim();
                    name = file.MainFileName;
                    ExternalCatalogFile mainFile = _catalog?.Files
                                            .SingleOrDefault(x => x.FileName == file.MainFileName) as ExternalCatalogFile;
                    // A main file is flagged as main even when it was not selected by the
                    // conditions.
                    mainFile.IsMainFile = true;

                    if (availableCatFiles.Contains(mainFile.FileName))
                    {
                        mainFile.DownloadRequired = true;
                        filesToDownload.Add(mainFile);
                        file.RelatedFiles = file.RelatedFiles.Select(f => f.Trim()).ToList();
                        foreach (var relatedFileName in file.RelatedFiles)
                        {
                            var relatedFile = _catalog?.Files
                                            ?.OfType<ExternalCatalogFile>()
                                            .Where(x => x.FileName == relatedFileName);
                            if (relatedFile == null)
                            {
                                Log.Info($"File: {relatedFileName} Present in dependancies but missing in Files array");
                                continue;
                            }

                            // Reference counts grow once per dependency entry that lists the file,
                            // whether or not its main file is selected.
                            relatedFile?.ToList()?.ForEach(x => x.IncreaseRefereceCount());

                            foreach (ExternalCatalogFile relFile in relatedFile)
                            {
                                if (!filesToDownload.Contains(relFile))
                                {
                                    filesToDownload.Add(relFile);
                                }
                                relFile.DownloadRequired = true;
                            }
                        }
                    }
                    else
                    {
                        // For an unselected main file, the related files are counted but not added
                        // or marked for download.
                        _catalog?.Files?.Where(x => file.RelatedFiles.Contains(x.FileName))
                            .ToList()
                            .ForEach(f => f.IncreaseRefereceCount());
                    }
                }
                catch (Exception ex)
                {
                    Log.Info($"Error in processing Dependancy for  {name}. Reason: {ex.Message}");
                }
            }
            return filesToDownload;
        }
    }
}
