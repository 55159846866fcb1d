using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TAInstaller.Model
{
    /// <summary>
    /// Decoded token claims; HasVaildPayload is set by callers and is never serialised.
    /// </summary>
    public sealed class JwtTokenPayload
    {
        [JsonIgnore]
        public bool HasVaildPayload { get; set; }

        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        [JsonProperty("serviceName")]
        public IEnumerable<string> ServiceName { get; set; } = new string[0];

        [JsonProperty("tenant")]
        public string TenantId { get; set; }

        /// <summary>
        /// This property allows Json deserializer to map additional properties not specified/predefined by schema above.
        /// This feature allows us to provide attributes to our Tools outside a Main release cycle or lower user count.
        /// More info: https://stackoverflow.com/questions/25579914/json-net-deserialize-arbitrary-json-to-object
        /// </summary>
        [JsonExtensionData]
        public JObject OtherFields { get; set; }

        /// <summary>
        /// Serialises to single-line JSON; a serialisation error returns the message instead of
        /// throwing. The null check cannot be true, because this is never null.
        /// </summary>
        public override string ToString()
        {
            try
            {
                var payload = this;
                if (payload == null)
                    return "No Data.";

                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None
                };
                return JsonConvert.SerializeObject(payload, settings);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
