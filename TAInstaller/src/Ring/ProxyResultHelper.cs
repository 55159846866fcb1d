using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonHelperLibrary.Utils;
using Newtonsoft.Json;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Ring
{
    internal class ProxyResultHelper : IProxyResultHelper
    {
        /// <summary>
        /// Builds a list from all given paths. A null array yields an empty list, and paths that
        /// give no result are skipped.
        /// </summary>
        public List<ApplicationInstallResult> GetApplicationInstallResults(params string[] paths)
        {
            var results = new List<ApplicationInstallResult>();

            try
            {
                ApplicationInstallResult appInstallResult = null;
                foreach (var path in paths ?? Enumerable.Empty<string>())
                {
                    appInstallResult = GetApplicationInstallResult(path);
                    if (appInstallResult != null)
                        results.Add(appInstallResult);
                }
            }
            catch (Exception ex)
            {
                // An exception here stops the loop. Results collected before it are still
                // returned.
                Log.Error("Error ApplicationInstallSaver::GetApplicationInstallResults().\nException : " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Reads a Base64-encoded JSON file and returns the parsed result. Returns null when the
        /// file is empty, when decoding gives nothing, or when anything throws.
        /// </summary>
        public ApplicationInstallResult GetApplicationInstallResult(string path)
        {
            ApplicationInstallResult appInstallResult = null;

            try
            {
                var fileSys = new FileSystemUtils(path);
                Log.Info($"Is file available at path '{fileSys?.FileInfo}' :: '{Convert.ToBoolean(fileSys?.FileInfo?.Exists)}'");

                // Reads with permission handling. An empty or missing file leaves the result null
                // and only logs a warning.
                var encodedData = fileSys.ReadToEndWithPermission();
                if (!string.IsNullOrEmpty(encodedData))
                {
                    //Decoding Content.
                    var decodedData = CryptoUtils.Base64Decode(encodedData);

                    if (!string.IsNullOrEmpty(decodedData))
                    {
                        Log.Info("Get ApplicationInstallResult from '" + fileSys.FileInfo.Name + "'");
                        //Get Content of file.
                        appInstallResult = JsonConvert.DeserializeObject<ApplicationInstallResult>(decodedData);
                        Log.Info($"Data successfully deserialize for {fileSys.FileInfo.Name} status :: {Convert.ToBoolean(appInstallResult != null)}");
                    }
                    else
                        Log.Warning("No decoded data found at path '" + fileSys?.FileInfo?.FullName + "'");
                }
                else
                    Log.Warning("No encoded data found at path '" + fileSys?.FileInfo?.FullName + "'");
            }
            catch (Exception ex)
            {
                Log.Error("Unable to get Result at path '" + path + "'.Exception : " + ex.Message);
            }

            return appInstallResult;
        }

        /// <summary>
        /// Read the eclipse file having cached hash of the last policy values and compare with the each new event hash value.
        /// If the event's hash and the cached hash does not match, we tend to process the result. If the hash of the result is same as the cached hash, then we skip the processing of the results.
        /// </summary>
        public void VerifyPelroRaDataHash(ref RingPolicyOutput policyOutput, bool bProxyoutput)
        {
            EncodedData encodedDataObj = null;
            encodedDataObj = EncodedData.GetInstance();
            PelroRaHashDataClass PelroRaHashObj = null;
            PelroRaHashObj = PelroRaHashDataClass.GetInstance();

            //holds result json configuration file path
            var hashResultFilePath = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "PelroraHashContent.json");
            var hashFile = new FileSystemUtils(hashResultFilePath);
            // True when there is no cache file. In that case hashes are computed and saved, but
            // nothing is removed.
            var isfresh = false;//flag to skip cache if cache if fresh for all type

            //if cache file is present, then cache is there for hashvalue, hence read into object
            if (hashFile.FileInfo.Exists)
            {
                var content = hashFile.ReadToEnd();
                try
                {
                    PelroRaHashObj = JsonConvert.DeserializeObject<PelroRaHashDataClass>(content);
                }
                catch (Exception ex)
                {
                    Log.Info($"An error occurred during deserialization . Message: {ex}");
                    // If the cache cannot be parsed, the method returns without filtering and
                    // without rewriting the file. Every later run hits the same content until the
                    // file changes.
                    return;
                }
            }
            else
            {
                Log.Info("VerifyPelroRaDataHash::Not removing any entry, no cache found.");
                isfresh = true;
            }

            try
            {
                //Note copy is made before coninue work to not change the number of appInfo under iteration
                var applist = new List<ApplicationInstallResult>();
                // Removals go to this copy while the loops below enumerate policyOutput.appInfo.
                // Removing from the list under enumeration would throw on the next MoveNext.
                applist.AddRange(policyOutput.appInfo.Select((a) => a));

                if (bProxyoutput)
                {
                    //TM - Client, TA - Client, TAI Client -> Only Proxy outputs ,for all proxy output except NullProxy output all app with failure status is filtered and then execusted one ny one
                    foreach (var appResult in policyOutput.appInfo.Where((appResult => ((((appResult.Policy != PolicyEnum.Nullpolicy) && (appResult.Policy != PolicyEnum.VersionNonRing))) && (appResult.ActionStatus != ActionStatusEnum.Failure)))))
                    {

                        bool isEqual = false;
                        // Only these three app names are compared against the cache. Any other
                        // name keeps isEqual false and is never removed.
                        switch (appResult.AppName)
                        {
                            // If proxy output
                            case "TM-Client":
                                //Hash of proxy output which has to be reported as part of success
                                encodedDataObj.inputTMProxyDataHashEncodeData = GetHashEncodedData(appResult);
                                //Comparing with PelroRa cached value, if matches skip proessing further
                                isEqual = encodedDataObj.inputTMProxyDataHashEncodeData == PelroRaHashObj.TMProxy;
                                break;
                            case "TA-Client":
                                //Hash of proxy output which has to be reported as part of success
                                encodedDataObj.inputTACProxyDataHashEncodeData = GetHashEncodedData(appResult);
                                //Comparing with PelroRa cached value, if matches skip proessing further
                                isEqual = encodedDataObj.inputTACProxyDataHashEncodeData == PelroRaHashObj.TACProxy;
                                break;
                            case "HPInsightsUpdater":
                                //Hash of proxy output which has to be reported as part of success
                                encodedDataObj.inputTAIProxyDataHashEncodeData = GetHashEncodedData(appResult);
                                //Comparing with PelroRa cached value, if matches skip proessing further
                                isEqual = encodedDataObj.inputTAIProxyDataHashEncodeData == PelroRaHashObj.TAIProxy;
                                break;
                            default:
                                break;
                        }

                        // A result is dropped only when a cache file was read and the new hash
                        // equals the cached one. On a first run (no cache file) every result is
                        // kept, even though the hashes are still computed and written out below.
                        if (!isfresh && isEqual)
                        {
                            Log.Info($"Removing entry for `{appResult.AppName}`:`{appResult.Policy}`"); // To be shown in Pelrora log
                            applist.Remove(appResult);
                        }
                    }
                }
                else              // If ring Result
                {
                    // For other than nullProxy and version non-ring output, all app with failure status is filtered and then execusted one ny one
                    foreach (var appResult in policyOutput.appInfo.Where((appResult => ((((appResult.Policy == PolicyEnum.Nullpolicy) || (appResult.Policy == PolicyEnum.VersionNonRing))) && (appResult.ActionStatus != ActionStatusEnum.Failure)))))
                    {

                        bool isResultEqual = false;

                        if (appResult.AppName == "TM-Client")     //TM-Client
                        {
                            if (appResult.Policy == PolicyEnum.VersionNonRing)
                            {
                                // Set only when the Completed-or-null hash matched. The Initiated
                                // check below ORs it in, so a matched completion also drops an
                                // Initiated entry that would otherwise differ.
                                var skipMatchResultHash = false;//flag to check if hash successfully matched, so avoid setting SkipMatchResultHash to fasle in other case
                                // A null Action is treated the same as Completed.
                                if (appResult.Action == ActionEnum.Completed || appResult.Action == null)
                                {
                                    encodedDataObj.TMNonRingCSorFHashEncodeData = GetHashEncodedData(appResult);
                                    //(For media 7.x and 8.x)If public CCs and none failed file exists, then heartbeat event has to be skipped even for refresh event, if hash for Heartbeat matches
                                    if (!appResult.RefreshEvent && encodedDataObj.TMNonRingCSorFHashEncodeData == PelroRaHashObj.TMCSorFNonRing)
                                    {
                                        isResultEqual = true;
                                        skipMatchResultHash = true;
                                    }
                                }
                                if (appResult.Action == ActionEnum.Initiated)
                                {
                                    encodedDataObj.TMNonRingISHashEncodeData = GetHashEncodedData(appResult);
                                    // Whichever branch runs last decides isResultEqual. An
                                    // Initiated result can be dropped either by its own hash or by
                                    // the flag above.
                                    isResultEqual = encodedDataObj.TMNonRingISHashEncodeData == PelroRaHashObj.TMISNonRing || skipMatchResultHash;
                                }
                            }
                            else//TM client - Ring scenario
                            {
                                if (appResult.Action == ActionEnum.Initiated)
                                {
                                    encodedDataObj.TMRingISHashEncodeData = GetHashEncodedData(appResult);
                                    isResultEqual = encodedDataObj.TMRingISHashEncodeData == PelroRaHashObj.TMISRing;
                                }
                                if (appResult.Action == ActionEnum.Completed || appResult.Action == null)
                                {
                                    encodedDataObj.TMRingCSorFHashEncodeData = GetHashEncodedData(appResult);
                                    // A refresh event is never dropped in the ring scenario, even
                                    // when its hash matches the cache.
                                    isResultEqual = !appResult.RefreshEvent && encodedDataObj.TMRingCSorFHashEncodeData == PelroRaHashObj.TMCSorFRing;
                                }
                            }
                        }
                        else if (appResult.AppName == "TA-Client")   //TA-Client
                        {
                            if (appResult.Policy == PolicyEnum.VersionNonRing)
                            {
                                var skipMatchResultHash = false;//flag to check if hash successfully matched, so avoid setting SkipMatchResultHash to fasle in other case
                                if (appResult.Action == ActionEnum.Completed || appResult.Action == null)
                                {
                                    encodedDataObj.TANonRingCSorFHashEncodeData = GetHashEncodedData(appResult);
                                    //(For media 7.x and 8.x)If public CCs and none failed file exists, then heartbeat event has to be skipped even for refresh event, if hash for Heartbeat matches
                                    if (!appResult.RefreshEvent && encodedDataObj.TANonRingCSorFHashEncodeData == PelroRaHashObj.TACSorFNonRing)
                                    {
                                        isResultEqual = true;
                                        skipMatchResultHash = true;
                                    }
                                }
                                if (appResult.Action == ActionEnum.Initiated)
                                {
                                    encodedDataObj.TANonRingISHashEncodeData = GetHashEncodedData(appResult);
                                    isResultEqual = encodedDataObj.TANonRingISHashEncodeData == PelroRaHashObj.TAISNonRing || skipMatchResultHash;
                                }
                            }
                            else//TA client - Ring scenario
                            {
                                if (appResult.Action == ActionEnum.Initiated)
                                {
                                    encodedDataObj.TARingISHashEncodeData = GetHashEncodedData(appResult);
                                    isResultEqual = encodedDataObj.TARingISHashEncodeData == PelroRaHashObj.TAISRing;
                                }
                                if (appResult.Action == ActionEnum.Completed || appResult.Action == null)
                                {
                                    encodedDataObj.TARingCSorFHashEncodeData = GetHashEncodedData(appResult);
                                    isResultEqual = !appResult.RefreshEvent && encodedDataObj.TARingCSorFHashEncodeData == PelroRaHashObj.TACSorFRing;
                                }
                            }
                        }
                        else if (appResult.AppName == "Plugin-Package")   //Plugin-Package
                        {
                            if (appResult.Policy == PolicyEnum.VersionNonRing)
                            {
                                var skipMatchResultHash = false;//flag to check if hash successfully matched, so avoid setting SkipMatchResultHash to fasle in other case
                                if (appResult.Action == ActionEnum.Completed || appResult.Action == null)
                                {
                                    encodedDataObj.PluginPkgNonRingCSorFHashEncodeData = GetHashEncodedData(appResult);
                                    //(For media 7.x and 8.x)If public CCs and none failed file exists, then heartbeat event has to be skipped even for refresh event, if hash for Heartbeat matches
                                    if (!appResult.RefreshEvent && encodedDataObj.PluginPkgNonRingCSorFHashEncodeData == PelroRaHashObj.PluginPkgSorFNonRing)
                                    {
                                        isResultEqual = true;
                                        skipMatchResultHash = true;
                                    }

                                }
                                if (appResult.Action == ActionEnum.Initiated)
                                {
                                    encodedDataObj.PluginPkgNonRingISHashEncodeData = GetHashEncodedData(appResult);
                                    isResultEqual = encodedDataObj.PluginPkgNonRingISHashEncodeData == PelroRaHashObj.PluginPkgISNonRing || skipMatchResultHash;
                                }
                            }
                            else//Plugin Pakc Ring scenario
                            {
                                if (appResult.Action == ActionEnum.Initiated)
                                {
                                    encodedDataObj.PluginPkgRingISHashEncodeData = GetHashEncodedData(appResult);
                                    isResultEqual = encodedDataObj.PluginPkgRingISHashEncodeData == PelroRaHashObj.PluginPkgISRing;
                                }
                                if (appResult.Action == ActionEnum.Completed || appResult.Action == null)
                                {
                                    encodedDataObj.PluginPkgRingCSorFHashEncodeData = GetHashEncodedData(appResult);
                                    isResultEqual = !appResult.RefreshEvent && encodedDataObj.PluginPkgRingCSorFHashEncodeData == PelroRaHashObj.PluginPkgSorFRing;
                                }
                            }
                        }
                        else
                        {
                            // Every app name not matched above shares the single TAI slot. If
                            // several such results arrive, the last one processed sets the value
                            // that gets cached.
                            encodedDataObj.inputTAIDataHashEncodeData = GetHashEncodedData(appResult);
                            isResultEqual = encodedDataObj.inputTAIDataHashEncodeData == PelroRaHashObj.TAI;
                        }

                        // Same rule as the proxy branch: with no cache file nothing is removed.
                        // This keeps the first report after the cache is created complete.
                        if (!isfresh && isResultEqual)
                        {
                            Log.Info($"Removing entry for `{appResult?.AppName}` : `{appResult.Policy}`"); // To be shown in Pelrora log
                            applist.Remove(appResult);
                        }
                    }
                }
                //Note number of app has been reducedd
                policyOutput.appInfo = applist;
                // The cache is refilled from the hashes computed in this run. In proxy mode only
                // the three proxy fields are overwritten, and in ring mode only the ring and
                // non-ring fields, so the other group keeps its value from the loaded cache.
                FillPelroRaHash(ref PelroRaHashObj, ref encodedDataObj, bProxyoutput);
                // Writes the cache only after policyOutput.appInfo has been replaced. The next run
                // compares against exactly the hashes of this run's results.
                hashFile.WriteAllText(JsonConvert.SerializeObject(PelroRaHashObj));
            }
            catch (Exception ex)
            {
                Log.Error("Ringpolicyoutput is emprty or Exception occured while creating/updating file PelroraHashContent.json.\nException : " + ex.Message);
                Log.Warning("Saving updated Hash Encoded Data at in the file PelroraHashContent.json");
                // On any failure the loaded cache is discarded and a fresh instance is filled, so
                // fields of the other mode lose their cached value.
                PelroRaHashObj = PelroRaHashDataClass.GetInstance();
                FillPelroRaHash(ref PelroRaHashObj, ref encodedDataObj, bProxyoutput);
                hashFile.WriteAllText(JsonConvert.SerializeObject(PelroRaHashObj));
            }
        }

        /// <summary>
        /// Hashes the result's GetHashCode value, as decimal text, then Base64-encodes it. For a
        /// null result, Base64 of the empty string is returned. If an exception occurs before
        /// encoding, the empty string is returned. The cache comparison therefore only matches when
        /// GetHashCode gives the same value for equal content across runs.
        /// </summary>
        private static string GetHashEncodedData(ApplicationInstallResult appResult)
        {
            string hashData = string.Empty;
            try
            {
                if (appResult != null)
                {
                    hashData = Convert.ToString(appResult.GetHashCode());
                }
                // Runs even when appResult is null, so a null result still gets an encoded value,
                // not an empty one.
                hashData = CryptoUtils.Base64Encode(hashData);
            }
            catch
            {
                Log.Error("Error while generating hashcode for '" + appResult?.AppName + "'");
            }
            return hashData;
        }

        /// <summary>
        /// Fills the Hashes of the results to the object which will be cached in the eclipse file.
        /// </summary>
        public void FillPelroRaHash(ref PelroRaHashDataClass pelroRaHashObj, ref EncodedData encodedDataObj, bool bProxyoutput)
        {
            if (bProxyoutput)
            {
                pelroRaHashObj.TAIProxy = encodedDataObj.inputTAIProxyDataHashEncodeData;
                pelroRaHashObj.TACProxy = encodedDataObj.inputTACProxyDataHashEncodeData;
                pelroRaHashObj.TMProxy = encodedDataObj.inputTMProxyDataHashEncodeData;
            }
            else
            {
                pelroRaHashObj.TMISRing = encodedDataObj.TMRingISHashEncodeData;
                pelroRaHashObj.TAISRing = encodedDataObj.TARingISHashEncodeData;
                pelroRaHashObj.TMCSorFRing = encodedDataObj.TMRingCSorFHashEncodeData;
                pelroRaHashObj.TACSorFRing = encodedDataObj.TARingCSorFHashEncodeData;
                pelroRaHashObj.TMISNonRing = encodedDataObj.TMNonRingISHashEncodeData;
                pelroRaHashObj.TAISNonRing = encodedDataObj.TANonRingISHashEncodeData;
                pelroRaHashObj.TMCSorFNonRing = encodedDataObj.TMNonRingCSorFHashEncodeData;
                pelroRaHashObj.TACSorFNonRing = encodedDataObj.TANonRingCSorFHashEncodeData;
                pelroRaHashObj.TAI = encodedDataObj.inputTAIDataHashEncodeData;
                pelroRaHashObj.PluginPkgISRing = encodedDataObj.PluginPkgRingISHashEncodeData;
                pelroRaHashObj.PluginPkgSorFRing = encodedDataObj.PluginPkgRingCSorFHashEncodeData;
                pelroRaHashObj.PluginPkgSorFNonRing = encodedDataObj.PluginPkgNonRingCSorFHashEncodeData;
                pelroRaHashObj.PluginPkgISNonRing = encodedDataObj.PluginPkgNonRingISHashEncodeData;
            }
        }
    }
}
