/*
 * Holds the null-driver list read from JSON and chooses which list to trust. The configured
 * Drivers are used only when they contain an entry equal to the driver version embedded in the
 * program; otherwise a built-in list of three entries is used. ExpiredDrivers, Latest and Contains
 * all read from that chosen list, with equality decided by DriverProperties.Equals.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TAInstaller.Helpers;

namespace TAInstaller.Util
{
    /// <summary>
    /// For caching MSS Fusion null-driver
    /// </summary>
    internal class FusionNullDriver
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;

        [JsonProperty("NullDrivers")]
        public List<DriverProperties> Drivers { get; set; }

        public List<DriverProperties> ExpiredDrivers =>
            _drivers?.FindAll((driver) => driver.IsExpired) ?? new List<DriverProperties>();

        /// <summary>
        /// Latest is the first non-expired entry in list order, not the highest version; with the
        /// built-in list that is the third entry, 255.255.0.1.
        /// </summary>
        public DriverProperties Latest => _drivers?.FirstOrDefault((driver) => !driver.IsExpired) ?? new DriverProperties();
        public bool Contains(DriverProperties driver) => _drivers?.Contains(driver) ?? false;
        #region Private Properties
        private readonly List<DriverProperties> _defaultDrivers = new List<DriverProperties>()
        {
            new DriverProperties() { Version = "4.1.4.9001", DateOfUpdate = "20301231", ActionOnExpire = DriverProperties.ExpireAction.Delete },
            
            new DriverProperties() {Version = "255.255.0.0", DateOfUpdate = "20210503",
                    ActionOnExpire = DriverProperties.ExpireAction.NonCritical},
            new DriverProperties(){Version = "255.255.0.1",DateOfUpdate = "20211129"}
        };

        /// <summary>
        /// Read once, when the instance is constructed.
        /// </summary>
        private readonly DriverProperties _embedded = InfUtils.GetEmbededVersion();

        private List<DriverProperties> _drivers
        {
            get
            {
                // If Drivers is null or lacks the embedded version, the built-in list is used
                // instead.
                if (Drivers?.Contains(_embedded) == true)
                {
                    return Drivers;
                }
                return _defaultDrivers;
            }
        } 
        #endregion

    }

}
