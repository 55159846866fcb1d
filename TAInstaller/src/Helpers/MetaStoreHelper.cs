using CommonHelperLibrary.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TAInstaller.Enums;
using TAInstaller.Interfaces;
using TAInstaller.IO;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// This is a class helper to get meta-store.
    /// Meta store expected to be initialized with car-start event.
    /// </summary>
    public class MetaStoreHelper : IAppInformationHelper, ICachedFileV1
    {
        /// <summary>
        /// Meta prefix tag used to access cloud metadata
        /// </summary>
        const string META_PREFIX = "x-amz-meta-";

        #region Private objects
        /// <summary>
        /// Singleton instance
        /// </summary>
        static MetaStoreHelper _instance = null;

        /// <summary>
        /// Object to lock-unlock for Singleton 
        /// </summary>
        static readonly object _lock = new object();

        /// <summary>
        /// Mantains the last version of TAC installed or intended to be installed
        /// </summary>
        private Version _installedVer;

        /// <summary>
        /// Dictionary of Metastore for the header request associated to configured & allowed ring-policy 
        /// </summary>
        private readonly Dictionary<string, string> _metaStore;

        /// <summary>
        /// Flips to true if MetaStore is updated else false
        /// </summary>
        private bool _isMetaStoreUpdated = false;

        /// <summary>
        /// Json configuration static dictionary
        /// </summary>
        private Dictionary<CollectionSet, string> _metaDataEndpoints;

        /// <summary>
        /// Cert pinning pinset used for the metadata header requests
        /// </summary>
        private readonly string _metaMRU;

        /// <summary>
        /// Created on first access, and shared by every instance; if building the file wrapper
        /// throws, the value stays null and Read, Save and CachedFileInfo treat the cache as
        /// absent.
        /// </summary>
        private static readonly Lazy<FileSystemUtils> _headerCachedFile = new Lazy<FileSystemUtils>(() => GetLeafPintSetHeaderCachedFile());
        #endregion

        #region Private keys
        /// <summary>
        /// Key stored inside the meta store itself, holding the installed application version seen
        /// when the headers were last fetched; a mismatch forces a new header call.
        /// </summary>
        private const string APP_VERSION_KEY = "current-app-version";

        /// <summary>
        /// Key holding the date of the last header call for the leaf and root pinsets, which share
        /// this one date.
        /// </summary>
        private const string MAIN_PINSET_DT_KEY = "main-pinset-dt";

        /// <summary>
        /// Key holding the date of the last header call for the TAIConfig header pinset, tracked
        /// apart from the main pinsets.
        /// </summary>
        private const string TAICONFIG_HEADER_DT_KEY = "taiconfig-header-dt";
        #endregion

        /// <summary>
        /// Initializes static members of the <see cref="MetaStoreHelper" /> class.
        /// </summary>
        static MetaStoreHelper() { }

        /// <summary>
        /// Prevents a default instance of the <see cref="MetaStoreHelper" /> class from being created.
        /// </summary>
        private MetaStoreHelper()
        {
            lock (_lock)
            {
                // Initialize static dictionary for Json config
                _metaDataEndpoints = new Dictionary<CollectionSet, string>
                {
                    { CollectionSet.LeafPinset, Constants.LeafPinsetURL },
                    { CollectionSet.RootPinset,Constants.RootPinsetURL },
                    { CollectionSet.TAIConfigHeaderPinset,Constants.TAIConfigHeaderURL}
                };
                _metaMRU = Constants.CertPinningPinset;
                _metaStore = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Get instance of the <see cref="MetaStoreHelper" /> class.
        /// Expected to be initialized with car-start event at least once.
        /// </summary>
        /// <returns></returns>
        public static MetaStoreHelper GetInstance()
        {
            // The check and the creation run under the same lock, so two threads calling at once
            // still get a single instance.
            lock(_lock)
            {
                if (_instance == null)
                {
                    _instance = new MetaStoreHelper();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is meta store updated.
        /// This indicates MetaStore is initialized and available if true.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is meta store updated]; otherwise, <c>false</c>.
        /// </value>
        public bool IsMetaStoreAvailable => _isMetaStoreUpdated;

        /// <summary>
        /// Last Saved date-time of header cached file.
        /// </summary>
        public DateTime LastSavedDT
        {
            get
            {
                lock (_lock)
                {
                    try
                    {
                        // A missing file, or any failure reading it, gives DateTime.MinValue,
                        // which never matches today and so lets the daily check call again.
                        return CachedFileInfo?.Exists ?? false ? _headerCachedFile.Value.FileInfo.LastWriteTime : default(DateTime);
                    }
                    catch (Exception ex)
                    {
                        Log.Info(ex.Message ?? "");
                        return default(DateTime);
                    }
                }
            }
        }

        /// <summary>
        /// <see cref="ICachedFileV1.CachedFileInfo"/>.
        /// </summary>
        public FileInfo CachedFileInfo
        {
            get
            {
                // Refresh is needed because FileInfo caches Exists and LastWriteTime from its
                // first read, and the file is rewritten by Save.
                _headerCachedFile.Value?.FileInfo?.Refresh();
                return _headerCachedFile.Value == null ? null : _headerCachedFile.Value?.FileInfo;
            }
        }

        /// <summary>
        /// Get Metadata from meta-store
        /// Request 'Meta-Name' has to start with meta prefix tag for example "x-amz-meta"
        /// </summary>
        /// <param name="metaname"></param>
        /// <returns>string or null</returns>
        public static string GetMetaData(string metaname, bool hasPrefix = false) => GetInstance().GetMetaFromStore(metaname, hasPrefix);

        /// <summary>
        /// Get Meta from store
        /// </summary>
        /// <param name="metaname"></param>
        /// <returns></returns>
        public string GetMetaFromStore(string metaname, bool hasPrefix = false)
        {
            if (string.IsNullOrWhiteSpace(metaname))
            {
                Log.Info("Invalid request for metadata");
                return null;
            }
            // Callers that already pass the full "x-amz-meta-" name set hasPrefix, so the prefix
            // is not added twice.
            var cloudMetaName = hasPrefix ? metaname : CloudMetaName(metaname);
            return GetMetaFromStore(cloudMetaName);
        }

        /// <summary>
        /// Append cloud meta name with the local meta name
        /// </summary>
        /// <param name="localMetaName">meta-name without cloud prefix</param>
        /// <returns></returns>
        public static string CloudMetaName(string localMetaName) => META_PREFIX + localMetaName;

        /// <summary>
        /// <see cref="ICachedFileV1.Read{T}"/>.
        /// </summary>
        public T Read<T>()
        {
            lock (_lock)
            {
                try
                {
                    // No file or no wrapper returns default(T); for the dictionary used by
                    // TryUpdateMetaStore that is null, which the caller turns into an empty cache.
                    if(_headerCachedFile.Value == null || _headerCachedFile.Value.FileInfo == null ||
                        !_headerCachedFile.Value.FileInfo.Exists)
                    {
                        return default(T);
                    }

                    var cachedFileData = _headerCachedFile.Value.ReadToEndWithPermission();
                    if (string.IsNullOrWhiteSpace(cachedFileData))
                    {
                        return default(T);
                    }

                    // The file content is encrypted on Save, so it must be decrypted before it is
                    // parsed; a decrypt that yields nothing counts as no cache.
                    var cachedData = CryptoUtils.DecryptString(cachedFileData) ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(cachedData))
                    {
                        return default(T);
                    }

                    // Only a JSON object is accepted; an array or malformed text throws and is
                    // logged, giving default(T).
                    var jcachedData = JObject.Parse(cachedData);
                    if (!jcachedData.HasValues)
                    {
                        return default(T);
                    }
                    return jcachedData.ToObject<T>();
                }
                catch (Exception ex)
                {
                    Log.Info(string.Format("{0}", ex));
                    return default(T);
                }
            }
        }

        /// <summary>
        /// <see cref="ICachedFileV1.Save{T}(T)"/>.
        /// </summary>
        /// <typeparam name="T">Generic type for the input</typeparam>
        /// <param name="input">Required parameter <typeparamref name="T"/> </param>
        public bool Save<T>(T input)
        {
            lock (_lock)
            {
                try
                {
                    // A null input is the one failure passed up to the caller; every other failure
                    // is logged and returns false.
                    if (input == null)
                    {
                        throw new ArgumentNullException("");
                    }

                    var serializedData = JsonConvert.SerializeObject(input);
                    if (string.IsNullOrWhiteSpace(serializedData))
                    {
                        return false;
                    }

                    // False when the file wrapper could not be created.
                    return _headerCachedFile.Value?.WriteAllText(CryptoUtils.EncryptString(serializedData)) ?? false;
                }
                catch (ArgumentNullException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    Log.Info(string.Format("{0}", ex));
                    return false;
                }
            }
        }

        private string GetMetaFromStore(string metaname)
        {
            var metaValue = string.Empty;
            try
            {
                // Keys are stored lower-cased, so the lookup lowers and trims the name to match,
                // e.g. " X-Amz-Meta-Foo " finds "x-amz-meta-foo".
                metaname = (metaname ?? string.Empty).Trim().ToLower();
                // Look up the meta value in the store
                if (!_isMetaStoreUpdated || !_metaStore.TryGetValue(metaname, out metaValue))
                {
                    Log.Info(
                        "Cannot get meta-store for " + metaname);
                }
                else
                {
                    Log.Info("Got value from meta-store for " + metaname);
                }
            }
            catch (Exception ex)
            {
                metaValue = null;
                Log.Info(
                    "Error while checking for " + metaname + ": " + ex.Message);
            }
            return metaValue;
        }

        /// <summary>
        /// Fills the meta store for one pinset either from the encrypted cache file or from a
        /// header request; runs under the singleton lock, and the finally block sets
        /// IsMetaStoreAvailable from whether anything was stored.
        /// </summary>
        internal void TryUpdateMetaStore(CollectionSet pinset)
        {
            lock (_lock)
            {
                try
                {
                    if (_metaDataEndpoints == null && _metaDataEndpoints.Count() <= 0)
                    {
                        Log.Warning("No Endpoint found to get Meta-Data");
                        return;
                    }

                    if (!_metaDataEndpoints.TryGetValue(pinset, out var metaDataEndpoint) && string.IsNullOrWhiteSpace(metaDataEndpoint))
                    {
                        return;
                    }
                    try
                    {
                        var endpointUrl = (metaDataEndpoint ?? string.Empty).Trim();
                        Version installedVer = null;

                        // The cached pairs include the app-version and date keys, so they also
                        // drive the decision on whether a fresh header call is needed.
                        var cachedPair = Read<Dictionary<string, string>>() ?? new Dictionary<string, string>();
                        if (cachedPair == null || cachedPair.Count == 0)
                        {
                            // An empty cache always needs a header call; this call is made only to
                            // read the installed version used when stamping the store.
                            HeadCallRequiuedForCurrVer(out installedVer, cachedPair);
                        }
                        else if (HeadCallRequiuedForCurrVer(out installedVer, cachedPair))
                        {
                            Log.Info("Application is updated, trying to fetch leaf pin-set metadata.");
                            // Do the meta data call in case of car is started the first time or when application is updated
                        }
                        else if (LastSavedDT.Date == DateTime.Now.Date && !IsHeadCallRequiredForPinset(pinset, cachedPair))
                            // Check if the pinset is found and the last call is more than one day old
                        {
                            foreach (var pair in cachedPair)
                            {
                                try
                                {
                                    _metaStore[pair.Key.ToLower()] = pair.Value;
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("[Read-MetaStore] :: " + ex.Message);
                                }
                            }
                            return;
                        }

                        // Stamps the version and today's date before the request, so they are
                        // written to the cache together with the new headers.
                        UpdateMetastoreForDTAndVer(installedVer, pinset);

                        // The last argument is true only for the leaf pinset.
                        var metaDataHeader = DownloadManager.GetHttpRequestHeaders(endpointUrl, _metaMRU, true, pinset == CollectionSet.LeafPinset);
                        if (metaDataHeader == null || metaDataHeader.Count <= 0)
                        {
                            Log.Warning("No header found, endpoint '" + endpointUrl + "'");
                            return;
                        }

                        // Headers are merged into the existing store, not replacing it, so values
                        // from other pinsets and from the cache stay available.
                        foreach (string name in metaDataHeader)
                        {
                            // Save the cache keys as lower case for the ease of comparison
                            _metaStore[name.ToLower()] = metaDataHeader.Get(name);
                        }

                        // Saving the whole store puts the keys for all pinsets into the one cache
                        // file, so later pinsets see each other's dates.
                        if (_metaStore.Count > 0 && Save(_metaStore))
                        {
                            return;
                        }

                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex.Message ?? "");
                    }
                    return;
                }
                catch (Exception ex)
                {
                    Log.Info(string.Format("Failed to get metadata: {0}", ex));
                    return;
                }
                finally
                {
                    // Runs on every path, including the early returns for cache hits and missing
                    // headers, so the flag always reflects the store's contents.
                    var isAvailable = _metaStore?.Count > 0;
                    Log.Info(isAvailable ? "Meta store available" : "Meta store is not updated, no meta data will be available for processing;");
                    _isMetaStoreUpdated = isAvailable;
                }
            }
        }

        private void UpdateMetastoreForDTAndVer(Version installedVer, CollectionSet pinset)
        {
            // A version that could not be read is stored as "0.0", which later mismatches a real
            // installed version and forces a new call.
            _metaStore[APP_VERSION_KEY] = (installedVer ?? new Version()).ToString();
            if (pinset == CollectionSet.TAIConfigHeaderPinset)
            {
                _metaStore[TAICONFIG_HEADER_DT_KEY] = DateTime.Now.Date.ToString();
            }
            else
            {
                _metaStore[MAIN_PINSET_DT_KEY] = DateTime.Now.Date.ToString();
            }
        }

        /// <summary>
        /// True when this pinset has no stored date, or its date differs from today; an unparsable
        /// date or an exception gives false, so the cache is kept.
        /// </summary>
        private bool IsHeadCallRequiredForPinset(CollectionSet pinset, Dictionary<string, string> cachePair)
        {
            try
            {
                string leafPinsetLstCheckDT = "";
                if (pinset == CollectionSet.TAIConfigHeaderPinset)
                {
                    cachePair.TryGetValue(TAICONFIG_HEADER_DT_KEY, out leafPinsetLstCheckDT);
                }
                else
                {
                    cachePair.TryGetValue(MAIN_PINSET_DT_KEY, out leafPinsetLstCheckDT);
                }

                if (string.IsNullOrEmpty(leafPinsetLstCheckDT) || string.IsNullOrWhiteSpace(leafPinsetLstCheckDT))
                {
                    Log.Info($"No lst execution found in Metastore for pinset :: {pinset}");
                    return true;
                }
                var lstCheckDate = DateTime.MinValue;
                if (DateTime.TryParse(leafPinsetLstCheckDT, out lstCheckDate))
                {
                    // Compares only calendar days, so a call made late yesterday still counts as
                    // due today.
                    return lstCheckDate.Date == DateTime.Now.Date ? false : true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in checkig if Header call Required. Reason:: " + ex.Message);
            }
            return false;
        }


        private static FileSystemUtils GetLeafPintSetHeaderCachedFile()
        {
            FileSystemUtils headerCachedFile= null;
            try
            {
                // The one cache file holds the headers for all pinsets, not only the leaf set.
                headerCachedFile = new FileSystemUtils(new FileInfo(Path.Combine(Constants.PINSET_FOLDER, "leaf-pinset-header.cached")));
                if (!headerCachedFile.FileInfo.Directory.Exists)
                {
                    headerCachedFile.FileInfo.Directory.Create();
                }
            }
            catch (Exception ex)
            {
                Log.Info(string.Format("{0}", ex));
            }
            return headerCachedFile;
        }

        /// <summary>
        /// Returns true when a header call is needed because the cache is empty, has no parsable
        /// version, or its version differs from the installed one; the out value is never null.
        /// </summary>
        private bool HeadCallRequiuedForCurrVer(out Version installedVer, Dictionary<string, string> cachedMetaStore)
        {
            installedVer = new Version();
            try
            {
                // Check if installed version is cached, if not read the installed version
                if (_installedVer == null)
                {
                    if (this.GetInstalledVersion(out installedVer))
                    {
                        _installedVer = installedVer;
                    }
                }
                else
                {
                    installedVer = _installedVer;
                }
                // see if there is any value in the shared cache, if not execute Header call
                if (cachedMetaStore == null || cachedMetaStore.Count == 0)
                {
                    return true;
                }

                if (!cachedMetaStore.TryGetValue(APP_VERSION_KEY, out var rCinstalledVer))
                {
                    return true;
                }

                if (!Version.TryParse(rCinstalledVer, out var cachedVer))
                {
                    return true;
                }

                if (cachedVer != installedVer)
                {
                    Log.Info(string.Format("Cached Version/Installed Ver '{0}/{1}' is not matched", cachedVer, installedVer));
                    return true;
                }

                Log.Info(string.Format("Cached Version/Installed Ver '{0}/{1}' is matched.", cachedVer, installedVer));
                return false;
            }
            finally
            {
                installedVer = installedVer ?? new Version();
            }
        }
    }
}
