/*
 * Describes one driver entry read from JSON: a version, an update date, and flags saying what to
 * do once it expires. Two entries are equal when their versions match and, if both carry a date,
 * their dates match too.
 */
using System;
using Newtonsoft.Json;
using TAInstaller.Helpers;

namespace TAInstaller.Util
{
    internal class DriverProperties : IEquatable<DriverProperties>
    {
        [Flags]
        internal enum ExpireAction
        {
            None = 0x0,
            Delete = 0x1,
            NonCritical = 0x20,
        }

        [JsonProperty("Version")]
        public string Version { get; set; }

        [JsonProperty("DateOfUpdate")]
        public string DateOfUpdate { get; set; }

        [JsonProperty("OnExpire")]
        public ExpireAction ActionOnExpire { get; set; }

        [JsonIgnore]
        public string InfName { get; set; }

        /// <summary>
        /// Any flag, Delete or NonCritical, marks the entry as expired.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => ActionOnExpire != ExpireAction.None;

        public bool Equals(DriverProperties other)
        {
            if (this == null || other == null)
            {
                return false;
            }

            // For the null-driver service version
            if (string.IsNullOrEmpty(DateOfUpdate) || string.IsNullOrEmpty(other.DateOfUpdate))
            {
                return other.Version == Version;
            }

            return other.Version == Version && other.DateOfUpdate == DateOfUpdate;
        }
    }
}
