/*
 * Holds the fixed endpoints and host names for the two AWS services used. Also provides small
 * helpers to build a request carrying x-amz-date, x-amz-target and Host headers, to wrap text as
 * application/x-amz-json-1.1 content, and to send a request synchronously. GetResponse turns any
 * non-success status into an exception carrying the status, reason and body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using TAInstaller.Util;

namespace TAInstaller.Telemetry {
    internal class AwsUtils {
        public enum AwsService
        {
            COGNITO,
            KINESIS
        }

        /// <summary>
        /// ENDPOINTS and HOSTS must stay in step per service, because the signed host header has to
        /// match the host the URI actually targets.
        /// </summary>
        private static Dictionary<AwsService, Uri> ENDPOINTS = new Dictionary<AwsService, Uri>
        {
            { AwsService.COGNITO, new Uri("https://cognito-identity.us-east-1.amazonaws.com/") },
            { AwsService.KINESIS, new Uri("https://firehose.us-west-2.amazonaws.com/") }
        };

        private static Dictionary<AwsService, string> HOSTS = new Dictionary<AwsService, string>
        {
            { AwsService.COGNITO, "cognito-identity.us-east-1.amazonaws.com" },
            { AwsService.KINESIS, "firehose.us-west-2.amazonaws.com" }
        };

        public static Dictionary<AwsService, string> Host {
            get {
                return HOSTS;
            }
        }

        public static HttpRequestMessage CreateRequest(AwsService service, HttpMethod method, string amzTarget, DateTime dateTime) {
            HttpRequestMessage request = new HttpRequestMessage();
            // Same format as the signer's X-Amz-Date, so the sent header matches the signed one as
            // long as the same DateTime is passed to both.
            request.Headers.Add("x-amz-date", dateTime.ToString(AwsRequestSigner.AWS_DATETIME_FORMAT));
            request.Headers.Add("x-amz-target", amzTarget);
            request.Headers.Add("Host", HOSTS[service]);
            request.Method = method;
            request.RequestUri = ENDPOINTS[service];
            
            return request;
        }

        public static HttpContent WrapContent(string name, string value) {
            // Name and value are inserted without JSON escaping, so they must not contain quotes,
            // backslashes or control characters.
            return new StringContent(String.Format("{{\"{0}\":\"{1}\"}}", name, value), Encoding.UTF8,
                "application/x-amz-json-1.1");
        }

        public static string GetResponse(HttpClient client, HttpRequestMessage request) {
            // .Result blocks the calling thread until the response and then its body are
            // available; failures surface wrapped in AggregateException.
            HttpResponseMessage response = client.SendAsync(request).Result;
            string responseString = response.Content.ReadAsStringAsync().Result;

            if (!response.IsSuccessStatusCode) {
                throw new Exception("Request didn't return a sucess code: " + response.StatusCode + ": " +
                                    response.ReasonPhrase + "\n" + responseString);
            }
            return responseString;
        }

        public static HttpContent WrapString(string str) {
            return new StringContent(str, Encoding.UTF8, "application/x-amz-json-1.1");
        }

    }
}
