/*
 * Sends one string as a Kinesis Firehose PutRecord call. The text is Base64-encoded inside a JSON
 * body that names the delivery stream. An AwsRequestSigner computes a Signature Version 4
 * Authorization header over that exact body, using one timestamp. AwsUtils then builds, sends and
 * checks the HTTP request. Errors raised while sending, or from a non-success status, are logged
 * and turned into a false result.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using TAInstaller.Util;

namespace TAInstaller.Telemetry {
    internal class AwsFirehose {
        private AwsCredentials _credentials;
        private AwsRequestSigner _theSigner;
        private string _streamName;
        private const string AMAZON_TARGET = "Firehose_20150804.PutRecord";
        private DateTime _requestDateTime;

        public AwsFirehose(AwsCredentials credentials, string streamName) {
            _credentials = credentials;
            _streamName = streamName;
        }

        public bool Upload(string data) {
            // Taken anew for each Upload and shared within that request. This keeps the request
            // headers and the signature's date and scope equal.
            _requestDateTime = DateTime.UtcNow;
            // The signer hashes this same string, so it must be the exact text later set as the
            // request content; any difference in bytes changes the payload hash and the signature.
            string payload = JsonConvert.SerializeObject(new {
                DeliveryStreamName = _streamName,
                Record = new {
                    Data = StringUtils.Base64Encode(data)
                }
            });
            HttpClient client = new HttpClient();
            HttpRequestMessage request = AwsUtils.CreateRequest(AwsUtils.AwsService.KINESIS, HttpMethod.Post,
                AMAZON_TARGET, _requestDateTime);

            // Region and service name form the credential scope, and the host comes from
            // AwsUtils.Host. All three must describe the same endpoint the request is sent to, or
            // the signature will not verify.
            _theSigner = new AwsRequestSigner {
                Credentials = _credentials,
                Method = HttpMethod.Post,
                Region = "us-west-2",
                Payload = payload,
                RequestDateTime = _requestDateTime,
                Uri = "/",
                ServiceName = "firehose"
            }.WithDefaultHeaders(AMAZON_TARGET, _requestDateTime, AwsUtils.Host[AwsUtils.AwsService.KINESIS]);

            // The header is set on the client's default headers rather than on the request;
            // HttpClient adds default headers to each request it sends.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("AWS4-HMAC-SHA256",
                _theSigner.CreateAuthorizationHeader());

            // Amazon needs the Security Token, if we were given one.
            if (!string.IsNullOrEmpty(_credentials.SecurityToken)) {
                // This header is not in the signer's header list, so it is sent but not covered by
                // SignedHeaders.
                request.Headers.Add("x-amz-security-token", _credentials.SecurityToken);
            }
            
            request.Content = AwsUtils.WrapString(payload);

            try {
                // GetResponse blocks until the reply arrives and throws on a non-success status,
                // so both transport errors and rejected records end up in the catch.
                AwsUtils.GetResponse(client, request);
            } catch (Exception e) {
                Log.Error("Failed to send telemetry: " + e.Message);
                return false;
            }
            return true;
        }
    }
}
