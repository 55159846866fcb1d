/*
 * JSON-bound certificate pinning settings: on/off switches, logging, whitelisted domains and
 * per-domain certificate entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TAInstaller.Model
{
    public class CertificateDetails
    {
        [JsonProperty("certificate")]
        public string CertData { get; set; }
        [JsonProperty("domain")]
        public string Domain { get; set; }
        [JsonProperty("newcertificate")]
        public string NewCertData { get; set; }
    }


    public class PinSet
    {
        [JsonProperty("CertPinning")]
        public bool Master { get; set; } = true;

        [JsonProperty("PinningEnabledV1")]
        public bool Enabled { get; set; }

        [JsonProperty("LoggingEnabled")]
        public bool Logging { get; set; }

        [JsonProperty("Whitelisted")]
        public List<string> WhitelistedDomains { get; set; } = new List<string>();

        /// <summary>
        /// List of CertificateDetails
        /// </summary>
        [JsonProperty("certificates")]
        public List<CertificateDetails> Certificates { get; set; } = new List<CertificateDetails>();
    }
}
