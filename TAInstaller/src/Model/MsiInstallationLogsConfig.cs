/*
 * Reads MSI installation log settings from the msiInstallerLogs.v1 entry of TAIConfig and fills
 * defaults, with per-application-type options in AppMsiLogInfo. The short JSON names on the
 * properties are the keys expected in that configuration object.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Util;

namespace TAInstaller.Model
{
    public sealed class MsiInstallationLogsConfig
    {
        [JsonProperty("cmd")]
        public string Cmd { get; set; }

        [JsonProperty("dSnAllow")]
        public List<string> DeviceSnAllow { get; set; } = new List<string>();

        [JsonProperty("dSnDeny")]
        public List<string> DeviceSnDeny { get; set; } = new List<string>();

        [JsonProperty("appMsiTypes")]
        public Dictionary<MsiAppType, AppMsiLogInfo> AppMsiKeyValue { get; set; } = new Dictionary<MsiAppType, AppMsiLogInfo>();

        /// <summary>
        /// Private, so callers get instances through GetMsiInstallerConfiguration.
        /// </summary>
        private MsiInstallationLogsConfig() { }

        public static MsiInstallationLogsConfig GetMsiInstallerConfiguration(IAccessMsiInstallationLogsConfig input)
        {
            // input must be non-null. A missing entry yields an empty instance; an empty or null
            // allow list becomes a single "*" entry and a null deny list becomes empty, so both
            // lists are non-null on return.
            if (input == null)
                throw new ArgumentNullException("parameter 'input' cannot be null.");

            var config = TAIConfig.GetInstance().ReadObject<MsiInstallationLogsConfig>("msiInstallerLogs.v1");
            if (config == null)
                config = new MsiInstallationLogsConfig();

            if (config.DeviceSnAllow == null || config.DeviceSnAllow.Count <= 0)
                config.DeviceSnAllow = new List<string>() { "*" };

            if (config.DeviceSnDeny == null || config.DeviceSnDeny.Count <= 0)
                config.DeviceSnDeny = new List<string>();

            return config;
        }
    }

    public class AppMsiLogInfo
    {
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("addEv")]
        public bool AddInEventViewer { get; set; }

        [JsonProperty("deleteLogFile")]
        public bool DeleteLogFile { get; set; }

        [JsonProperty("maxLines")]
        public int MaxLines { get; set; }

        [JsonProperty("evSource")]
        public string EventViewerSource { get; set; }

        [JsonProperty("status")]
        public List<int> StatusCodes { get; set; } = new List<int>();
    }
}
