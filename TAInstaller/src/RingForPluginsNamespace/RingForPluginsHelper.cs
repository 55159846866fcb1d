using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

using Newtonsoft.Json;

using TAInstaller.CatalogManager;
using TAInstaller.CatalogManager.Models;
using TAInstaller.Model;
using TAInstaller.Util;

namespace TAInstaller.RingForPluginsNamespace
{
    public static class RingForPluginsHelper
    {
        /// <summary>
        /// Public and mutable; every read of ppv.json in this class uses whatever key it holds at
        /// call time.
        /// </summary>
        public static string _signaturePublicKey = Constants.INSTALLER_PUBLIC_KEY;

        /// <summary>
        /// Returns the content left after RemoveSignature, or an empty string when that throws;
        /// callers treat empty as a failed validation. The first constructor argument is passed as
        /// an empty string.
        /// </summary>
        private static string ValidateRemoteContent(string remoteContent, string signaturePublicKey)
        {
            string remoteSigneddata = string.Empty;
            try
            {
                SignatureHelper sigHelper = new SignatureHelper("", signaturePublicKey);
                remoteSigneddata = sigHelper.RemoveSignature(remoteContent);
            }
            catch (Exception ex)
            {
                Log.Error($"ValidateRemoteContent() - Error in verifying Signature {ex.ToString()}");
            }

            return remoteSigneddata;
        }

        public static Version GetInstalledVersionRingForPlugins()
        {
            Version latestPluginRing = null;

            try
            {
                latestPluginRing = new Version("0.0.0.0");

                if (!System.IO.File.Exists(Constants.CACHED_PPV_PATH))
                {
                    TAInstaller.Util.Log.Error("GetInstalledVersionRingForPlugins() - Local ppv.json does not exists");
                    return latestPluginRing;
                }

                string localPPVContent = ValidateRemoteContent(System.IO.File.ReadAllText(Constants.CACHED_PPV_PATH), _signaturePublicKey);

                if (string.IsNullOrEmpty(localPPVContent))
                {
                    TAInstaller.Util.Log.Error("GetInstalledVersionRingForPlugins() - Failed to validate local ppv.json content");
                    return latestPluginRing;
                }

                PluginsRingModel pluginsRingModel = JsonConvert.DeserializeObject<PluginsRingModel>(localPPVContent);

                // Only index 0 is read, so the entry order in the file decides which version is
                // reported.
                if (pluginsRingModel != null && pluginsRingModel.pluginsRingList.Count > 0)
                {
                    try
                    {
                        latestPluginRing = new Version(pluginsRingModel.pluginsRingList[0].PluginPkgVersion);
                    }
                    catch (Exception e)
                    {
                        TAInstaller.Util.Log.Error($"GetInstalledVersionRingForPlugins() - Error occurred while getting plugin package version for Ring {e.ToString()}");
                    }
                }
            }
            catch (Exception e)
            {
                TAInstaller.Util.Log.Error($"GetInstalledVersionRingForPlugins() - Error occurred. {e.ToString()}");
            }

            return latestPluginRing;
        }

        /// <summary>
        /// Does not check that the file exists; a missing file makes ReadAllText throw, which is
        /// logged and yields null.
        /// </summary>
        public static PluginsRingModel GetPluginsForRingsData()
        {
            PluginsRingModel pluginsRingModel = null;

            try
            {
                string localPPVContent = ValidateRemoteContent(File.ReadAllText(Constants.CACHED_PPV_PATH), _signaturePublicKey);

                if (string.IsNullOrEmpty(localPPVContent))
                {
                    Log.Error("GetPluginsForRingsData() - Local ppv.json is empty or unable to validate signature");
                    return pluginsRingModel;
                }

                pluginsRingModel = JsonConvert.DeserializeObject<PluginsRingModel>(localPPVContent);
                Log.Error("GetPluginsForRingsData() - Local ppv.json is able to deserialize");
            }
            catch (Exception e)
            {
                Log.Error($"GetPluginsForRingsData() - Error occurred. {e.ToString()}");
            }

            return pluginsRingModel;
        }

        /// <summary>
        /// Rebuilds appSettings.ExternalLibraries from the ring model. Libraries found in the model
        /// take its catalog URL, index, versions and hash. Libraries not found stay in the list but
        /// are marked unavailable. Items that already are PluginsRinglist are updated in place;
        /// others are replaced by a new PluginsRinglist that copies their settings. Both parameters
        /// are ref, but neither reference is reassigned here.
        /// </summary>
        public static void OverridePluginsRingConfiguration(ref PluginsRingModel pluginsRingModel, ref ExternalAppsSettingsConfig appSettings)
        {
            try
            {
                List<ExternalLibrary> transformedExternalLibraries = new List<ExternalLibrary>();

                // A null model with usable settings empties the library list, so no library is
                // left to process.
                if (pluginsRingModel == null && appSettings != null)
                {
                    Log.Error("OverridePluginsRingConfiguration() - pluginsRingModel is null");
                    appSettings.ExternalLibraries = transformedExternalLibraries;
                    return;                    
                }

                if (appSettings == null)
                {
                    Log.Error("OverridePluginsRingConfiguration() - appSettings is null");
                    return;
                }
                
                // Keyed by LibraryName. Duplicate names make ToDictionary throw, which skips the
                // rest and leaves the list unreplaced.
                var pluginsDict = pluginsRingModel?.pluginsRingList.ToDictionary(p => p.LibraryName) ?? new Dictionary<string, PluginsRinglist>();

                foreach (var library in appSettings.ExternalLibraries)
                {
                    if (pluginsDict.TryGetValue(library.LibraryName, out var plugin))
                    {
                        // Update properties in the original object
                        if (library is PluginsRinglist updatedLibrary)
                        {
                            updatedLibrary.Index = plugin.Index;
                            updatedLibrary.CatalogVersion = plugin.CatalogVersion;
                            updatedLibrary.PluginPkgVersion = plugin.PluginPkgVersion;
                            updatedLibrary.CatalogURL = plugin.CatalogURL;
                            updatedLibrary.Sha256Hash = plugin.Sha256Hash;
                            updatedLibrary.CatalogMetaname = plugin.Sha256Hash;
                        }
                        else
                        {
                            // If it's not PluginsRinglist, update properties and create new instance
                            var updatedPluginList = new PluginsRinglist
                            {
                                LibraryName = library.LibraryName,
                                Cleanup = library.Cleanup,
                                EntitlementList = library.EntitlementList,
                                SupportedEntitlement = library.SupportedEntitlement,
                                Type = library.Type,
                                Version = library.Version,
                                MinimumTaVersion = library.MinimumTaVersion,
                                Available = library.Available,
                                CatalogURL = plugin.CatalogURL,
                                Index = plugin.Index,
                                CatalogVersion = plugin.CatalogVersion,
                                PluginPkgVersion = plugin.PluginPkgVersion,
                                Sha256Hash = plugin.Sha256Hash,
                                CatalogMetaname = plugin.Sha256Hash,
                            };
                            transformedExternalLibraries.Add(updatedPluginList);
                            // Skips the shared Add below so the original object is not added as
                            // well.
                            continue;
                        }
                    }
                    else
                    {
                        // Kept in the rebuilt list but left out of the available counts and names
                        // logged below.
                        library.Available = false;
                    }

                    transformedExternalLibraries.Add(library);
                }

                Log.Info("OverridePluginsRingConfiguration() - Ring plugins packages are successfully transformed");
                // The list is replaced only after the whole loop completes, so an exception inside
                // the loop leaves the old list object in place, though libraries already visited
                // may have been changed.
                appSettings.ExternalLibraries = transformedExternalLibraries;
                Log.Info($"OverridePluginsRingConfiguration() - Ring plugins packages - Total Catalogs are {appSettings?.ExternalLibraries?.Count(lib => lib.Available == true)}");
                
                // Collects the available libraries only to log their count and names; nothing else
                // is changed.
                var toBeProcessLibraries = appSettings?.ExternalLibraries?.Where(lib => lib.Available == true).ToList();
                Log.Info($"OverridePluginsRingConfiguration() - Ring plugins packages - Total Catalogs are {toBeProcessLibraries?.Count}");
                var libraryString = string.Join(", ", toBeProcessLibraries.Select(lib => lib.LibraryName));
                Log.Info("OverridePluginsRingConfiguration() - Ring plugins packages - Total to be processed libraries: " + libraryString);

            }
            catch (Exception e)
            {
                Log.Error($"OverridePluginsRingConfiguration() - Error occurred. {e.ToString()}");
            }
        }
    }
}
