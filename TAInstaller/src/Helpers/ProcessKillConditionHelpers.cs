/*
 * Holds JSON-bound settings naming a service, the service states that count as failure, and the
 * child processes to kill. ConvertToServiceControllerStatus turns the state names into
 * ServiceControllerStatus values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Newtonsoft.Json;

namespace TAInstaller.Helpers
{
    public sealed class ProcessKillConditionHelpers
    {
        [JsonProperty("serviceName")]
        public string ServiceName { get; set; }

        /// <summary>
        /// Each entry is trimmed and parsed case-sensitively. Names that do not parse, such as
        /// "stopped", are skipped, so the result can be shorter than FailStatus.
        /// </summary>
        public List<ServiceControllerStatus> ConvertToServiceControllerStatus()
        {
            var result = new List<ServiceControllerStatus>();
            foreach (var stringStatus in FailStatus ?? Enumerable.Empty<string>())
            {
                if (Enum.TryParse(stringStatus.Trim(), out ServiceControllerStatus outStatus))
                {
                    result.Add(outStatus);
                }
            }
            return result;
        }

        [JsonProperty("status")]
        public List<string> FailStatus { get; set; } = new List<string>();

        [JsonProperty("childProcessToKill")]
        public List<string> ChildProcessToKill { get; set; } = new List<string>();
    }
}
