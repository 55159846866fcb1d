/*
 * Holds shared version-policy state for the TA, TM and plugin-package components, each type
 * exposing a lazily created static instance through GetInstance. The per-component output types
 * carry a policy status, current value, expiry date, version-policy flag and optional policy code.
 * Like CacheVersion, the policy code is left out of the JSON when null.
 */
#region

using Newtonsoft.Json;
using System;
using TAInstaller.Enums;

#endregion

namespace TAInstaller.Ring
{
    class VersionRingPolicy
    {
        private static VersionRingPolicy instance = null;

        [JsonProperty("TAVersion")]
        public string TAVersion { get; set; }

    

        [JsonProperty("TMVersion")]
        public string TMVersion { get; set; }

        /// <summary>
        /// Serialized under "IsVersionPoilcy" although it is an int, so the JSON carries a number
        /// rather than a boolean.
        /// </summary>
        [JsonProperty("IsVersionPoilcy")]
        public int VersionPoilcy { get; set; }

        public static VersionRingPolicy GetInstance()
        {
            if (instance == null)
            {
                instance = new VersionRingPolicy();
            }
            return instance;
        }
    }

    /// <summary>
    /// Unlike ApplicationInstallResult, TMPolicyStatus and TMVerExpDate carry no converter
    /// attributes, so the enum and the date use whatever formatting the serializer settings give.
    /// </summary>
    class TMVerNonVerOutput
    { 
        private static TMVerNonVerOutput instance = null;

        [JsonProperty("TMPolicyStatus")]
        public PolicyStatus TMPolicyStatus { get; set; }

        [JsonProperty("TMCurrentValue")]
        public string TMCurrentValue { get; set; }


        [JsonProperty("TMVerExpDate")]
        public DateTime? TMVerExpDate { get; set; }


        [JsonProperty("IsTMVersionPolicy")]
        public bool IsTMVersionPolicy { get; set; }

        [JsonProperty( "TMPolicyCode", NullValueHandling = NullValueHandling.Ignore)]
        public long? TMPolicyCode { get; set; }

        [JsonProperty("CacheVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string CacheVersion { get; set; }

        /// <summary>
        /// The constructor is public, so GetInstance returns a shared instance but does not stop
        /// other instances from being created.
        /// </summary>
        public static TMVerNonVerOutput GetInstance()
        {
            if (instance == null)
            {
                instance = new TMVerNonVerOutput();
            }
            return instance;
        }
    }

    /// <summary>
    /// Same layout as TMVerNonVerOutput for the plugin package, without CacheVersion.
    /// </summary>
    class PluginPkgVerNonVerOutput
    {
        private static PluginPkgVerNonVerOutput instance = null;

        [JsonProperty("PluginPkgPolicyStatus")]
        public PolicyStatus PluginPkgPolicyStatus { get; set; }

        [JsonProperty("PluginPkgCurrentValue")]
        public string PluginPkgCurrentValue { get; set; }


        [JsonProperty("PluginPkgVerExpDate")]
        public DateTime? PluginPkgVerExpDate { get; set; }


        [JsonProperty("IsPluginPkgVersionPolicy")]
        public bool IsPluginPkgVersionPolicy { get; set; }

        [JsonProperty("PluginPkgPolicyCode", NullValueHandling = NullValueHandling.Ignore)]
        public long? PluginPkgPolicyCode { get; set; }

        public static PluginPkgVerNonVerOutput GetInstance()
        {
            if (instance == null)
            {
                instance = new PluginPkgVerNonVerOutput();
            }
            return instance;
        }
    }

    /// <summary>
    /// TA counterpart of TMVerNonVerOutput, with the same fields and the same rules for omitting
    /// null values.
    /// </summary>
    class TAVerNonVerOutput
    {
        private static TAVerNonVerOutput instance = null;

        [JsonProperty("TAPolicyStatus")]
        public PolicyStatus TAPolicyStatus { get; set; }

        [JsonProperty("TACurrentValue")]
        public string TACurrentValue { get; set; }


        [JsonProperty("TAVerExpDate")]
        public DateTime? TAVerExpDate { get; set; }


        [JsonProperty("IsTAVersionPolicy")]
        public bool IsTAVersionPolicy { get; set; }

        [JsonProperty("TAPolicyCode", NullValueHandling = NullValueHandling.Ignore)]
        public long? TAPolicyCode { get; set; }

        [JsonProperty("CacheVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string CacheVersion { get; set; }


        public static TAVerNonVerOutput GetInstance()
        {
            if (instance == null)
            {
                instance = new TAVerNonVerOutput();
            }
            return instance;
        }
    }
}
