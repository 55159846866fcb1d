using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TAInstaller.Enums;

namespace TAInstaller.Ring
{
    /// <summary>
    /// Process-wide record of the planned TM and TA operations, serialized with enum names rather
    /// than numbers.
    /// </summary>
    internal class RingDataClass
    {
        [JsonIgnore]
        private static RingDataClass instance;

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("TMOperation")]
        public Operation TMOperation { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("TAOperation")]
        public Operation TAOperation { get; set; }

        /// <summary>
        /// Private so GetInstance is the only way to obtain an instance.
        /// </summary>
        private RingDataClass() { }

        public static RingDataClass GetInstance()
        {
            // Not thread-safe; a first call from two threads can create two instances.
            if(instance == null)
            {
                instance = new RingDataClass();
            }

            return instance;
        }
    }
}
