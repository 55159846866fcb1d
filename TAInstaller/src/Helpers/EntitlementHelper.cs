using System;
using System.Collections.Generic;
using System.Linq;
using TAInstaller.Model;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// The device's entitlements are the services named in the "serviceName" claim of the token
    /// passed with --jwebtoken; without a readable token there are none.
    /// </summary>
    internal static class EntitlementHelper
    {
        public static string TokenContent { private get; set; }

        public static IEnumerable<string> GetCurrentEntitlements
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(TokenContent) && new JwtTokenValidator(TokenContent).ValidateToken(out JwtTokenPayload payload))
                    {
                        return payload.ServiceName ?? Enumerable.Empty<string>();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("Unable to read entitlements from token: " + ex.Message);
                }
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// null when there is no entitlement; true when every entitlement is listed in config
        /// "FusionNullDriver.tpcore.entitlements" (those the driver alone serves); false when at
        /// least one is not.
        /// </summary>
        public static bool? HasConfigOnlyEntitlements()
        {
            var entitlements = GetCurrentEntitlements.ToList();
            if (entitlements.Count == 0)
            {
                return null;
            }
            var configEntitlements = TAIConfig.GetInstance().ReadList<string>("FusionNullDriver.tpcore.entitlements") ?? new List<string>();
            return entitlements.All(entitlement => configEntitlements.Exists(item => string.Equals(item, entitlement, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
