/*
 * Hands out one lazily created shared instance. That instance returns a static AwsCredentials
 * object. UpdateCredentials runs when the instance is constructed, and runs again whenever
 * AccessKey is still null at the moment credentials are read.
 */
using System.Net.Http;
using TAInstaller.Util;
using Newtonsoft.Json;

namespace TAInstaller.Telemetry {
    public sealed class AwsCognito {
        private static AwsCognito _instance = null;
        private static AwsCredentials _awsCredentials = new AwsCredentials();

        private AwsCognito() {
            UpdateCredentials();
        }

        public static AwsCognito Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AwsCognito();
                }
                return _instance;
            }
        }

        public AwsCredentials GetCredentials() {
            // A null AccessKey marks the credentials as not yet filled. In that state each call
            // reruns UpdateCredentials before returning the same shared object.
            if (_awsCredentials.AccessKey == null) {
                UpdateCredentials();
            }
            return _awsCredentials;
        }

        private void UpdateCredentials()
        {
        }
    }
}
