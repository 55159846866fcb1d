/*
 * Resolves and caches a tenant ID, reading it first from two registry locations and then from the
 * claims of a validated JWT token. The token must be supplied through TokenContent before the
 * first lookup that needs it. All failures are logged or swallowed, and the lookup returns false
 * rather than throwing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Win32;
using TAInstaller.Model;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    class TenantHelper
    {
        /// <summary>
        /// Cache for GetTenantId; an empty value is not treated as cached, so a failed lookup is
        /// retried on the next read.
        /// </summary>
        static string _tenantId = null;
        private static string REG_KEYNAME = "TenantId";


        /// <summary>
        /// Write-only from outside; it is read only when the registry has no tenant ID.
        /// </summary>
        public static string TokenContent { private get; set; }

        /// <summary>
        ///     Tries to get tenant id from registry or token.
        /// </summary>
        public static string GetTenantId
        {
            get
            {
                // A registry hit ends the lookup; the token is tried only when both registry
                // locations fail.
                if (string.IsNullOrEmpty(_tenantId))
                {
                    if (!TryGetTenantIdFromRegistry(out var tenantId))
                    {
                        Log.Info("TenantHelper.GetTenantId TenantId not found in registry");
                        if (!TryGetTenantIdFromToken(out tenantId))
                        {
                            Log.Info("TenantHelper.GetTenantId Cannot find TenantId from token");
                        }

                    }
                    // Stores whatever the last attempt produced, which is an empty string when
                    // every source failed.
                    _tenantId = tenantId;
                }

                return _tenantId;
            }
        }

        /// <summary>
        /// Returns true when validation succeeds, even if the payload's TenantId is empty.
        /// Validation failures or exceptions give false with an empty tenantId.
        /// </summary>
        private static bool TryGetTenantIdFromToken(string tokenContent, out string tenantId)
        {
            tenantId = string.Empty;
            if (string.IsNullOrEmpty(tokenContent))
            {
                return false;
            }
            try
            {
                var TokenValidator = new JwtTokenValidator(tokenContent);
                if (TokenValidator.ValidateToken(out JwtTokenPayload payload))
                {
                    tenantId = payload.TenantId;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            Log.Info("Got tenantId from token");
            return true;
        }

        private static bool TryGetTenantIdFromToken(out string tenantId)
        {
            return TryGetTenantIdFromToken(TokenContent, out tenantId);
        }

        private static bool TryGetTenantIdFromRegistry(out string tenantId)
        {
            string TAClientRegLoc = Constants.MellaDorAgentRegistryPath;
            string TMClientRegLoc = Path.Combine(Constants.MellaDorPolicyRegistryPath, "IXVEVO Touchpoint Manager");
            // The agent path is read first; thanks to ||, the policy subkey is read only when the
            // first read fails.
            return TryReadTenantIdFromRegistry(TAClientRegLoc, out tenantId) || TryReadTenantIdFromRegistry(TMClientRegLoc, out tenantId);
        }

        /// <summary>
        /// Succeeds only when the key opens and holds a non-empty TenantId string; a missing key, a
        /// missing value or an exception returns false.
        /// </summary>
        private static bool TryReadTenantIdFromRegistry(string regLoc, out string tenantId)
        {
            tenantId = string.Empty;
            try
            {


                RegistryKey regTenantId = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Default, regLoc, true);
                if (regTenantId == null)
                {
                    Log.Info($"No resgitry found :: [{RegistryHive.LocalMachine}\\{regLoc}]");
                    return false;
                }

                tenantId = RegistryUtils.ReadValue<string>(regTenantId, REG_KEYNAME);
                if (string.IsNullOrEmpty(tenantId))
                {
                    Log.Info($"No value found :: [{RegistryHive.LocalMachine}\\{regLoc}\\{REG_KEYNAME}]");
                    return false;
                }
                else
                {
                    Log.Info("Got tenantId from registry");
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
