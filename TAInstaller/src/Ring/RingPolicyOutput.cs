/*
 * Defines two shared containers, each reached through a static getter and built by a private
 * constructor. RingPolicyOutput gathers ApplicationInstallResult entries under a class version.
 * PelroRaHashDataClass holds per-component string values serialized under their property names.
 */
#region

using Newtonsoft.Json;
using System.Collections.Generic;

#endregion


namespace TAInstaller.Ring
{
    /// <summary>
    /// ClassVersion starts at ACTIVE_POLICY_VERSION and can be overwritten; appInfo stays null
    /// until a list is assigned.
    /// </summary>
    class RingPolicyOutput
    {
        [JsonProperty("ClassVersion")]
        public string ClassVersion { get; set; } = ACTIVE_POLICY_VERSION;

        [JsonIgnore]
        private static RingPolicyOutput instance = null;
        internal const string ACTIVE_POLICY_VERSION = "1.8";
        [JsonProperty("appInfo")]
        public List<ApplicationInstallResult> appInfo;
        private RingPolicyOutput() { }

        public static RingPolicyOutput Getinstance()
        {
            if (instance == null)
            {
                instance = new RingPolicyOutput();
            }
            return instance;
        }

        /// <summary>
        /// Serializes only the appInfo list, not ClassVersion, and returns an empty string when the
        /// list is null or has no entries. Each entry is written through ApplicationInstallResult's
        /// own JSON attributes.
        /// </summary>
        public override string ToString()
        {
            if (this != null && this.appInfo != null && this.appInfo.Count > 0)
            {
                return JsonConvert.SerializeObject(this.appInfo, Newtonsoft.Json.Formatting.None);
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Every value is a string that defaults to null and is written as null if left unset. The
    /// private constructor leaves GetInstance as the way to obtain an instance.
    /// </summary>
    class PelroRaHashDataClass
    {
        [JsonIgnore]
        private static PelroRaHashDataClass instance = null;
        [JsonProperty("TACProxy")]
        public string TACProxy { get; set; }

        [JsonProperty("TAIProxy")]
        public string TAIProxy { get; set; }

        [JsonProperty("TMProxy")]
        public string TMProxy { get; set; }

        [JsonProperty("TMISRing")]
        public string TMISRing { get; set; }


        [JsonProperty("PluginPkgISRing")]
        public string PluginPkgISRing { get; set; }

        [JsonProperty("TAISRing")]
        public string TAISRing { get; set; }

        [JsonProperty("TMCSorFRing")]
        public string TMCSorFRing { get; set; }

        [JsonProperty("TACSorFRing")]
        public string TACSorFRing { get; set; }

        [JsonProperty("PluginPkgSorFRing")]
        public string PluginPkgSorFRing { get; set; }

        [JsonProperty("TMISNonRing")]
        public string TMISNonRing { get; set; }

        [JsonProperty("TAISNonRing")]
        public string TAISNonRing { get; set; }

        [JsonProperty("TMCSorFNonRing")]
        public string TMCSorFNonRing { get; set; }

        [JsonProperty("TACSorFNonRing")]
        public string TACSorFNonRing { get; set; }

        [JsonProperty("PluginPkgSorFNonRing")]
        public string PluginPkgSorFNonRing { get; set; }

        [JsonProperty("PluginPkgISNonRing")]
        public string PluginPkgISNonRing { get; set; }

        [JsonProperty("TAI")]
        public string TAI { get; set; }
        private PelroRaHashDataClass()
        { }

        public static PelroRaHashDataClass GetInstance()
        {
            if (instance == null)
            {
                instance = new PelroRaHashDataClass();
            }
            return instance;
        }
    }
}
