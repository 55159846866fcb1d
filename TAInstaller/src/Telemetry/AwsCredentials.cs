/*
 * Holds the access key, secret key and optional session token used to sign AWS requests.
 */
namespace TAInstaller.Telemetry {
    public class AwsCredentials {
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string SecurityToken { get; set; }
    }
}
