/*
 * Keeps a local, encrypted copy of a remote file and exposes its text through Content.
 * UpdateLoadFile drives the sequence: LoadCacheJson reads and decrypts the disk copy into _cached,
 * IsDownloadRequired compares its stored hash with the expected hash, DownloadConfig fetches,
 * signature-checks and stores a fresh copy when needed, and Content is then taken from whatever
 * _cached holds. Failures along the way are logged and kept in _lastException rather than thrown,
 * so callers check IsAvailable and GetLastException afterwards.
 */
using CommonHelperLibrary.Utils;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TAInstaller.CustomException;
using TAInstaller.Helpers;

namespace TAInstaller.Util
{
    public class CacheFile
    {
        private const string HASHKEY = "hash";
        private const string CONTENTKEY = "content";
        string _remoteFilePath;

        FileSystemUtils _file;
        string _metaStoreKey;
        /// <summary>
        /// MRU file name handed to the download helper; it defaults to "Download" plus the local
        /// file name plus "MRU.xml", e.g. "Downloadconfig.jsonMRU.xml" for config.json, and can be
        /// replaced through UseMRU.
        /// </summary>
        string _mru;
        /// <summary>
        /// Parsed cache: normally an object with a content and a hash entry, or null when nothing
        /// usable was found on disk or downloaded.
        /// </summary>
        JObject _cached;
        Exception _lastException;
        /// <summary>
        /// Passed to MetaStoreHelper.CloudMetaName to name the response header that carries the
        /// remote file's hash.
        /// </summary>
        private string _localMetaName = "contenthash";
        private string _signaturePublicKey { get; set; } = Constants.INSTALLER_PUBLIC_KEY;
        public Exception GetLastException
        {
            get { return _lastException; }
        }
        public string Content
        {
            get;
            private set;
        }

        public string UseMRU
        {
            set
            {
                _mru = value;
            }
        }

        public string LocalMetaName
        {
            set
            {
                _localMetaName = value;
            }
        }
        public bool IsAvailable
        {
            get
            {
                return !String.IsNullOrEmpty(Content);
            }
        }
        public CacheFile(string filepath, string fileurl, string metakey)
        {
            _remoteFilePath = fileurl;
            _file = new FileSystemUtils(filepath);
            _metaStoreKey = metakey;
            _mru = "Download" + _file.FileInfo.Name + "MRU.xml";
        }

        /// <summary>
        /// Constructor for CacheFile. Takes in a publicKey to verify signature of the file downloaded from remote file url.
        /// </summary>
        /// <param name="filepath">path of file</param>
        /// <param name="fileurl">url of remote file</param>
        /// <param name="metakey">metakey</param>
        /// <param name="signaturePublicKey">Public Key to verify signature of the downloaded remote file</param>
        public CacheFile(string filepath, string fileurl, string metakey, string signaturePublicKey)
            : this(filepath, fileurl, metakey)
        {
            // A null key is kept as an empty string rather than falling back to the installer key.
            _signaturePublicKey = signaturePublicKey ?? "";
        }

        private bool MetaStoreKeyContainsHyphen()
        {
            return (!string.IsNullOrEmpty(_metaStoreKey) && _metaStoreKey.Contains("-"));
        }

        protected virtual bool IsDownloadRequired()
        {
            string existingHash = _cached?.Value<string>(HASHKEY);
            string remoteFileHash = string.Empty;
            // A key containing a hyphen is looked up in the meta store to get the remote hash; any
            // other key is itself used as the expected hash.
            if (MetaStoreKeyContainsHyphen())
            {
                remoteFileHash = MetaStoreHelper.GetMetaData(_metaStoreKey, false);
            }
            else
            {
                remoteFileHash = _metaStoreKey;
            }
            // No cached hash means no usable cache, which includes a disk copy that failed to
            // decrypt or parse.
            if (string.IsNullOrEmpty(existingHash))
            {
                Log.Info("Download required. No cached local file found.");
                return true;
            }

            // An empty remote hash, e.g. from a failed meta store lookup, keeps the cached copy
            // instead of forcing a download.
            if (!string.IsNullOrEmpty(remoteFileHash) &&
                existingHash != remoteFileHash)
            {
                Log.Info("Download required. Found new cached file to download.");
                return true;
            }

            Log.Info("Using cached file");
            return false;
        }

        /// <summary>
        /// If the download fails, _cached still holds the earlier disk copy, so Content falls back
        /// to the older cached text.
        /// </summary>
        public void UpdateLoadFile()
        {
            LoadCacheJson();
            if (IsDownloadRequired())
            {
                DownloadConfig();
            }

            if (_cached?.ContainsKey(CONTENTKEY) ?? false)
            {
                Content = _cached.Value<string>(CONTENTKEY);
                return;
            }

            // A cache object without a content entry is returned whole as compact JSON.
            if (_cached != null)
            {
                Content = _cached.ToString(Formatting.None);
                return;
            }
            Content = string.Empty;
        }

        protected void LoadCacheJson()
        {
            JObject content = null;
            try
            {
                string cacheContent = GetCacheContent();
                if (!string.IsNullOrEmpty(cacheContent))
                {
                    content = Load(cacheContent);
                }
            }
            catch (Exception ex)
            {
                Log.Info(("exception reading local cache - " + ex.Message));
                content = null;
                _lastException = ex;
            }

            _cached = content;
        }

        static JObject Load(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }

            string jsonConfigurationVal = content;
            // This is a substring test on the raw text, not a key check: text that mentions both
            // words anywhere is parsed as is, and anything else has its signature stripped with
            // the installer key, whichever key this instance was given.
            if (!(content.Contains(HASHKEY) && content.Contains(CONTENTKEY)))
            {
                var signatureHelper = new SignatureHelper("", Constants.INSTALLER_PUBLIC_KEY);
                jsonConfigurationVal = signatureHelper.RemoveSignature(content);
            }
            return JObject.Parse(jsonConfigurationVal);
        }

        string GetCacheContent()
        {
            string cacheContent = string.Empty;
            if (_file.FileInfo.Exists)
            {
                try
                {
                    // The disk copy is decrypted before parsing; a decryption error is logged and
                    // leaves the content empty, which later forces a download.
                    cacheContent = CryptoUtils.DecryptString(_file.ReadToEnd());
                }
                catch (Exception ex)
                {
                    Log.Info(("An exception occured during local file load. " + _file.FileInfo.FullName + " Error Message: " + ex.Message), ex);
                    _lastException = ex;
                }
            }
            else
            {
                Log.Info("Local file was not found on temporary application folder: " + _file.FileInfo.FullName);
            }

            return cacheContent;
        }

        void DownloadConfig()
        {
            try
            {
                //Getting response from remote cloud url
                WebResponse response = DownloadManager.HttpWebRequesthandler(_remoteFilePath, "GET", _mru, false, false);
                // A null response ends the attempt quietly, without setting _lastException.
                if (response == null)
                {
                    return;
                }
                string remoteContent = GetRemoteContent(response);
                string validContent = ValidateRemoteContent(remoteContent);
                // An empty result from signature checking is turned into
                // InvalidPublicKeyException, which the catch below records.
                if (string.IsNullOrEmpty(validContent))
                {
                    throw new InvalidPublicKeyException();
                }
                // A missing header stores a null hash, so the next run sees no cached hash and
                // downloads again.
                string remoteFileSha256Hash = response.Headers[MetaStoreHelper.CloudMetaName(_localMetaName)];
                StoreCacheFile(validContent, remoteFileSha256Hash);
            }
            catch (Exception ex)
            {
                Log.Info("Unable to load, embedded content will be used", ex.Message);
                _lastException = ex;
            }
        }

        private string GetRemoteContent(WebResponse response)
        {
            string remoteContent = string.Empty;
            try
            {
                bool isCompressed = _remoteFilePath.Split('.')?.Last() == "gz";
                Log.Info($"Is Remote Content Compressed: {isCompressed}");
                if (isCompressed)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            remoteContent = ContentCompressionHelper.DecompressContentToString(ms.ToArray(), Encoding.UTF8);
                        }
                    }
                    return remoteContent;
                }
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    remoteContent = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // Read or decompression errors are only logged, and the caller then gets an empty
                // string.
                Log.Error($"Error in Getting remote content. Reason::{ex}");
            }
            return remoteContent;
        }

        /// <summary>
        /// This method verifies signature from the remote downloaded file using a Public Key.
        /// </summary>
        /// <param name="remoteContent">Downloaded file content</param>
        /// <returns>Content of file</returns>
        protected virtual string ValidateRemoteContent(string remoteContent)
        {
            string validContent = "";
            try
            {
                //Verifying signature using "_signaturePublicKey"
                SignatureHelper signatureHelper = new SignatureHelper("", _signaturePublicKey);
                validContent = signatureHelper.RemoveSignature(remoteContent);
            }
            catch (Exception ex)
            {
                // Any verification error yields an empty string, which DownloadConfig treats as a
                // key failure.
                Log.Error("Error in verifying Signature for: " + _file.FileInfo.Name + ". Reason:: " + ex.Message);
            }
            return validContent;
        }

        /// <summary>
        /// This method creates a json containing the file content and sha256Hash. 
        /// Encrypts it and writes it on a local file(disk)
        /// </summary>
        /// <param name="fileContent">Content of file</param>
        /// <param name="fileHash">Sha256 hash of file</param>
        protected virtual void StoreCacheFile(string fileContent, string fileHash)
        {
            try
            {
                JObject file_content = new JObject() { { CONTENTKEY, fileContent }, { HASHKEY, fileHash } };
                // _cached is updated before the disk write, so even if writing fails and the error
                // is rethrown, UpdateLoadFile still uses the new content.
                _cached = file_content;
                string cachedContent = file_content.ToString(Formatting.None);
                _file.WriteAllText(CryptoUtils.EncryptString(cachedContent));
                Log.Info($"file loaded");
            }
            catch (Exception ex)
            {
                Log.Info("failed to cache file. Reason: " + ex.Message);
                throw ex;
            }
        }
    }
}
