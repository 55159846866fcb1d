/*
 * Builds AWS Signature Version 4 values from the properties set on it. The canonical request holds
 * the method, path, query, sorted lowercase headers, signed-header list and payload SHA-256. From
 * it come the string to sign with its date-based credential scope, a signing key derived by
 * chained HMAC-SHA256 over date, region, service and "aws4_request", and finally the Authorization
 * header text. Nothing is cached: each Create method recomputes from the current properties. So
 * Headers, RequestDateTime, Region, ServiceName, Payload and Credentials must all be set before
 * CreateAuthorizationHeader is called. WithDefaultHeaders returns the same instance so it can
 * follow an object initializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using TAInstaller.Util;
using CommonHelperLibrary.Utils;

namespace TAInstaller.Telemetry {
    public class AwsRequestSigner {

        public string Uri { get; set; } = "";
        public string QueryString { get; set; } = "";

        public HttpMethod Method { get; set; } = HttpMethod.Get;

        /// <summary>
        /// Expected to be UTC: the formats below only print the digits and append a literal Z, with
        /// no time zone conversion.
        /// </summary>
        public DateTime RequestDateTime { get; set; } = DateTime.UtcNow;

        public string Payload { get; set; } = "";

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public string Region { get; set; } = "us-west-2";
        public string ServiceName { get; set; } = "";

        public AwsCredentials Credentials { get; set; } = new AwsCredentials {
            AccessKey = "<unsetaccesskey>",
            SecretKey = "<unsetsecretkey>"
        };

        /// <summary>
        /// Gives an 8-digit date, a literal T, a 6-digit time and a literal Z; the quotes keep T
        /// and Z from being read as format specifiers.
        /// </summary>
        public const string AWS_DATETIME_FORMAT = "yyyyMMdd'T'HHmmss'Z'";
        public const string AWS_DATE_FORMAT = "yyyyMMdd";
        
        public AwsRequestSigner WithDefaultHeaders(string target, DateTime requestDateTime, string host) {
            RequestDateTime = requestDateTime;
            // Replaces the whole dictionary, so any headers added before this call are discarded.
            Headers = new Dictionary<string, string>();
            Headers.Add("content-type", "application/x-amz-json-1.1; charset=utf-8");
            Headers.Add("host", host);
            Headers.Add("X-Amz-Date", RequestDateTime.ToString(AWS_DATETIME_FORMAT));
            Headers.Add("X-Amz-Target", target);

            return this;
        }

        public string CreateCanonicalRequest() {
            // Sorting uses the keys as stored with the default culture-aware comparison. For the
            // four default headers that yields content-type, host, x-amz-date, x-amz-target.
            // GetHeaderNames sorts the same way, so the canonical header lines and the
            // signed-header list stay in the same order.
            string[] sortedLowerCaseHeaders = Headers.OrderBy(pair => pair.Key).Select(pair =>
                    String.Format("{0}:{1}", pair.Key.ToLower().Trim(), pair.Value.Trim()))
                .ToArray();
            
            // Each element becomes one line of the canonical request: method, path, query string,
            // then one name:value line per header.
            List<string> canonicalRequest = new List<string> {
                Method.Method,
                Uri,
                QueryString
            };
            canonicalRequest.AddRange(sortedLowerCaseHeaders);

            // Add empty one because canonical headers list must end with a line break after the last entry.
            // Add a second one to create one after the canonical header list.
            canonicalRequest.AddRange(new List<string> {
                "",
                GetHeaderNames(),
                StringUtils.HexEncode(CryptoUtils.HashWithSha256(Encoding.UTF8.GetBytes(Payload))).ToLower()
            });

            return string.Join("\n", canonicalRequest);
        }

        public string CreateHashedCanonicalRequest() {
            return StringUtils.HexEncode(CryptoUtils.HashWithSha256(Encoding.UTF8.GetBytes(CreateCanonicalRequest()))).ToLower();
        }

        public string CreateStringToSign() {
            // Four lines: algorithm name, timestamp, credential scope, and the lowercase hex
            // SHA-256 of the canonical request.
            string[] stringToSign = new [] {
                "AWS4-HMAC-SHA256",
                RequestDateTime.ToString(AWS_DATETIME_FORMAT),
                GetCredentialScope(),
                CreateHashedCanonicalRequest()
            };

            return string.Join("\n", stringToSign);
        }

        public string CreateTheSignature() {
            // The key chain starts from the secret prefixed with AWS4. Each step HMACs the next
            // scope part (date, region, service, "aws4_request") together with the previous
            // result, so the final key is bound to that exact scope.
            byte[] DatedKey = Encoding.UTF8.GetBytes(("AWS4" + Credentials.SecretKey).ToCharArray());
            DatedKey = CryptoUtils.HashWithHmacSha256(RequestDateTime.ToString(AWS_DATE_FORMAT), DatedKey);
            DatedKey = CryptoUtils.HashWithHmacSha256(Region, DatedKey);
            DatedKey = CryptoUtils.HashWithHmacSha256(ServiceName, DatedKey);
            DatedKey = CryptoUtils.HashWithHmacSha256("aws4_request", DatedKey);

            return StringUtils.HexEncode(CryptoUtils.HashWithHmacSha256(CreateStringToSign(), DatedKey)).ToLower();
        }

        public string CreateAuthorizationHeader() {
            // Produces e.g. "Credential=<access key>/<yyyyMMdd>/us-west-2/firehose/aws4_request,
            // SignedHeaders=content-type;host;x-amz-date;x-amz-target, Signature=<hex>". The
            // AWS4-HMAC-SHA256 scheme name is added by the caller.
            return string.Format("Credential={0}/{1}, SignedHeaders={2}, Signature={3}", Credentials.AccessKey,
                GetCredentialScope(),
                GetHeaderNames(), CreateTheSignature());
        }

        private string GetCredentialScope() {
            return string.Format("{0}/{1}/{2}/aws4_request", RequestDateTime.ToString(AWS_DATE_FORMAT), Region, ServiceName);
        }

        private string GetHeaderNames() {
            // Aggregate throws on an empty sequence, so Headers must hold at least one entry
            // before any Create method runs.
            return Headers.OrderBy(pair => pair.Key).Select(pair => pair.Key.ToLower()).Aggregate((s1, s2) => s1 + ";" + s2);
        }
    }
}
