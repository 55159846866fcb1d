/*
 * Tracks whether the TA and TM clients must force a device policy upload, and clears that request
 * once an install succeeds. CheckDevicePolicyUploadRequired reads two values under an HKLM policy
 * key into static flags, treating a missing key or value as true, and deletes a cached hash file
 * when either flag is set. AppendPayload, AppResultUpdatePropertyEventHandler and
 * UpdateAndTriggerAppResult then act only on clients whose flag is set, raising property events on
 * the shared application install results. UpdateAndTriggerAppResult also writes "False" back to
 * the client's value. The flags are static, so every instance sees the result of the last check.
 * AppendPayload, CheckDevicePolicyUploadRequired and UpdateAndTriggerAppResult return early unless
 * the ring policy is enabled.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using TAInstaller.Enums;
using TAInstaller.Ring;
using TAInstaller.Util;
using TAInstaller.Helpers.Events;
using CommonHelperLibrary.Utils;
using System.IO;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Class that handles the forced device policy upload of the TA and TM clients.
    /// </summary>
    internal sealed class ForceDevicePolicyUpload
    {
        /// <summary>
        /// whether a forced device policy upload is pending for TA
        /// </summary>
        static bool _canUpdateForTa = false;

        /// <summary>
        /// the legacy (v1) device property
        /// </summary>
        private const string UPLOAD_FORCE_DEVICE_POLICY_V1 = "UploadForceDevicePolicy";

        /// <summary>
        /// the device property for PelroRa Agent v2
        /// </summary>
        private const string UPLOAD_FORCE_TA_DEVICE_POLICY_V2 = "UploadForceTaDevicePolicy";

        /// <summary>
        /// the device property for TM v2
        /// </summary>
        private const string UPLOAD_FORCE_TM_DEVICE_POLICY_V2 = "UploadForceTmDevicePolicy";

        /// <summary>
        /// whether a forced device policy upload is pending for TM
        /// </summary> 
        static bool _canUpdateForTm = false;

        /// <summary>
        /// device property names to be deleted from the policy registry key
        /// </summary>
        static readonly string[] _keyCollectionToBeDeleted = { UPLOAD_FORCE_DEVICE_POLICY_V1, UPLOAD_FORCE_TA_DEVICE_POLICY_V2, UPLOAD_FORCE_TM_DEVICE_POLICY_V2 };

        /// <summary>
        /// whether any client requires a forced device policy upload
        /// </summary>
        static bool _canUpload = false;

        /// <summary>
        /// Read once in the constructor. RingEnabled treats a null policy, or a PolicyEnabled of
        /// zero or less, as disabled.
        /// </summary>
        private readonly TAInstaller.Util.RingPolicy _ringPolicy;

        /// <summary>
        /// Only the v2 value names are read and written here. The v1 name appears only in the
        /// deletion list.
        /// </summary>
        readonly private string _currentTaForceUploadDPKey = UPLOAD_FORCE_TA_DEVICE_POLICY_V2;

        readonly private string _currentTmForceUploadDPKey = UPLOAD_FORCE_TM_DEVICE_POLICY_V2;

        private readonly EventTriggerManager _eventTriggerManager;


        /// <summary>
        /// Each instance fetches its own ring policy, but the upload flags it reads and writes are
        /// static and shared with every other instance.
        /// </summary>
        public ForceDevicePolicyUpload()
        {
            _ringPolicy = new RingDeployment().GetRingPolicy();
            _eventTriggerManager = EventTriggerManager.Instance;
        }

        /// <summary>
        /// Reflects the last CheckDevicePolicyUploadRequired run in any instance. It stays false
        /// until a run sets it.
        /// </summary>
        public bool CanUpload => _canUpload;

        /// <summary>
        /// Set only by UpdateAndTriggerAppResult. Exceptions caught there leave the previous
        /// message in place.
        /// </summary>
        private string _strLastError = null;

        public string GetLastError()
        {
            return _strLastError;
        }

        #region Public Methods

        /// <summary>
        /// Marks the action of each pending client as completed by raising an Action=Completed
        /// property event. UpdateOutParams skips clients whose flag is false, and any exception is
        /// swallowed.
        /// </summary>
        public void AppendPayload()
        {
            try
            {
                if (!RingEnabled())
                {
                    return;
                }

                if (!CanUpload)
                {
                    return;
                }

                foreach (ClientType client in new ClientType[] { ClientType.TAClient, ClientType.TMClient })
                {
                    UpdateOutParams(client);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The other public methods rely on the flags set here, so this must run first. Example: a
        /// TA value of "False" and no TM value give TA false and TM true, because a missing value
        /// defaults to true. CanUpload then becomes true and the hash file is flushed.
        /// </summary>
        public void CheckDevicePolicyUploadRequired()
        {
            try
            {
                if (!RingEnabled())
                {
                    return;
                }

                RegistryKey tpRegKey = GetPelroRaVersionPolicyRegistryKey();

                // If either read throws, the catch leaves the remaining flags and _canUpload at
                // their previous values.
                _canUpdateForTa = GetForceDevicePolicyUploadRegValue(tpRegKey, _currentTaForceUploadDPKey);

                _canUpdateForTm = GetForceDevicePolicyUploadRegValue(tpRegKey, _currentTmForceUploadDPKey);

                if (_canUpdateForTa || _canUpdateForTm)
                {
                    _canUpload = true;
                }
                else
                {
                    _canUpload = false;
                }

                if (CanUpload)
                {
                    FlushDevicePolicyRequiredFiles();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the legacy value and both v2 values one at a time, so a missing value does not
        /// stop the others from being tried. No ring check is made here.
        /// </summary>
        public void DeleteRegsitry()
        {
            try
            {
                RegistryKey tpRegKey = GetPelroRaVersionPolicyRegistryKey();

                if (tpRegKey == null)
                {
                    return;
                }

                foreach (string key in _keyCollectionToBeDeleted ?? Enumerable.Empty<string>())
                {
                    try { tpRegKey.DeleteValue(key); }
                    catch (Exception) { /* ignore */ }
                }

                Log.Info($"Successfully deleted reg-value '{tpRegKey}\\{_currentTaForceUploadDPKey}'.");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Registers AppInstanceResultUpdater only for clients whose flag is set. Called while the
        /// flags still hold their initial false, it registers nothing.
        /// </summary>
        public void AppResultUpdatePropertyEventHandler()
        {
            if (_canUpdateForTa)
            {
                var taObject = ApplicationInstallResult.GetTAAppInstance();

                _eventTriggerManager.RegisterUpdatePropertyEventHandler(taObject, ApplicationInstallResult.AppInstanceResultUpdater);
            }

            if (_canUpdateForTm)
            {
                var tmObject = ApplicationInstallResult.GetTMAppInstance();

                _eventTriggerManager.RegisterUpdatePropertyEventHandler(tmObject, ApplicationInstallResult.AppInstanceResultUpdater);
            }
        }

        /// <summary>
        /// Updates reg-value and triggers TA/TM application result update handler
        /// </summary>
        /// <returns>true if no issue is observed.</returns>
        public bool UpdateAndTriggerAppResult(ClientType clientType)
        {
            try
            {
                if (!RingEnabled())
                {
                    _strLastError = "Ring not enabled " + clientType.ToString();
                    return false;
                }

                if (!CanUpload)
                {
                    _strLastError = "Cannot upload " + clientType.ToString();
                    return false;
                }

                RegistryKey tpRegKey = GetPelroRaVersionPolicyRegistryKey();

                if (tpRegKey == null)
                {
                    _strLastError = "Regkey null " + clientType.ToString();
                    return false;
                }

                TAInstaller.Ring.ApplicationInstallResult appInstalled = null;
                switch (clientType)
                {
                    case ClientType.TAClient:
                        if (!_canUpdateForTa)
                        {
                            _strLastError = "Cannot update for TA";
                            return false;
                        }
                        Log.Info($"Updating force-devicepolicy upload reg value for [{clientType}]");

                        appInstalled = ApplicationInstallResult.GetTAAppInstance();

                        // The pending request is cleared only when the install result reports
                        // Success. Any other status returns false and leaves the registry value
                        // unchanged.
                        if (appInstalled.ActionStatus == ActionStatusEnum.Success)
                        {
                            // The event fires before the registry write. If the write throws, the
                            // event has already been raised and the method still returns false
                            // from the catch.
                            _eventTriggerManager.TriggerUpdatePropertyEventHandler(appInstalled, new PropertyInfoEventArgs() { Name = "ActionStatus", Value = ActionStatusEnum.Success });

                            // Updating the registry value.
                            RegistryUtils.WriteValue(tpRegKey, _currentTaForceUploadDPKey, RegistryValueKind.String, false.ToString());

                            // The written "False" makes the next CheckDevicePolicyUploadRequired
                            // read false for this client. The in-memory flag stays true until that
                            // check runs.
                            Log.Info($"force-devicepolicy upload reg value updated for [{clientType}], key :: '{_currentTaForceUploadDPKey}'");
                            _strLastError = "TA App install result success";
                            return true;
                        }
                        _strLastError = "TA App install result failed";
                        return false;

                    case ClientType.TMClient:
                        if (!_canUpdateForTm)
                        {
                            _strLastError = "Cannot update for TM";
                            return false;
                        }
                        Log.Info($"Updating force-devicepolicy upload reg value for [{clientType}]");

                        appInstalled = ApplicationInstallResult.GetTMAppInstance();

                        if (appInstalled.ActionStatus == ActionStatusEnum.Success)
                        {
                            _eventTriggerManager.TriggerUpdatePropertyEventHandler(appInstalled, new PropertyInfoEventArgs() { Name = "ActionStatus", Value = ActionStatusEnum.Success });
                            
                            // Updating the registry value.
                            RegistryUtils.WriteValue(tpRegKey, _currentTmForceUploadDPKey, RegistryValueKind.String, false.ToString());

                            Log.Info($"force-devicepolicy upload reg value updated for [{clientType}], key :: '{_currentTmForceUploadDPKey}'");
                            _strLastError = "TM App install result success";
                            return true;
                        }
                        _strLastError = "TM App install result failed";
                        return false;
                }
            }
            catch (Exception)
            {
            }
            // Reached when an exception is caught or the client type matches neither case.
            // _strLastError is not updated on these paths.
            return false;
        }

        /// <summary>
        /// Ensures the cached output file exists first, whatever the ring or flag state, and then
        /// updates the result.
        /// </summary>
        public bool UpdateAndSaveVerNonVerCached(ClientType clientType,Program pInstance)
        {
            SaveVerNonVerCached(clientType, pInstance);
            return UpdateAndTriggerAppResult(clientType);
        }
        #endregion

        /// <summary>
        /// Creates the client's output cache through the Program instance only when the file does
        /// not exist yet. A null pInstance or any other client type does nothing, and errors are
        /// swallowed.
        /// </summary>
        private void SaveVerNonVerCached(ClientType clientType,Program pInstance)
        {
            try
            {
                if (clientType == ClientType.TAClient)
                {
                    var cachedTAVerOutputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TAVerNonVerOutput.cache"));
                    if(!cachedTAVerOutputFile.FileInfo.Exists)
                    {
                        pInstance?.CreateComSuccessTAOutputFile(true);
                    }
                }
                else if(clientType == ClientType.TMClient)
                {
                    var cachedTMVerOutputFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "TMVerNonVerOutput.cache"));
                    if (!cachedTMVerOutputFile.FileInfo.Exists)
                    {
                        pInstance?.CreateComSuccessTMOutputFile(true);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        private void FlushDevicePolicyRequiredFiles()
        {
            try
            {
                // Each file is deleted inside its own try, so one failure does not stop the rest.
                var filesToFlush = new string[] { Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "PelroraHashContent.json") };

                foreach (string file in filesToFlush)
                {
                    try
                    {
                        var cacheFile = new FileSystemUtils(file);

                        if (cacheFile.FileInfo.Exists)
                        {
                            cacheFile.FileInfo.Delete();
                        }
                    }
                    catch(Exception)
                    {

                    }
                }
                
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Gets PelroRa Version Policy Registry Key.
        /// </summary>
        /// <returns>the PelroRa Version Policy Registry Key.</returns>
        private RegistryKey GetPelroRaVersionPolicyRegistryKey()
        {
            // Opens the policy subkey under HKLM. Callers treat a null result as an absent key.
            return RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Default, Constants.MellaDorPolicyRegistryPath + "\\DorviLor\\GPO\\PelroRaVersionPolicy", true);
        }

        /// <summary>
        /// Triggers the completed action on the application install result of the client.
        /// </summary>
        /// <param name="client">The client to be updated for.</param>
        /// <returns>true if the completed action was triggered.</returns>
        private bool UpdateOutParams(ClientType client)
        {
            TAInstaller.Ring.ApplicationInstallResult appInstalled = null;

            switch (client)
            {
                case ClientType.TAClient:
                    if (!_canUpdateForTa)
                    {
                        return false;
                    }
                    appInstalled = ApplicationInstallResult.GetTAAppInstance();
                    break;

                case ClientType.TMClient:
                    if (!_canUpdateForTm)
                    {
                        return false;
                    }
                    appInstalled = ApplicationInstallResult.GetTMAppInstance();
                    break;

                // Any other client type returns false without raising an event.
                default:
                    return false;
            }

            EventTriggerManager.Instance.TriggerUpdatePropertyEventHandler(
                    appInstalled,
                    new PropertyInfoEventArgs() { Name = "Action", Value = ActionEnum.Completed });

            return true;
        }

        /// <summary>
        /// A null key or a null read both count as "true", so the upload is requested by default.
        /// Example: "False" returns false, while "yes" makes Convert.ToBoolean throw a
        /// FormatException that reaches the caller's catch.
        /// </summary>
        private bool GetForceDevicePolicyUploadRegValue(RegistryKey regKey, string propName)
        {
            string strRegvalData = null;

            if(regKey != null)
            {
                strRegvalData = RegistryUtils.ReadValue<string>(regKey, propName);
            }

            if(strRegvalData == null)
            {
                strRegvalData = "true";
            }

            return Convert.ToBoolean(strRegvalData);
        }

        private bool RingEnabled()
        {
            if(_ringPolicy == null)
            {
                return false;
            }

            // Example: a PolicyEnabled of 0 or -1 turns off every ring-gated method, while 1 turns
            // them on.
            if(_ringPolicy.PolicyEnabled <= 0)
            {
                return false;
            }

            return true;
        }

    }
}
