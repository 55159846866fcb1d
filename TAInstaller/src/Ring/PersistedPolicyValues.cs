using Newtonsoft.Json;

namespace TAInstaller.Ring
{
    /// <summary>
    /// Process-wide holder for the last persisted policy values, serialized by property name; all
    /// callers share one lazily created instance.
    /// </summary>
    internal class PersistedPolicyValues
    {
        private static PersistedPolicyValues instance;

        [JsonProperty("TMPolicyValue")]
        public string TMPolicyValue { get; set; }

        [JsonProperty("TAPolicyValue")]
        public string TAPolicyValue { get; set; }

        [JsonProperty("PluginPkgPolicyValue")]
        public string PluginPkgPolicyValue { get; set; }

        public static PersistedPolicyValues GetInstance()
        {
            // Lazy creation is not locked, so two threads calling this first could each build an
            // instance.
            if (instance == null)
            {
                instance = new PersistedPolicyValues();
            }

            return instance;
        }
    }
}
