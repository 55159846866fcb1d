/*
 * Tracks two optional auto-update settings, one from a machine policy and one from parameters, and
 * combines them into a single decision. InitializeAutoUpdate fills the policy flag from the
 * DisableAutoUpdate value, inverted, and the parameter flag from the application's uninstall key,
 * so after it runs the parameter flag always has a value. UpdateAutoUpdateFlagInUninstallRegistry
 * writes the parameter flag back to that same key.
 */
using System;
using Microsoft.Win32;

namespace TAInstaller.Util
{
    public class AutoUpdateHandler
    {
        /// <summary>
        /// True as soon as either source has been set, even when the two disagree.
        /// </summary>
        public bool IsAutoUpdateSet
        {
            get
            {
                if (_autoUpdateFromParameters != null || _autoUpdateFromRegistry != null)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// A false from either source wins; with both unset, or both true, the result is true. For
        /// example, policy true and parameters false gives false.
        /// </summary>
        public bool AutoUpdate
        {
            get
            {
                if ((_autoUpdateFromRegistry != null && _autoUpdateFromRegistry.Value == false) ||
                    (_autoUpdateFromParameters != null && _autoUpdateFromParameters.Value == false))
                    return false;

                return true;
            }
        }

        public void InitializeAutoUpdate(string applicationCode)
        {
            Log.Info("Initializing AutoUpdate flag.");
            var policyFlag = CheckIfAutoUpdateIsDisabled();

            // With no readable policy value the policy flag stays null and takes no part in
            // AutoUpdate.
            if (policyFlag != null)
                SetAutoUpdateFromRegistry(!policyFlag.Value);

            SetAutoUpdateFromParameters(GetAutoUpdateFlagFromUninstallRegistry(applicationCode));
        }

        public bool UpdateAutoUpdateFlagInUninstallRegistry(string applicationCode)
        {
            // Without a parameter value there is nothing to store, so the registry is left
            // untouched.
            if (_autoUpdateFromParameters == null)
            {
                Log.Error("No value set for AutoUpdate flag through parameters. Skipping update registry for AutoUpdate");
                return false;
            }

            bool isUpdateSuccess = false;
            try
            {
                var uninstallRegkey = RegistryUtils.UninstallRegistryKey?.OpenSubKey(applicationCode, true);

                if (uninstallRegkey == null)
                {
                    Log.Error("Registry entry for uninstall registry key not located. Unable to update windows registry");
                }
                else
                {
                    // The bool is stored as a DWord; on reading, Convert.ToBoolean turns any
                    // non-zero number back into true.
                    uninstallRegkey.SetValue("AutoUpdate", _autoUpdateFromParameters, RegistryValueKind.DWord);
                    Log.Info($"Update registry for AutoUpdate. Value set - {_autoUpdateFromParameters}");
                    isUpdateSuccess = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in UpdateAutoUpdateFlagInRegistry() - " + ex.Message);
                return false;
            }

            return isUpdateSuccess;
        }

        public void SetAutoUpdateFromParameters(bool value)
        {
            _autoUpdateFromParameters = value;
            Log.Info($"AutoUpdate flag updated from parameters. Value - {value}");
        }

        public void SetAutoUpdateFromRegistry(bool value)
        {
            _autoUpdateFromRegistry = value;
            Log.Info($"AutoUpdate flag updated from registry. Value - {value}");
        }

        private bool? CheckIfAutoUpdateIsDisabled()
        {
            bool? policyFlag = null;

            try
            {
                var pelroRaVersionPolicyRegkey = RegistryUtils.PelroRaVersionPolicy;

                if (pelroRaVersionPolicyRegkey != null)
                {
                    var policyValue = RegistryUtils.ReadValue(pelroRaVersionPolicyRegkey, "DisableAutoUpdate");
                    if (!string.IsNullOrEmpty(policyValue))
                    {
                        // Convert.ToBoolean on a string accepts only "True" or "False" in any
                        // letter case; other text such as "1" throws, is logged below and leaves
                        // the result null.
                        policyFlag = Convert.ToBoolean(policyValue);
                        Log.Info($"Registry value for DisableAutoUpdate found. Value - {policyFlag}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exetption when trying to read DisableAutoUpdate : " + ex.Message);
            }

            return policyFlag;
        }

        private bool GetAutoUpdateFlagFromUninstallRegistry(string applicationCode)
        {
            // Starts at true, so a missing key, a missing value or a read error all count as
            // auto-update on.
            bool autoUpdateValue = true;
            try
            {
                RegistryKey regkey = RegistryUtils.UninstallRegistryKey?.OpenSubKey(applicationCode, true);

                if (regkey != null)
                {
                    // The default passed to GetValue covers a key that exists without an
                    // AutoUpdate value.
                    autoUpdateValue = Convert.ToBoolean(regkey.GetValue("AutoUpdate", true));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception when trying to read AutoUpdate : " + ex.Message);
            }

            return autoUpdateValue;
        }
        private bool? _autoUpdateFromRegistry = null;
        private bool? _autoUpdateFromParameters = null;
    }
}
