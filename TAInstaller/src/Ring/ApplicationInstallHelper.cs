/*
 * Stores an installer result record for proxy detection as Base64-encoded JSON at a shared path.
 * It also has helpers that flatten proxy lists into separator-joined strings and map a registry
 * policy number to a deployment method. Save casts the helper to ApplicationInstallResult and
 * compares it with the previously saved record, which it reads through Load from the same path. It
 * writes only when the policy is known and the ProxyOutputDecision instance reports some outcome.
 * The static _fileFullPath is shared by all instances and has to be set before Save or Load.
 * EncodedData is a lazily created single instance holding hash strings that it can dump as JSON.
 */
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using TAInstaller.Enums;
using TAInstaller.Model;
using TAInstaller.Util;
using Log = TAInstaller.Util.Log;
using RegistryUtils = TAInstaller.Util.RegistryUtils;

namespace TAInstaller.Ring
{
    class ApplicationInstallHelper
    {
        /// <summary>
        /// Shared by every instance; Save refuses to write while it is empty.
        /// </summary>
        protected static string _fileFullPath = string.Empty;

        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE read by GetDevicePolicyMethodValue; the value
        /// named below holds an integer.
        /// </summary>
        private const string _pelroRaVersionPolicyPath = @"SOFTWARE\Policies\MellaDor\DorviLor\GPO\PelroRaVersionPolicy";
        private const string _pelroRaVersionPolicyKey = "IsVersionPolicy";

        public const string _defaultCurrentValue = "None";
        public const string _proxyDirectConnection = "Direct";
        public const string _defaultPolicyValue = "NA";

        /// <summary>
        /// Runs its steps in a fixed order: update Operation, Policy and ActionStatus against the
        /// stored record, check whether saving is allowed, stamp the UTC time, serialize,
        /// Base64-encode, write. Each failure is logged and ends the call. Any exception, including
        /// a failed cast, is caught and logged, so callers never see one.
        /// </summary>
        public void Save()
        {
            try
            {
                if (!string.IsNullOrEmpty(_fileFullPath))
                {
                    // The double cast compiles for any instance but succeeds at run time only when
                    // this object really is an ApplicationInstallResult; otherwise the
                    // InvalidCastException goes to the catch below.
                    ApplicationInstallResult result = (ApplicationInstallResult)(object)this;

                    // Must run before CheckToSaveData because it can change Policy and
                    // ActionStatus, and before the write because it loads the previous record from
                    // the same file.
                    UpdateTAIOutput(result);

                    if ((result != null) && CheckToSaveData(result))
                    {
                        // The timestamp is set only on records that will be written, so a skipped
                        // save leaves DateTime as it was.
                        result.DateTime = DateTime.UtcNow;

                        string serializeData = JsonConvert.SerializeObject(result);

                        if (!string.IsNullOrEmpty(serializeData))
                        {
                            string encodeData = CryptoUtils.Base64Encode(serializeData);

                            if (!string.IsNullOrEmpty(encodeData))
                            {
                                FileSystemUtils fileSystemUtils = new FileSystemUtils(_fileFullPath);

                                bool isWriteSuccess = fileSystemUtils.WriteAllText(encodeData);
                                if (isWriteSuccess)
                                {
                                    Log.Info($"Successfully Saved Info at path '{_fileFullPath}'");
                                }
                                else
                                {
                                    Log.Warning($"Unable to write data at path '{_fileFullPath}'");
                                }
                            }
                            else
                            {
                                Log.Warning($"Unable to Encode data from path '{_fileFullPath}'");
                            }
                        }
                        else
                        {
                            Log.Warning($"Unable to Serialize data from path '{_fileFullPath}'");
                        }
                    }
                    else
                    {
                        Log.Info("Skip saving 'TAIProxyOutput.json'");
                    }
                }
                else
                {
                    Log.Warning($"File path cannot be '{_fileFullPath}'");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to Save data at path '{_fileFullPath}'.\nException : {ex}");
            }
        }

        /// <summary>
        /// Reverses Save: read the file, Base64-decode, deserialize. Returns null when the file is
        /// missing, empty, undecodable or not deserializable, or when an exception occurs; each
        /// case is logged.
        /// </summary>
        public ApplicationInstallResult Load()
        {
            ApplicationInstallResult installResult = null;

            try
            {
                FileSystemUtils fileSystemUtils = new FileSystemUtils(_fileFullPath);

                if (fileSystemUtils.FileInfo.Exists)
                {
                    string commitedData = fileSystemUtils.ReadToEndWithPermission();
                    if (!string.IsNullOrEmpty(commitedData))
                    {
                        string decodeData = CryptoUtils.Base64Decode(commitedData);

                        if (!string.IsNullOrEmpty(decodeData))
                        {
                            installResult = JsonConvert.DeserializeObject<ApplicationInstallResult>(decodeData);

                            if (installResult == null)
                            {
                                Log.Warning($"Unable to Deserialize data from '{_fileFullPath}'");
                            }
                            else
                            {
                                Log.Info($"Successfully Load data from '{_fileFullPath}'");
                            }
                        }
                        else
                        {
                            Log.Warning($"Unable to Decode data from path '{_fileFullPath}'");
                        }
                    }
                    else
                    {
                        Log.Warning($"Unable to Load data from path '{_fileFullPath}'");
                    }
                }
                else
                {
                    Log.Warning($"File not present at path '{_fileFullPath}'");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to Load data from path '{_fileFullPath}'.\nException : {ex}");
            }

            return installResult;
        }

        /// <summary>
        /// Keeps only entries whose trimmed ProxyType is in enabledType, joins their ListOfProxy
        /// lists in order, and turns the result into one string. Example: types {"PAC", ""} become
        /// {"PAC"}; entries PAC:[a,b] and Static:[c] give "a;b" with separator ";". If nothing
        /// matches, the empty list yields defaultValue. A null enabledType or a null ListOfProxy
        /// throws, and the empty catch then returns defaultValue.
        /// </summary>
        public string GetPolicyValue(List<ProxyList> data, string separator, string defaultValue, string[] enabledType)
        {
            try
            {
                if ((enabledType != null) && (enabledType.Length > 0))
                {
                    // Empty type names are dropped, so entries whose ProxyType is null or empty
                    // can never match.
                    enabledType = enabledType.Where(item => !string.IsNullOrEmpty(item)).ToArray();
                }

                if ((data != null) && (data.Count > 0))
                {
                    data = data.Where(item => enabledType.Contains(item?.ProxyType?.Trim())).ToList();

                    List<string> list = new List<string>();

                    foreach (var item in data.Select(item => item.ListOfProxy) ?? Enumerable.Empty<List<string>>())
                    {
                        list.AddRange(item);
                    }

                    return ConvertListToString(list, separator, defaultValue);
                }
            }
            catch { }

            return defaultValue;
        }

        /// <summary>
        /// Moves valueUsed to the front by swapping it with the first element, then joins the list.
        /// Example: [x,y,z] with valueUsed z becomes [z,y,x], giving "z,y,x" for separator ",". The
        /// caller's list is changed in place. If valueUsed is absent, IndexOf gives -1, indexing
        /// throws, and the empty catch returns defaultValue.
        /// </summary>
        public string GetCurrentValue(List<string> data, string valueUsed, string separator, string defaultValue)
        {
            try
            {
                if ((data != null) && (data.Count > 0))
                {
                    int currentIndex = data.IndexOf(valueUsed);
                    string temp = data[currentIndex];
                    data[currentIndex] = data[0];
                    data[0] = temp;

                    return ConvertListToString(data, separator, defaultValue);
                }
            }
            catch { }

            return defaultValue;
        }

        #region Private

        /// <summary>
        /// To Convert List data to String
        /// </summary>
        /// <param name="data">List of string</param>
        /// <param name="separator">Data separator string</param>
        /// <param name="defaultValue">Default value if data is unable to convert</param>
        /// <returns>the string data</returns>
        private string ConvertListToString(List<string> data, string separator, string defaultValue)
        {
            try
            {
                if ((data != null) && (data.Count > 0))
                {
                    // Remove deletes only the first null and changes the caller's list. When a
                    // null was found, the remaining items are joined as they are, so an empty
                    // string leaves two separators side by side. Otherwise empty items are
                    // skipped: ["a","","b"] with "," gives "a,b".
                    if (data.Remove(null))
                    {
                        return string.Join(separator, data);
                    }
                    else
                    {
                        StringBuilder stringBuilder = new StringBuilder();

                        foreach (var item in data)
                        {
                            if (!string.IsNullOrEmpty(item))
                            {
                                // A separator is added only once the builder already holds text,
                                // so the result never starts with one.
                                if (!string.IsNullOrEmpty(Convert.ToString(stringBuilder)))
                                {
                                    stringBuilder.Append(separator);
                                }

                                stringBuilder.Append(item);
                            }
                        }

                        // If every item was empty this returns an empty string, not defaultValue.
                        return Convert.ToString(stringBuilder);
                    }
                }
            }
            catch { }

            // Reached for null or empty input or when anything above throws.
            return defaultValue;
        }

        /// <summary>
        /// To check if TAIProxyOutput can be saved
        /// </summary>
        /// <param name="result">TAIProxyOutput data</param>
        /// <returns>true or false</returns>
        private bool CheckToSaveData(ApplicationInstallResult result)
        {
            if (result == null)
            {
                Log.Info("Unable to save TAIProxyOutput.json. ApplicationInstallResult :: NULL");
                return false;
            }

            // A record whose policy is None or Unknown is never written, whatever the outcome
            // flags say.
            if ((result.Policy == PolicyEnum.None) || (result.Policy == PolicyEnum.Unknown))
            {
                Log.Info($"Unable to save TAIProxyOutput.json. Actually Value '{result.Policy}'");
                return false;
            }

            // Any one of the three outcome flags permits the save. They come from the same
            // accessor that UpdateTAIOutput uses, so they reflect the values seen there.
            ProxyOutputDecision proxyOutputDecision = ProxyOutputDecision.GetProxyOpDecisionInstance();

            if (proxyOutputDecision.HadDirectWorked || proxyOutputDecision.HadNothingWorked || proxyOutputDecision.HadProxyWorked)
            {
                Log.Info("Successfully saved TAIProxyOutput.json.");
                return true;
            }
            else
            {
                Log.Info($"Unable to save TAIProxyOutput.json. Status :: {{'{proxyOutputDecision.HadDirectWorked}', '{proxyOutputDecision.HadNothingWorked}', '{proxyOutputDecision.HadProxyWorked}'}}");
            }

            return false;
        }

        /// <summary>
        /// Rewrites PolicyStatus, Operation, Policy and ActionStatus of the result by comparing
        /// this run's proxy flags with the previously saved record. As a side effect it copies the
        /// previous record's operation and proxy presence into the decision object's IsPrev flags.
        /// Without a previous record, only Added or Missing can be set, and only when direct or
        /// nothing worked.
        /// </summary>
        private void UpdateTAIOutput(ApplicationInstallResult currentResult)
        {
            bool isOpUpdated = false;

            ProxyOutputDecision proxyOutputDecision = ProxyOutputDecision.GetProxyOpDecisionInstance();

            if (currentResult != null)
            {
                switch (currentResult.ActionStatus)
                {
                    case ActionStatusEnum.Failure:
                        currentResult.PolicyStatus = PolicyStatus.NA;
                        break;

                    case ActionStatusEnum.Success:
                        {
                            // A successful action is marked Active only when the direct connection
                            // did not work; otherwise PolicyStatus keeps its incoming value.
                            if (!proxyOutputDecision.HadDirectWorked)
                            {
                                currentResult.PolicyStatus = PolicyStatus.Active;
                            }
                        }
                        break;
                }

                // Reads the prior record from _fileFullPath before Save overwrites it; null when
                // it is absent or unreadable.
                ApplicationInstallResult preInstallResult = Load();

                if (preInstallResult != null)
                {
                    proxyOutputDecision.IsPrevOperationAdded = (preInstallResult.Operation == Operation.Added);
                    proxyOutputDecision.IsPrevOperationMissing = (preInstallResult.Operation == Operation.Missing);
                    proxyOutputDecision.IsPrevOperationRemoved = (preInstallResult.Operation == Operation.Removed);
                    proxyOutputDecision.IsPrevOperationUpdated = (preInstallResult.Operation == Operation.Updated);
                    // Only the dynamic and static proxy policies count as a proxy that was present
                    // before.
                    proxyOutputDecision.IsPrevProxyPresent = (preInstallResult.Policy == PolicyEnum.ProxyDynamic || preInstallResult.Policy == PolicyEnum.ProxyStatic);

                    // Used only by the Updated branch below.
                    isOpUpdated = !preInstallResult.Equals(currentResult);

                    // Branches are tested in order and the first match wins; if none matches,
                    // Operation stays as it was. Example: a proxy present now that worked, with
                    // none before, gives Added. The same with a differing previous Added record
                    // gives Updated.
                    if (proxyOutputDecision.IsCurrentProxyPresent && proxyOutputDecision.HadProxyWorked && !proxyOutputDecision.IsPrevProxyPresent)
                    {
                        currentResult.Operation = Operation.Added;
                    }
                    else if (proxyOutputDecision.IsCurrentProxyPresent && proxyOutputDecision.HadProxyWorked && proxyOutputDecision.IsPrevOperationAdded && isOpUpdated)
                    {
                        currentResult.Operation = Operation.Updated;
                    }
                    else if (!proxyOutputDecision.IsCurrentProxyPresent && proxyOutputDecision.HadDirectWorked && proxyOutputDecision.IsPrevProxyPresent)
                    {
                        currentResult.Operation = Operation.Removed;
                        currentResult.Policy = preInstallResult.Policy;
                    }
                    else if (!proxyOutputDecision.IsCurrentProxyPresent && proxyOutputDecision.HadNothingWorked && proxyOutputDecision.IsPrevProxyPresent)
                    {
                        currentResult.Operation = Operation.Removed;
                        currentResult.Policy = preInstallResult.Policy;
                    }
                    else if (proxyOutputDecision.IsCurrentProxyPresent && (proxyOutputDecision.HadDirectWorked || proxyOutputDecision.HadNothingWorked))
                    {
                        currentResult.Operation = Operation.Added;
                        currentResult.Policy = PolicyEnum.Proxy;
                    }
                    else if (!proxyOutputDecision.IsCurrentProxyPresent && (proxyOutputDecision.HadDirectWorked || proxyOutputDecision.HadNothingWorked))
                    {
                        currentResult.Operation = Operation.Missing;
                        currentResult.Policy = PolicyEnum.Proxy;

                        if (proxyOutputDecision.HadDirectWorked)
                        {
                            currentResult.ActionStatus = ActionStatusEnum.Success;
                        }
                    }
                }
                else if (proxyOutputDecision.HadDirectWorked || proxyOutputDecision.HadNothingWorked)
                {
                    if (proxyOutputDecision.IsCurrentProxyPresent)
                    {
                        currentResult.Operation = Operation.Added;
                    }
                    else
                    {
                        currentResult.Operation = Operation.Missing;

                        if (proxyOutputDecision.HadDirectWorked)
                        {
                            currentResult.ActionStatus = ActionStatusEnum.Success;
                        }
                    }
                }

                // Applied last so that a failed content decompression overrides any Success set
                // above.
                if (!proxyOutputDecision.HadDecompressContentWorked)
                {
                    currentResult.ActionStatus = ActionStatusEnum.Failure;
                }
            }
        }

        /// <summary>
        /// Maps the registry integer by hundreds band: 0 or below gives None, 100–199 GPO, 200–299
        /// Registry, 300–399 Batch. Values 1–99, 400 and above, or an exception during the read
        /// fall through to Unknown. For example, 250 gives Registry and 50 gives Unknown.
        /// </summary>
        public static MethodEnum GetDevicePolicyMethodValue()
        {
            try
            {
                int IsVersionPolicy = RegistryUtils.ReadValue<int>(RegistryHive.LocalMachine, _pelroRaVersionPolicyPath, _pelroRaVersionPolicyKey);

                if (IsVersionPolicy <= 0)
                {
                    return MethodEnum.None;
                }
                else if ((IsVersionPolicy >= 100) && (IsVersionPolicy < 200))
                {
                    return MethodEnum.GPO;
                }
                else if ((IsVersionPolicy >= 200) && (IsVersionPolicy < 300))
                {
                    return MethodEnum.Registry;
                }
                else if ((IsVersionPolicy >= 300) && (IsVersionPolicy < 400))
                {
                    return MethodEnum.Batch;
                }
            }
            catch { }

            return MethodEnum.Unknown;
        }
        #endregion
    }

    /// <summary>
    /// Holds encoded hash strings for the input data sets and for the TM, TA and plugin package
    /// variants, grouped by Ring or NonRing and by IS or CSorF; all start empty.
    /// </summary>
    class EncodedData
    {
        private static EncodedData instance;

        public string inputTAIDataHashEncodeData = string.Empty;
        public string inputTMProxyDataHashEncodeData = string.Empty;
        public string inputTACProxyDataHashEncodeData = string.Empty;
        public string inputTAIProxyDataHashEncodeData = string.Empty;

        public string TMRingISHashEncodeData = string.Empty;
        public string TARingISHashEncodeData = string.Empty;
        public string PluginPkgRingISHashEncodeData = string.Empty;

        public string TMRingCSorFHashEncodeData = string.Empty;
        public string TARingCSorFHashEncodeData = string.Empty;
        public string PluginPkgRingCSorFHashEncodeData = string.Empty;

        public string TMNonRingISHashEncodeData = string.Empty;
        public string TANonRingISHashEncodeData = string.Empty;
        public string PluginPkgNonRingISHashEncodeData = string.Empty;

        public string TMNonRingCSorFHashEncodeData = string.Empty;
        public string TANonRingCSorFHashEncodeData = string.Empty;
        public string PluginPkgNonRingCSorFHashEncodeData = string.Empty;

        /// <summary>
        /// Creates the instance on the first call and returns the same one afterward, so all
        /// callers share these fields.
        /// </summary>
        public static EncodedData GetInstance()
        {
            if (instance == null)
            {
                instance = new EncodedData();
            }

            return instance;
        }

        /// <summary>
        /// Serializes the public fields as compact JSON; returns an empty string if serialization
        /// throws.
        /// </summary>
        public override string ToString()
        {
            if (this != null)
            {
                try
                {
                    return JsonConvert.SerializeObject(this, Formatting.None);
                }
                catch (Exception ex)
                {
                    Log.Error($"Error in {nameof(EncodedData)}::ToString(), {ex.Message}");
                }
            }

            return string.Empty;
        }
    }
}
