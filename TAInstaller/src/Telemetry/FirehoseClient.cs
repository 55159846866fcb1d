using TAInstaller.Util;
using Newtonsoft.Json;

namespace TAInstaller.Telemetry {
    /// <summary>
    /// Amazon Firehose Client
    /// </summary>
    internal class FirehoseClient {

    }
}
