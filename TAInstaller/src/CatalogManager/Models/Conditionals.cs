/*
 * Decides which catalog files a device should get by reading one live value from the machine and
 * matching it against allow and deny lists. ValidateCondition calls GetActualValue, which
 * subclasses override to read drivers, services, WMI or entitlements. It then uses the top-level
 * Whitelist and Blacklist when both exist and at least one has entries, or else checks each Map
 * entry's own lists. IsMatchCondition cleans the expected strings and dispatches on the runtime
 * type of the value to an IsMatch overload. Matching errors are logged and written to the event
 * log instead of thrown, so a bad entry yields fewer files rather than stopping validation.
 */
namespace TAInstaller.CatalogManager.Models
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using TAInstaller.Interfaces;
    using TAInstaller.Util;

    public class Conditionals : IConditionValidator
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public List<string> Whitelist { get; set; }
        public List<string> Blacklist { get; set; }
        public List<MapCondition> Map { get; set; }
        
        /// <summary>
        /// Collects any JSON properties without a matching member, so unknown catalog fields are
        /// kept through deserialization.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }


        /// <summary>
        /// True only when both top-level lists are non-null and at least one has an entry. For
        /// example, Whitelist ["*"] with an empty Blacklist gives true, while a null Blacklist
        /// gives false even if Whitelist has entries.
        /// </summary>
        [JsonIgnore]
        public bool IsCommonConditionAvilable
        {
            get
            {
                if (Blacklist == null || Whitelist == null) return false;

                if (Blacklist.ToList().Count == 0 && Whitelist.ToList().Count == 0) return false;

                return true;
            }
        }
        /// <summary>
        /// The returned set holds MainFileName values of Map entries to download, and an empty set
        /// means nothing qualifies.
        /// </summary>
        public virtual HashSet<string> ValidateCondition()
        {
            object currentDataToCheck = GetActualValue();

            if (IsCommonConditionAvilable)
                return ValidateCommonCondition(currentDataToCheck);

            return ValidateMapCondition(currentDataToCheck);

        }

        /// <summary>
        /// The base returns null, which makes both validation paths return an empty set; subclasses
        /// override this to read the device.
        /// </summary>
        public virtual object GetActualValue()
        {
            return null;
        }

        /// <summary>
        /// Deny wins over allow: a Blacklist match returns no files even if Whitelist also matches.
        /// A Whitelist match selects every Map entry's MainFileName at once, not entry by entry.
        /// </summary>
        private HashSet<string> ValidateCommonCondition(object currentDataToCheck)
        {
            if (currentDataToCheck is ICollection<string>)
            {
                try
                {
                    Log.Debug($"Inside ValidateCondition for {this.Name}: Current data: {string.Join(",", (currentDataToCheck as ICollection<string>))}");
                }
                catch (Exception)
                {
                    Log.Debug($"Inside ValidateCondition for {this.Name}: Current data: {string.Join(",", currentDataToCheck ?? "Empty/Null")}");
                }
            }
            else
            { Log.Debug($"Inside ValidateCondition for {this.Name}: Current data: {string.Join(",", currentDataToCheck ?? "Empty/Null")}"); }

            HashSet<string> filesToDownload = new HashSet<string>();
            // A null reading means the value could not be read; the PSR event is reported only for
            // that one name before returning empty.
            if (currentDataToCheck == null)
            {
                if (Name == "UniquePlatformIDFeatureSupported")
                {
                    string description = $"Intel PSR not Supported On this Device. UniquePlatformIDFeatureSupported = {currentDataToCheck}";
                    Log.Debug(description);
                    EventLogUtils.WriteEntryInEvents(description, EventLogEntryType.Information, WindowsEventCodes.Intel_PSR_Not_Supported, "HPTADiag", EventLogEntryType.Error, "HPTAClient");
                }
                return new HashSet<string>();
            }

            // Parse errors from the IsMatch overloads, such as "abc" compared with an Int32, land
            // in the catch below and leave the set empty.
            try
            {
                if (IsMatchCondition(Blacklist, currentDataToCheck))
                    return filesToDownload;

                if (IsMatchCondition(Whitelist, currentDataToCheck))
                {
                    Map.ForEach(file =>
                    filesToDownload.Add(file.MainFileName));
                    return filesToDownload;
                }
                // Reached only when neither list matched, so for this name a missed Whitelist is
                // reported as unsupported and the set stays empty.
                if (Name == "UniquePlatformIDFeatureSupported" && !IsMatchCondition(Whitelist, currentDataToCheck))
                {
                    string description = $"Intel PSR not Supported On this Device. UniquePlatformIDFeatureSupported = {currentDataToCheck}";
                    Log.Debug(description);
                    EventLogUtils.WriteEntryInEvents(description, EventLogEntryType.Information, WindowsEventCodes.Intel_PSR_Not_Supported, "HPTADiag", EventLogEntryType.Error, "HPTAClient");
                }
            }
            catch (Exception ex)
            {
                string desc = $"Error in validating common condition for  {Name}. Reason: {ex.Message}";
                Log.Info(desc);
                EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.External_File_Validation_Error, "HPTADiag", EventLogEntryType.Error, "HPTAClient");
            }
            return filesToDownload;

        }

        /// <summary>
        /// Each Map entry is judged on its own lists, so one value can select several files. For
        /// example, value 5 with entry A (Whitelist ["3"]) and entry B (Whitelist ["7"]) selects
        /// only A, because Int32 values are compared as minimums.
        /// </summary>
        public HashSet<string> ValidateMapCondition(object currentDataToCheck)
        {
            Log.Debug($"Inside ValidateCondition for {this.Name}: Current data: {string.Join(",", currentDataToCheck)}");
            HashSet<string> filesToDownload = new HashSet<string>();
            if (currentDataToCheck == null)
            {
                if (Name == "UniquePlatformIDFeatureSupported")
                {
                    string description = $"Intel PSR not Supported On this Device. UniquePlatformIDFeatureSupported = {currentDataToCheck}";
                    Log.Debug(description);
                    EventLogUtils.WriteEntryInEvents(description, EventLogEntryType.Information, WindowsEventCodes.Intel_PSR_Not_Supported, "HPTADiag", EventLogEntryType.Error, "HPTAClient");
                }
                return new HashSet<string>();
            }
            // An exception in one entry is caught inside the loop, so the remaining entries are
            // still checked.
            foreach (var map in Map)
            {
                try
                {
                    // A blacklisted entry is skipped before its Whitelist is looked at, so deny
                    // wins per entry.
                    if (IsMatchCondition(map.Blacklist, currentDataToCheck)) continue;

                    if (IsMatchCondition(map.Whitelist, currentDataToCheck))
                    { filesToDownload.Add(map.MainFileName); }

                    // This runs for every entry whose Whitelist does not match, so the unsupported
                    // event can be written once per such entry.
                    if (Name == "UniquePlatformIDFeatureSupported" && !IsMatchCondition(map.Whitelist, currentDataToCheck))
                    {
                        string description = $"Intel PSR not Supported On this Device. UniquePlatformIDFeatureSupported = {currentDataToCheck}";
                        Log.Debug(description);
                        EventLogUtils.WriteEntryInEvents(description, EventLogEntryType.Information, WindowsEventCodes.Intel_PSR_Not_Supported, "HPTADiag", EventLogEntryType.Error, "HPTAClient");
                    }
                }
                catch (Exception ex)
                {
                    // StackFrame(1) names the method that called ValidateMapCondition, for the log
                    // text.
                    string desc = $"Error in validating condition for  {map.MainFileName}  from {(new StackFrame(1, true).GetMethod()).Name}" +
                        $". Reason: {ex.Message}";
                    Log.Info(desc);
                    EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.External_File_Validation_Error, "HPTADiag", EventLogEntryType.Error, "HPTAClient");
                }
            }
            return filesToDownload;
        }

        /// <summary>
        /// Returns false for a null list, a null value, or a list with no non-blank entries. A "*"
        /// anywhere in the list accepts any non-null value before type dispatch.
        /// </summary>
        private bool IsMatchCondition(List<string> expectedValues, object actualValues)
        {
            if (expectedValues == null || actualValues == null)
                return false;

            SanitizeExpectedValues(ref expectedValues);

            //Sanitization Failed or failed to find any condition values
            if (expectedValues.Count == 0) return false;

            //Accept All Value
            if (expectedValues.Contains("*"))
                return true;

            // Only these runtime types are matched; any other, such as Double or Int16, is logged
            // and counts as no match.
            switch (actualValues)
            {
                case List<string> l:
                    return IsMatch(expectedValues, l);
                case String s:
                    return IsMatch(expectedValues, s);
                case Version v:
                    return IsMatch(expectedValues, v);
                case Int32 i:
                    return IsMatch(expectedValues, i);
                case Int64 l:
                    return IsMatch(expectedValues, l);
                case Boolean b:
                    return IsMatch(expectedValues, b);
                case UInt32 ui:
                    return IsMatch(expectedValues, ui);
                case UInt16 us:
                    return IsMatch(expectedValues, us);
                case UInt64 ul:
                    return IsMatch(expectedValues, ul);
                default:
                    Log.Error($"Unsupported type {actualValues.GetType()}");
                    break;
            }
            return false;
        }

        /// <summary>
        /// RemoveAll edits the caller's list in place, so blank entries are dropped from the
        /// property itself. The trimmed copy replaces only the local reference through ref.
        /// </summary>
        private void SanitizeExpectedValues(ref List<string> expectedValues)
        {
            expectedValues?.RemoveAll(s => string.IsNullOrWhiteSpace(s));
            expectedValues = expectedValues?.Select(t => t.Trim()).ToList();
        }

        /// <summary>
        /// Matches when any actual item equals any expected entry, ignoring case.
        /// </summary>
        private bool IsMatch(List<string> expected, List<string> actual)
        {
            return actual.Any(data => expected.Select(x => x.ToString().ToLower()).Contains(data.ToLower()));
        }

        private bool IsMatch(List<string> expected, string actual)
        {
            return expected.Select(x => x.ToString().ToLower()).Contains(actual.ToLower());
        }

        /// <summary>
        /// Only the first expected entry is used, as a minimum. Expected ["10.0.2"] with actual
        /// 10.1 gives true, and with actual 10.0.1 gives false. Malformed text makes new Version
        /// throw, which the callers catch.
        /// </summary>
        private bool IsMatch(List<string> expected, Version actual)
        {
            string value = expected.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(value)) return false;
            Version expectedVersion = new Version(value);
            return actual >= expectedVersion;
        }

        /// <summary>
        /// Also a minimum on the first entry only: expected ["3"] matches 3 and 5 but not 2.
        /// </summary>
        private bool IsMatch(List<string> expected, Int32 actual)
        {
            string value = expected.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(value)) return false;
            Int32 expectedVersion = Convert.ToInt32(value);
            return actual >= expectedVersion;
        }

        private bool IsMatch(List<string> expected, Int64 actual)
        {
            string value = expected.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(value)) return false;
            Int64 expectedVersion = Convert.ToInt64(value);
            return actual >= expectedVersion;
        }

        /// <summary>
        /// Convert.ToBoolean accepts "true" or "false" in any case; other text throws.
        /// </summary>
        private bool IsMatch(List<string> expected, Boolean actual)
        {
            string value = expected.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(value)) return false;
            Boolean expectedValue = Convert.ToBoolean(value);
            return actual == expectedValue;
        }

        /// <summary>
        /// Unsigned types use exact equality, not a minimum: expected ["4"] matches only 4.
        /// </summary>
        private bool IsMatch(List<string> expected, UInt16 actual)
        {
            string value = expected.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(value)) return false;
            UInt16 expectedValue = Convert.ToUInt16(value);
            return actual == expectedValue;
        }

        private bool IsMatch(List<string> expected, UInt32 actual)
        {
            string value = expected.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(value)) return false;
            UInt32 expectedValue = Convert.ToUInt32(value);
            return actual == expectedValue;
        }

        private bool IsMatch(List<string> expected, UInt64 actual)
        {
            string value = expected.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(value)) return false;
            UInt64 expectedValue = Convert.ToUInt64(value);
            return actual == expectedValue;
        }
    }
}
