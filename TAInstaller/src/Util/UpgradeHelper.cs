/*
 * Finds out whether a newer agent installer is published. GeneratePelroRaURL picks a release
 * channel from the agent's registry server value. GetLatestTMMSIDownloadURL downloads the signed
 * configuration from that channel, verifies it and caches the installer URL. GetFallbackCatalog
 * reads the version and content hash from the headers served for that URL, and CheckForTMUpdate
 * compares that version with the installed one. Results live in static fields, so the first
 * successful lookup serves later calls.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using TAInstaller.Helpers;
using VersionCatalogLib;

namespace TAInstaller.Util
{
    internal class UpgradeHelper
    {
        public const string PelroRaConfig = "PelroraConfigV2.json";
        /// <summary>
        /// Set as a side effect by either signature check. GetLatestTMMSIDownloadURL parses it
        /// right after CheckSignedStringV2, so the check must run first.
        /// </summary>
        private static string jsonPelroRaConfigWithoutSignature = null;

        private static string _tmRegistryLocation
        {
            get
            {
                return "SOFTWARE\\\\MellaDor\\\\IXVEVO Touchpoint Manager\\\\Agent";
            }
        }
        /// <summary>
        /// The first read triggers the download. If that leaves the URL null (no response or an
        /// empty payload), each later read downloads again. Exceptions from the download propagate
        /// to the reader.
        /// </summary>
        public static string LatestURL { get { if (_latestMsiUrl == null) { GetLatestTMMSIDownloadURL(); } return _latestMsiUrl; } }

        private static string CACHED_PELRORA_PATH = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, PelroRaConfig);

        public static ApplicationCatalog _catalog = null;
                
        public static string _latestMsiUrl = null;

        /* Determine if there's a newer version available on the update servers.  This does not do the update.  
        */
        public static bool CheckForTMUpdate(System.Version CurrentTMVersion)
        {
            // Returns true only for a strictly newer version. Example: published 2.1.0 against
            // installed 2.0.5 gives CompareTo 1 and true, and equal versions give 0 and false. Any
            // failure, including the download triggered by the log line or an unparsable version
            // header, gives false. The published version is also stored in
            // VersionManager.LatestMSIVersion.
            try
            {
                Log.Info("Checking for a new TM version in {0}", LatestURL);
                ApplicationCatalog catalog = GetFallbackCatalog();

                if (catalog == null)
                {
                    return false;
                }
                VersionManager.LatestMSIVersion = new System.Version(catalog?.AppVersion);
                return VersionManager.LatestMSIVersion.CompareTo(CurrentTMVersion) > 0;
            }
            catch (Exception exc)
            {
                Log.Error("Problem checking for a new TM version {0}.", exc.Message);
                return false;
            }
        }


        /// <summary>
        /// Returns the TMUpdateFallbackFlag value from the verified payload, or 0 when there is no
        /// response. Errors are logged and rethrown. On a supported OS, per
        /// OperatingSystemInfoHelper, the TMLatestMsiV2URL key is used, and otherwise
        /// TMLatestMsiURL.
        /// </summary>
        public static int GetLatestTMMSIDownloadURL()
        {
            string jsonString = string.Empty;
            WebResponse response = null;
            int updateFallbackFlag = 0;

            try
            {
                // Path.Combine joins the URL parts with the platform separator, e.g.
                // ".../tm-client/" + "V2" gives "...tm-client/V2\PelroraConfigV2.json".
                response = DownloadManager.DownloadPelroRaConfig(Path.Combine(GeneratePelroRaURL(), "V2", PelroRaConfig), "GET");
                if (response != null)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        jsonString = reader.ReadToEnd();
                    }

                    // A failed signature throws before any value is read, so _latestMsiUrl keeps
                    // whatever value it had.
                    if (!CheckSignedStringV2(jsonString))
                    {
                        throw new Exception("Version Catalog signed error.");
                    }
                    if (!string.IsNullOrEmpty(jsonPelroRaConfigWithoutSignature))
                    {
                        
                        JObject versionLanding = JObject.Parse(jsonPelroRaConfigWithoutSignature);
                        if (OperatingSystemInfoHelper.IsOSSupported(out _))
                        {
                            _latestMsiUrl =  (string)versionLanding["TMLatestMsiV2URL"];
                        }
                        else
                        {
                            _latestMsiUrl = (string)versionLanding["TMLatestMsiURL"];
                        }
                        // A missing key yields a null token, which Convert.ToInt32 turns into 0.
                        updateFallbackFlag = Convert.ToInt32(versionLanding["TMUpdateFallbackFlag"]);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error("Problem getting latest TM MSI URL {0}.", exc.Message);
                throw exc;
            }
            return updateFallbackFlag;
        }


        /// <summary>
        /// Built once and then cached. The version header defaults to "0.0" when absent, while the
        /// hash header may be null. If no headers come back, the cache stays null and the next call
        /// asks again. Reading LatestURL here may itself trigger the configuration download.
        /// </summary>
        internal static ApplicationCatalog GetFallbackCatalog()
        {
            if (_catalog == null)
            {
                ApplicationCatalog fallbackCatalog = null;
                WebHeaderCollection headers = DownloadManager.CheckTMnstallerLatestVersion(LatestURL);
                if (headers != null)
                {
                    string tmFallbackVersion = headers[TAInstaller.Helpers.MetaStoreHelper.CloudMetaName("version")] ?? "0.0";
                    string tmFallbackHashContent = headers[TAInstaller.Helpers.MetaStoreHelper.CloudMetaName("contenthash")];
                    fallbackCatalog = new ApplicationCatalog() { AppName = "TM-Client", AppVersion = tmFallbackVersion, Sha256Hash = tmFallbackHashContent };
                }
                _catalog = fallbackCatalog;
            }
            return _catalog;
        }

        /// <summary>
        /// Channels are checked in this order: a dev marker maps to master, then staging markers to
        /// staging, then the pentest marker to master. Anything else, including an empty or missing
        /// value, maps to production. Example: a server value containing "eustaging" gives base +
        /// "staging/" + "microsoft/tm-client/". is_tai swaps that last part for the installer path.
        /// </summary>
        public static string GeneratePelroRaURL(bool is_tai = false)
        {
            try
            {
                string stagedTMUrl = RegistryUtils.ReadValue(Registry.LocalMachine, _tmRegistryLocation, "Server");
                string pelroraurl = "https://downloads.daas.example/";

                if (!string.IsNullOrEmpty(stagedTMUrl))
                {
                    if (stagedTMUrl.Contains("usdevms") || stagedTMUrl.Contains("eudevms") || stagedTMUrl.Contains("usdev") || stagedTMUrl.Contains("eudev"))
                    {
                        pelroraurl = pelroraurl + "master/";
                    }
                    else if (stagedTMUrl.Contains("usstagingms") || stagedTMUrl.Contains("eustagingms") || stagedTMUrl.Contains("usstaging") || stagedTMUrl.Contains("eustaging"))
                    {
                        pelroraurl = pelroraurl + "staging/";
                    }
                    else if (stagedTMUrl.Contains("uspentestms"))
                    {
                        pelroraurl = pelroraurl + "master/";
                    }
                    else if (stagedTMUrl.Contains("daas.example") || stagedTMUrl.Contains("eu.daas.example"))
                    {
                        pelroraurl = pelroraurl + "production/";
                    }
                    else
                    {
                        pelroraurl = pelroraurl + "production/";
                    }
                }
                else
                {
                    pelroraurl = pelroraurl + "production/";
                }

                if (is_tai)
                {
                    pelroraurl = pelroraurl + "microsoft/ta-installer/";
                }
                else
                {
                    pelroraurl = pelroraurl + "microsoft/tm-client/";
                }

                return pelroraurl;
            }
            catch (Exception exc)
            {
                Log.Error("Problem to Generate PelroRaConfigURL : {0}", exc.Message);
                throw exc;
            }
        }

        /// <summary>
        /// Expects a JSON object with Payload and Signature properties; a missing property throws.
        /// The payload is re-serialized without indentation, and that compact text is what the
        /// signature is checked against, so the signed content must match that exact form.
        /// </summary>
        private static Boolean CheckSignedStringV2(string signedConfig)
        {
            JObject signedConfigJson = JObject.Parse(signedConfig);

            //Signature verification for downloaded catalog 
            jsonPelroRaConfigWithoutSignature = signedConfigJson["Payload"].ToString(Formatting.None);
            string signature = signedConfigJson["Signature"].ToString();

            SignatureProvider sigVerifier = new SignatureProvider(string.Empty, Constants.DAASCLIENT_PUBLIC_KEY)
            {
                Signature = signature,
                Content = jsonPelroRaConfigWithoutSignature
            };

            return sigVerifier.CheckSignature();
        }

        /// <summary>
        /// Older format: the signature is the text after the last line break and the content is
        /// everything before it. Example: "{...}\r\nSIG" gives signature "SIG" and content "{...}",
        /// and with only "\n" separators the last "\n" is used. A string with no line break at all
        /// makes Remove(-1) throw.
        /// </summary>
        public static Boolean CheckSignedString(string signedString)
        {
            string signature = string.Empty;

            if (signedString.LastIndexOf("\r\n") > 0)
            {
                signature = signedString.Substring(signedString.LastIndexOf("\r\n") + 2);
                jsonPelroRaConfigWithoutSignature = signedString.Remove(signedString.LastIndexOf("\r\n"));
            }
            else
            {
                signature = signedString.Substring(signedString.LastIndexOf("\n") + 1);
                jsonPelroRaConfigWithoutSignature = signedString.Remove(signedString.LastIndexOf("\n"));
            }

            SignatureProvider sigVerifier = new SignatureProvider(string.Empty, Constants.DAASCLIENT_PUBLIC_KEY)
            {
                Signature = signature,
                Content = jsonPelroRaConfigWithoutSignature
            };

            return sigVerifier.CheckSignature();
        }
    }
}
