/*
 * Loads signed leaf and root pin-set JSON files from the pin-set folder, verifies each against an
 * embedded RSA public key, and answers whether a certificate string is pinned for a domain. The
 * constructor loads both sets from disk, restoring a missing or empty file from an embedded
 * resource, and takes its feature flags from the leaf set. DownloadPinsetFile compares the local
 * file's SHA-256 with a hash held in the meta store. Only when the two differ does it fetch the
 * file over HTTP or write the embedded root file, then reload that set and overwrite the flags
 * from it. Any set that cannot be read or verified becomes a default PinSet rather than null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using TAInstaller.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TAInstaller.Model;
using Microsoft.Win32;
using CommonHelperLibrary.Utils;
using TAInstaller.Helpers;

namespace TAInstaller.Util
{
    internal class CertificatePinUtil
    {
        #region ***DEFINE VARIABLES***
        /// <summary>
        /// Copied from the Logging flag of whichever set was loaded last, so a root download
        /// replaces the value that the constructor took from the leaf set.
        /// </summary>
        public bool LogAndPass;
        /// <summary>
        /// When true, IsValidCertificatePinned accepts only NewCertData and ignores CertData; it is
        /// read once, in the constructor, and never re-read.
        /// </summary>
        private bool _testBackupCertFlag;

        /// <summary>
        /// Both sets are non-null once the constructor returns, because RefreshPinset(string)
        /// substitutes a default PinSet on every failure path.
        /// </summary>
        private PinSet _leafSet; //Contains Leaf Certificates
        private PinSet _rootSet; //Contains Root Certificates
        #endregion
        ///<summary>
        ///Gets the complete local path of the pin-set file on disk
        ///</summary>
        private static string _fullpath(string filename)
        {
            // Callers pass bare file names such as LEAF_PINSET_FILENAME; a rooted name would
            // replace the folder, as Path.Combine does.
            return Path.Combine(Constants.PINSET_FOLDER, filename);
        }

        /// <summary>
        /// These initial values are overwritten in the constructor and again after each successful
        /// download, so they reflect only the most recently loaded set.
        /// </summary>
        public bool IsFeatureSupport = true;
        public bool IsEnabled = true;

        public CertificatePinUtil()
        {
            // Must run first, because the flag assignments below read _leafSet.
            RefreshPinset();
            IsFeatureSupport = _leafSet?.Master ?? true;
            IsEnabled = _leafSet?.Enabled ?? false;
            LogAndPass = _leafSet?.Logging ?? false;
            _testBackupCertFlag = TestingNewPinnedCertificate();
        }

        /// <summary>
        /// This method validates if the provided certificate against a domain
        /// is correctly pinned.
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="certificate"></param>
        /// <param name="set"></param>
        /// <returns></returns>
        public bool IsValidCertificatePinned(string domain, string certificate, CollectionSet set)
        {
            // Any value other than LeafPinset, including RootPinsetEmbedded, selects the root set.
            PinSet requestedSet = set == CollectionSet.LeafPinset ? _leafSet : _rootSet;

            if (requestedSet == null || requestedSet.Certificates.Count == 0)
            {
                Log.Info($"No {set} collection to validate");
                return false;
            }

            // Domains on the certificate list are checked only against their pins; only domains
            // absent from the list fall through to the whitelist. A listed domain with a wrong
            // certificate is therefore rejected even if a whitelist pattern would match it.
            if (!DomainList(requestedSet).Contains(domain))
            {
                if (IsWhiteListed(domain, requestedSet))
                {
                    Log.Info("White listed " + domain + "; [Valid]");
                    return true;
                }

                Log.Info("Nothing to verify for " + domain + "; [Invalid]");
                return false;
            }

            bool validate = false;

            Log.Info("Verifying certificate ... " + domain);

            // Find returns the first entry for the domain, so any later duplicate entry for the
            // same domain is never compared.
            CertificateDetails certPinDetails = requestedSet.Certificates.Find(cert => cert.Domain == domain);

            if (certPinDetails == null)
            {
                Log.Info("No certificate found to pin");
            }
            else if (!_testBackupCertFlag && string.Equals(certificate, certPinDetails.CertData))
            {
                validate = true;
            }
            else if (string.Equals(certificate, certPinDetails.NewCertData))
            {
                validate = true;
            }

            Log.Info((validate ? "Valid" : "Invalid") + " certificate found");

            return validate;
        }
        /// <summary>
        /// Reads the registry flag that switches validation to the new pinned certificate only.
        /// </summary>
        public bool TestingNewPinnedCertificate()
        {
            try
            {
                // Any casing of "true" gives true; a missing value (null) or any other text gives
                // false, and a registry exception is logged and also gives false.
                bool testTACCert = string.Equals(RegistryUtils.ReadValue(Registry.LocalMachine, Constants.REGISTRY_TOUCHPOINT_MANAGER, "TestNewCert")?.ToLower(), "true", StringComparison.OrdinalIgnoreCase);
                Log.Info($"Test back up certificate:: {testTACCert}");
                return testTACCert;

            }
            catch (Exception e)
            {
                Log.Info($"Unable to fetch the keyvalue of TestNewCert :: {e} ");
                return false;
            }
        }

        /// <summary>
        /// Download pinset file to TA process
        /// </summary>
        public bool DownloadPinsetFile(CollectionSet pinsetCollection)
        {
            // Returns true when the local file already matches the cloud hash or no cloud hash is
            // available. Otherwise it returns whether the newly stored set has at least one
            // certificate, and false when the fetch or embedded write fails. Exceptions are
            // written to the event log and rethrown.
            string localfile, cloudpath;
            bool hasData = false;
            PinsetProcessType type = PinsetProcessType.Http;

            switch (pinsetCollection)
            {
                case CollectionSet.RootPinset:
                    cloudpath = Constants.RootPinsetURL;
                    localfile = Constants.ROOT_PINSET_FILENAME;
                    break;
                case CollectionSet.LeafPinset:
                // Unknown collection values fall through to the leaf file and URL.
                default:
                    cloudpath = Constants.LeafPinsetURL;
                    localfile = Constants.LEAF_PINSET_FILENAME;
                    break;
                case CollectionSet.RootPinsetEmbedded:
                    cloudpath = string.Empty; // The Source is Embedded File... Hash will be matched with the Cloud-RootPinset Hash.
                    localfile = Constants.ROOT_PINSET_FILENAME;
                    type = PinsetProcessType.Embedded;
                    break;
            }

            // The embedded root case is checked against the cloud root hash, and the hash returned
            // here is what UseEmbeddedFile must match before writing.
            if (!this.IsPinsetChanged(localfile, pinsetCollection == CollectionSet.RootPinsetEmbedded
                ? CollectionSet.RootPinset : pinsetCollection, out string cloudFileHash))
            {
                Log.Info($"No change in {pinsetCollection}");
                return true; // There is no change
            }

            try
            {
                bool processProceed = false;

                if (type == PinsetProcessType.Http)
                {
                    processProceed = DownloadManager.DownloadPinsetFile(cloudpath, _fullpath(localfile));
                }
                else if (type == PinsetProcessType.Embedded)
                {
                    processProceed = UseEmbeddedFile(pinsetCollection, _fullpath(localfile), cloudFileHash);
                }
                else
                {
                    throw new NotSupportedException($"'{type}' is not supported to process.");
                }

                if (processProceed)
                {
                    // The reloaded set replaces the cached one, and its Master/Enabled/Logging
                    // values overwrite the instance flags.
                    switch (pinsetCollection)
                    {
                        case CollectionSet.RootPinset:
                        case CollectionSet.RootPinsetEmbedded:
                            _rootSet = RefreshPinset(localfile);
                            IsFeatureSupport = _rootSet.Master;
                            IsEnabled = _rootSet.Enabled;
                            LogAndPass = _rootSet.Logging;
                            hasData = _rootSet.Certificates.Count > 0;
                            break;
                        case CollectionSet.LeafPinset:
                        default:
                            _leafSet = RefreshPinset(localfile);
                            IsFeatureSupport = _leafSet.Master;
                            IsEnabled = _leafSet.Enabled;
                            LogAndPass = _leafSet.Logging;
                            hasData = _leafSet.Certificates.Count > 0;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                string message = $"Error downloading pinset : {ex.Message} [{ex.StackTrace}]";
                Log.Info(message);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information,
                    WindowsEventCodes.CertPinDownloadFailure, nameof(CertificatePinUtil), EventLogEntryType.Information, "HPTAClient");
                // After the event-log entry the exception goes back to the caller, so hasData is
                // not returned on this path.
                throw ex;
            }

            return hasData;
        }

        /// <summary>
        /// Writes the embedded root pin set to localfile only when its hash equals the cloud hash,
        /// so the embedded copy is used only if it is the same text the meta store describes. Any
        /// exception, including a missing resource, is logged and gives false.
        /// </summary>
        private bool UseEmbeddedFile(CollectionSet pinsetCollection, string localfile, string cloudFileHash)
        {
            try
            {
                var filename = string.Empty;
                string environment = Constants.GetPinsetEnvironment();

                // Only the root collections map to a resource file name; for any other value
                // filename stays empty.
                switch (pinsetCollection)
                {
                    case CollectionSet.RootPinset:
                    case CollectionSet.RootPinsetEmbedded:
                        filename = "root-pinset.json";
                        break;
                }

                Assembly _assembly = Assembly.GetExecutingAssembly();
                String resourcePath = "TAInstaller.Resources.CertConfig." + environment + "-" + filename;
                Log.Info("Embedded File Path '" + resourcePath + "'");
                using (Stream stream = _assembly.GetManifestResourceStream(resourcePath))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string EmbeddedContent = reader.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(EmbeddedContent))
                    {
                        Log.Warning("No data found in Embedded File Path '" + resourcePath + "'");
                        return false;
                    }

                    var computedHash = string.Empty;
                    using (var sha = new SHA256Managed())
                    {
                        // Computed the same way as GetHashForFile (SHA-256 over the UTF-8 bytes of
                        // the text, Base64 encoded), so the result can be compared as a plain
                        // string with the meta-store value. StreamReader drops a byte-order mark,
                        // so a BOM is not part of the hashed text.
                        computedHash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(EmbeddedContent)));
                    }

                    if (string.IsNullOrWhiteSpace(computedHash))
                    {
                        Log.Warning("No valid Base64String found in Embedded File Path '" + resourcePath + "'");
                        return false;
                    }
                    else if (!string.Equals(computedHash, cloudFileHash))
                    {
                        Log.Warning("CloudHash & Embedded file hash is not matched.");
                        return false;
                    }

                    /// Write embededpath to file-system
                    /// 
                    FileSystemUtils.CreateDirectory(Path.GetDirectoryName(localfile));
                    return new FileSystemUtils(localfile).WriteAllText(EmbeddedContent);
                }

            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message ?? "");
            }

            return false;
        }

        /**
         * Method to check the cloud hash and local hash to decide whether to continue with pin-set download from cloud 
         */
        public bool IsPinsetChanged(string filepath, CollectionSet pinset, out string cloudHash)
        {
            // cloudHash is filled only when the meta store returned a value; an empty cloud hash
            // reports no change, so the caller keeps the existing file and does not download.
            cloudHash = string.Empty;

            string localhash = GetHashForFile(filepath);  //Local pinset file hash
            string cloudhash = GetHashForCloud(pinset);   //Cloud pinset file hash

            if (string.IsNullOrEmpty(cloudhash))
            {
                Log.Info("File check failed [cannot get new hash]");
                return false;
            }
            else
            {
                cloudHash = cloudhash;
            }

            // A missing local file gives an empty local hash, which differs from any non-empty
            // cloud hash, so it counts as changed.
            bool isChanged = !string.Equals(localhash, cloudhash);
            Log.Info(
                $"comparing hashes [ {localhash} / {cloudhash} ]" +
                    $" for file '{filepath}', hash changed '{isChanged}'");

            return isChanged;
        }
        /// <summary>
        /// Cached XML public-key text, loaded on first use from the first manifest resource whose
        /// name contains BACKINGKEY.
        /// </summary>
        private string pubKey;
        private string PublicKey
        {                     
            get {

                if (string.IsNullOrEmpty(pubKey))
                {
                    var assembly = Assembly.GetExecutingAssembly();
                        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(r => r.Contains("BACKINGKEY"));
                        using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                        {
                            pubKey = reader.ReadToEnd();
                        }

                    }
          
                return pubKey;
            }
        }
        /// <summary>
        /// Checks an RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes of json. A null
        /// signature or invalid Base64 throws, and RefreshPinset's catch turns that into a default
        /// set.
        /// </summary>
        private bool IsValidPinsetFile(string json, string signature)
        {
            using (var rsaCryptoServiceProvider = new RSACryptoServiceProvider())
            {
                rsaCryptoServiceProvider.FromXmlString(PublicKey);

                var signatureBytes = Convert.FromBase64String(signature);
                var json1 = Encoding.UTF8.GetBytes(json);
                return rsaCryptoServiceProvider.VerifyData(json1, new SHA256CryptoServiceProvider(), signatureBytes);
            }
        }
        /// <summary>
        /// Reloads both sets from disk; it is called only by the constructor.
        /// </summary>
        private void RefreshPinset()
        {
            string leafFilename = Constants.LEAF_PINSET_FILENAME;
            string rootFilename = Constants.ROOT_PINSET_FILENAME;

            _leafSet = RefreshPinset(leafFilename);
            _rootSet = RefreshPinset(rootFilename);
        }

        /// <summary>
        /// Reads the file (restored first by CheckDiskFile if needed) and verifies its signature.
        /// Returns the signed PinSet, or a default PinSet on empty content, a failed check or any
        /// exception, so the result is never null.
        /// </summary>
        private PinSet RefreshPinset(String filename)
        {
            PinSet pinSet = null;
            try
            {
                string fullPath = CheckDiskFile(filename);
                string json = new FileSystemUtils(fullPath).ReadToEnd();
                if (!string.IsNullOrEmpty(json))
                {
                    Log.Info("Load pinset success " + fullPath);

                    // The root file is copied whenever it has content, before and regardless of
                    // the signature result.
                    if(filename.Equals(Constants.ROOT_PINSET_FILENAME))
                    {
                        CopyRootToTAC(filename);
                    }

                    JObject jsonObject = JsonConvert.DeserializeObject<JObject>(json);

                    string signature = jsonObject["Signature"]?.ToString();
                    // ToString(Formatting.None) re-serializes the block compactly, so the
                    // signature must cover the compact JSON of SignatureBlock, not the file's own
                    // text with its whitespace. A missing block gives null.
                    string SignatureBlock = jsonObject["SignatureBlock"]?.ToString(Formatting.None);

                    if (IsValidPinsetFile(SignatureBlock, signature))
                    {
                        pinSet = JsonConvert.DeserializeObject<PinSet>(SignatureBlock);
                    }
                    else //cannot validate signature of pin-set
                    {
                        pinSet = new PinSet();
                        Log.Info("Cannot verify " + filename + "; using [default[null]]");
                    }
                }
                else
                {
                    Log.Info("Load pinset file failure - " + filename + ". Reason - Empty content. using [default[null]]");
                    pinSet = new PinSet();
                }
            }
            catch (Exception ex)
            {
                Log.Info("occured " + ex.Message + " while getting pinset");
                Log.Error("faulting file path : " + filename);
                pinSet = new PinSet();
            }
            finally // In case its not null at anytime
            {
                // Covers paths that leave pinSet unset, such as DeserializeObject returning null
                // for a block that is the JSON literal null.
                if (pinSet == null)
                {
                    Log.Info("Pinset is null. File - " + filename + ". using [default[null]]");
                    pinSet = new PinSet();
                }
            }
            return pinSet;
        }

        /// <summary>
        /// Check the local file and restore it from the embedded default when missing or empty.
        /// This is perfect when no internet connection or firewall or proxy kicks-in.
        /// </summary>
        private string CheckDiskFile(string filename)
        {
            string fullPath = _fullpath(filename);
            string environment = Constants.GetPinsetEnvironment();

            if (File.Exists(fullPath))
            {
                long size = new FileSystemUtils(fullPath).FileInfo?.Length ?? 0;
                Log.Info($"File found {fullPath} with size {size}");

                // A zero-length file is deleted so that the check below treats it as missing and
                // restores the embedded default. A file holding only whitespace is larger than
                // zero and is kept.
                if (size <= 0)
                {
                    File.Delete(fullPath);
                    Log.Info("File " + fullPath + " is empty. Deleted.");
                }
            }

            if (!File.Exists(fullPath))
            {
                try
                {
                    var _assembly = Assembly.GetExecutingAssembly();
                    // Resource name is TAInstaller.Resources.CertConfig.<environment>-<filename>,
                    // so each environment ships its own default.
                    string defaultPinsetPath = "TAInstaller.Resources.CertConfig." + environment + "-" + filename;
                    string dir = Path.GetDirectoryName(fullPath);
                    if (!FileSystemUtils.DirectoryExist(dir))
                    {
                        FileSystemUtils.CreateDirectory(dir);
                    }

                    using (Stream stream = _assembly.GetManifestResourceStream(defaultPinsetPath))
                    using (Stream output = File.Create(fullPath))
                    {
                        // If the resource is missing, the stream is null and CopyTo throws; the
                        // rethrow below hands that to RefreshPinset's catch.
                        stream.CopyTo(output);
                    }
                }
                catch (Exception)
                {
                    fullPath = string.Empty;
                    throw;
                }
            }

            return fullPath;
        }
        /// <summary>
        /// Builds a new list on every call; IsValidCertificatePinned uses it only for a membership
        /// test.
        /// </summary>
        private List<string> DomainList(PinSet pinset)
        {
            return pinset.Certificates.Select(cert => cert.Domain).ToList();
        }
        /// <summary>
        /// Each entry is a .NET regex, and Regex.IsMatch finds a match anywhere in the domain
        /// unless the pattern is anchored with ^ and $. A null or empty list gives false, and an
        /// invalid pattern throws ArgumentException to the caller.
        /// </summary>
        private bool IsWhiteListed(string domain, PinSet set)
        {
            return
                set.WhitelistedDomains?.Count > 0 &&
                set.WhitelistedDomains.Any(wl => Regex.IsMatch(domain, wl));
        }

        /// <summary>
        /// This function returns the hash for the desired file on local disk
        /// </summary>
        /// <param name="filepath"></param>
        private string GetHashForFile(string filepath)
        {
            string localhash = string.Empty;

            // Path.Combine returns the second argument unchanged when it is rooted, which lets
            // CopyRootToTAC pass full paths here as well as bare names.
            string localpath = Path.Combine(Constants.PINSET_FOLDER, filepath);
            FileSystemUtils fileUtils = new FileSystemUtils(localpath);

            try
            {
                if (File.Exists(localpath))
                {
                    string content = fileUtils.ReadToEndWithPermission();

                    using (var sha = new SHA256Managed())
                    {
                        localhash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(content)));
                    }
                }
            }
            catch (Exception)
            {
                Log.Info("Exception getting hash from file");
            }

            // Empty when the file is missing or reading it failed; IsPinsetChanged then treats any
            // cloud hash as a change.
            return localhash;
        }

        /// <summary>
        /// This function returns the hash for the desired file on Cloud
        /// </summary>
        /// <param name="pinset"></param>
        private string GetHashForCloud(CollectionSet pinset)
        {
            string cloudhash = string.Empty;

            // This is mostly to get the latest file location or name
            string hashKey = $"{pinset}-contenthash-v1";
            // The key is built from the enum name, e.g. RootPinset-contenthash-v1 for the root
            // set. The store is refreshed for that set only when it reports itself unavailable,
            // and any exception leaves the result empty.
            try
            {
                MetaStoreHelper helper = MetaStoreHelper.GetInstance();
                if (!helper.IsMetaStoreAvailable)
                {
                    helper.TryUpdateMetaStore(pinset);
                }

                cloudhash = MetaStoreHelper.GetInstance().GetMetaFromStore(hashKey, false);
            }
            catch (Exception)
            {
                Log.Info("Exception getting hash from cloud");
            }

            return cloudhash;
        }

        /// <summary>
        /// Copies the local root pin set into the TAC cert-config folder only when the doCopyRoot
        /// setting is true or absent, that folder already exists, and the two files' hashes differ.
        /// Errors are only logged, so loading the pin set continues.
        /// </summary>
        private void CopyRootToTAC(String filename)
        {
            try
            {
                string target = Path.Combine(Constants.TACertConfigFolder, Constants.ROOT_PINSET_FILENAME);
                bool doCopy = TAIConfig.GetInstance().ReadBool("doCopyRoot") ?? true; 

                if (doCopy
                    && FileSystemUtils.DirectoryExist(Constants.TACertConfigFolder)
                    && GetHashForFile(_fullpath(filename)) != GetHashForFile(target))
                {
                    FileSystemUtils fileSystemUtil = new FileSystemUtils(_fullpath(filename));
                    fileSystemUtil.CopyTo(target, out var _);
                }
            }
            catch (Exception ex)
            {
                Log.Info("Failed to copy to TAC folder : " + ex.Message);
            }
        }
    }
}
