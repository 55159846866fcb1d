using TAInstaller.Util;
using CommonHelperLibrary.Database.Publish;
using Newtonsoft.Json;

namespace TAInstaller.Telemetry {
    /// <summary>
    /// Amazon Firehose Client
    /// </summary>
    internal class FirehoseClient {

    }
}
