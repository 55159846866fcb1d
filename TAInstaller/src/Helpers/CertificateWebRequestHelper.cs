/*
 * Decides whether TLS certificate pinning is active, downloads pinset files through
 * CertificatePinUtil, and checks server certificates against them in a process-wide
 * ServicePointManager validation callback. The static constructor creates one shared instance, and
 * its validation strategy and collection set decide how PinDomainCertificate turns each
 * certificate into an identifier and which pinset it is checked against. ManagePinset is the entry
 * point: it runs retried leaf and root downloads, and TryDownloadPinset switches the callback off
 * or on around each download. Whether pinning is on comes from a registry policy value, which
 * takes precedence over the setting reported by CertificatePinUtil.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    internal class CertificateWebRequestHelper
    {
        /// <summary>
        /// Set once when the type initializes: true or false only when the registry policy names an
        /// explicit choice, otherwise null.
        /// </summary>
        static System.Nullable<bool> _policy = GetPolicyForPinning();
        /// <summary>
        /// Null when _certUtil failed to construct, so only an explicit false from
        /// CertificatePinUtil counts as "not supported".
        /// </summary>
        private static System.Nullable<bool> _feature => _certUtil?.IsFeatureSupport;
        private static bool _enabled
        {
            get
            {
                if (false == _feature)
                {
                    return false;
                }

                // Order of precedence: an unsupported feature always disables pinning, then the
                // registry policy, then CertificatePinUtil.IsEnabled, and false when neither gives
                // a value.
                return _policy ?? _certUtil?.IsEnabled ?? false;
            }
        }
        private static CertificateWebRequestHelper _instance;
        private static CertificatePinUtil _certUtil;
        public static bool IsPinningApplied { get; private set; } = false;
        internal string _leafurl;
        /// <summary>
        /// Appended to the event text when a failed pin check is reported as passed.
        /// </summary>
        private const string failureMessage = " Bypassing with actual::false return::true ";
        private ValidationStrategy _validationstartegy;
        private CollectionSet _validationset;
        private static int downloadRetries = 0;
        /// <summary>
        /// Retry loops compare with &lt;=, so a value of 1 allows two attempts: retry counts 0 and
        /// 1.
        /// </summary>
        private static int MAX_RETRY_COUNT = 1;

        /// <summary>
        /// Exceptions are logged and swallowed, so _instance or _certUtil can stay null, and later
        /// static calls depend on them.
        /// </summary>
        static CertificateWebRequestHelper()
        {
            try
            {
                if (_instance == null)
                {
                    _instance = new CertificateWebRequestHelper();
                }
                _certUtil = new CertificatePinUtil();
            }
            catch (Exception ex)
            {
                Log.Error("Error initializing object of CertificateWebRequestHelper : " + ex.Message);
            }
        }

        /// <summary>
        /// Default state: raw certificate data checked against the root pinset, with the leaf
        /// pinset URL kept to recognise callers.
        /// </summary>
        private CertificateWebRequestHelper()
        {
            _leafurl = Constants.LeafPinsetURL;
            _validationstartegy = ValidationStrategy.ValidateCertData;
            _validationset = CollectionSet.RootPinset;
        }

        public static void UpdateStrategy(ValidationStrategy strategy, CollectionSet pinsetCollection)
        {
            UseValidationStartegy(strategy);
            UseCollectionSet(pinsetCollection);
        }

        /// <summary>
        /// Changes the shared instance, so the new strategy applies to every later callback on any
        /// request.
        /// </summary>
        public static void UseValidationStartegy(ValidationStrategy strategy)
        {
            _instance._validationstartegy = strategy;
            return;
        }

        public static void UseCollectionSet(CollectionSet pinset)
        {
            _instance._validationset = pinset;
            Log.Info($"Using {pinset}");
            return;
        }

        /// <summary>
        /// Enables Validation request to be used instead of embedded cert.
        /// </summary>
        /// <param name="strategy">ValidationStrategy with which to Validate.</param>
        /// <param name="pinset">The collection set from where to validate..</param>
        public static void EnableValidationRequests(ValidationStrategy strategy = ValidationStrategy.ValidateCertData, CollectionSet pinset = CollectionSet.LeafPinset)
        {
            // Failures are logged and not rethrown, so callers get no signal that the callback was
            // not attached.
            try
            {
                // The embedded root pinset needs no network check, so no callback is added for it.
                if (pinset == CollectionSet.RootPinsetEmbedded)
                {
                    Log.Info($"No need to enable certificate validation callback for pinset type '{pinset}'");
                    return;
                }

                Log.Info($"Enabling certificate validation callback : {_enabled}");
                // When pinning is off, nothing changes: IsPinningApplied and the current strategy
                // keep their values.
                if (_enabled)
                {
                    IsPinningApplied = true;
                    UpdateStrategy(strategy, pinset);
                    // Attached with +=, so each call that reaches this line adds another
                    // subscription of the same handler.
                    ServicePointManager.ServerCertificateValidationCallback += PinDomainCertificate;
                }

            }
            catch (Exception ex)
            {
                Log.Error("Error enabling certificate validation callback : " + ex.Message);
            }

            return;
        }

        /// <summary>
        /// Disable all Validation requests and use embedded cert
        /// </summary>
        public static void DisableValidationRequests()
        {
            Log.Info("Disabling certificate pinning callback");
            IsPinningApplied = false;
            // Assigning null clears every handler on the process-wide callback, not only
            // PinDomainCertificate.
            ServicePointManager.ServerCertificateValidationCallback = null;
            return;
        }

        /// <summary>
        /// Decides and calls PinsetDownloader following certain rules.
        /// </summary>
        /// <param name="caller">Caller url if valid if certificate pinning update in progress.</param>
        public static bool ManagePinset(string caller = "")
        {
            // Only the leaf result is returned; the root download result is used just for its side
            // effects and is otherwise ignored.
            try
            {
                bool leafres = _instance.GetLeafPinset(caller);
                // An empty caller means a full refresh, so the root pinset is fetched as well;
                // when a caller URL is given, only the leaf path runs.
                if (string.IsNullOrEmpty(caller))
                {
                    _instance.GetRootPinset();
                }

                return leafres;
            }
            catch (Exception ex)
            {
                Log.Error("Error in ManagePinset() : " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Checks if Certificate Pinning callback is to be enabled.
        /// </summary>
        /// <returns>true if opted into.</returns>
        private static bool? GetPolicyForPinning()
        {
            // Maps the policy's "Disable" string to its opposite: "true" gives false (pinning off)
            // and "false" gives true, compared case-insensitively; a missing key, a missing value
            // or any other text gives null.
            bool? result = null;

            using (var regTaPolicies = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Path.Combine(Constants.PelroRaAppGPOPolicyPath, "CertificatePinningPolicy"), false))
            {
                if (regTaPolicies != null)
                {
                    switch (RegistryUtils.ReadValue<string>(regTaPolicies, "Disable"))
                    {
                        case null:
                            break;
                        case string t when t.Equals("true", StringComparison.OrdinalIgnoreCase):
                            result = false;
                            break;
                        case string t when t.Equals("false", StringComparison.OrdinalIgnoreCase):
                            result = true;
                            break;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Tries the embedded root pinset and then the downloaded one, retrying the pair while the
        /// result is false; exceptions are only logged.
        /// </summary>
        private bool GetRootPinset()
        {
            int count = 0;
            bool res = false;
            while (!res && count <= MAX_RETRY_COUNT)
            {
                Log.Info($"Pinset retry count {count} of [max{MAX_RETRY_COUNT}]");
                // Waits 0 seconds before the first attempt and 30 before the second, per
                // GetSleepDuration.
                Thread.Sleep(GetSleepDuration(count));
                string error = string.Empty;
                try
                {
                    Log.Info("Getting root pinset...");
                    // TryDownloadPinset stops at the first set that succeeds, so RootPinset is
                    // fetched only when the embedded set fails or throws.
                    res = TryDownloadPinset(CollectionSet.RootPinsetEmbedded, CollectionSet.RootPinset);
                    Log.Info("Success");
                }
                catch (Exception ex)
                {
                    error += "Got exception for root pinset: " + ex.Message;
                }
                finally
                {
                    Log.Info(error);
                    count++;
                }
            }

            Log.Info($"Result : {res}");
            return res;
        }

        private bool GetLeafPinset(string caller)
        {
            // A caller equal to the leaf pinset URL is answered with a root pinset fetch instead
            // of another leaf download.
            if (string.Equals(caller, _instance._leafurl))
            {
                return GetRootPinset();
            }
            else
            {
                // The counter is static and reset here, so each call gets a fresh two-attempt
                // budget.
                downloadRetries = 0;
                bool resleaf = false;
                while (!resleaf && downloadRetries <= MAX_RETRY_COUNT)
                {
                    Thread.Sleep(GetSleepDuration(downloadRetries));
                    string error = string.Empty;
                    Log.Info($"Pinset retry count {downloadRetries}");

                    try
                    {
                        Log.Info("Getting leaf pinset...");
                        resleaf = TryDownloadPinset(CollectionSet.LeafPinset);
                        Log.Info("Success");
                    }
                    catch (Exception ex)
                    {
                        error += "Got exception for leaf pinset: " + ex.Message;
                    }
                    finally
                    {
                        Log.Info(error);
                        downloadRetries++;
                    }
                }
                return resleaf;
            }
        }

        /// <summary>
        /// Tries each requested set in order and returns true at the first successful download;
        /// false when all fail.
        /// </summary>
        private bool TryDownloadPinset(params CollectionSet[] pinsetCollection)
        {
            foreach (CollectionSet pinset in pinsetCollection)
            {
                switch (pinset)
                {
                    // Root pinsets are fetched with the pinning callback removed, because they are
                    // what the later checks rely on.
                    case CollectionSet.RootPinset:
                    case CollectionSet.RootPinsetEmbedded:
                        DisableValidationRequests();
                        break;
                    default:
                        // A leaf pinset is fetched with pinning on, checking the server against
                        // the root pinset with raw certificate data.
                        EnableValidationRequests(ValidationStrategy.ValidateCertData, CollectionSet.RootPinset);
                        break;
                }

                Log.Info("Getting pinset");
                try
                {
                    bool res = _certUtil.DownloadPinsetFile(pinset);
                    if (res)
                    {
                        return res;
                    }
                }
                catch (Exception ex)
                {
                    string msg = $"Exception while getting {pinset}. {ex.Message}";
                    Log.Warning(msg);
                    EventLogUtils.WriteEntryInEvents(msg
                        , EventLogEntryType.Information
                        , WindowsEventCodes.CertPinDownloadFailure
                        , typeof(CertificateWebRequestHelper).Name
                        , EventLogEntryType.Information
                        , "HPTAClient");

                    // Only a leaf failure is rethrown, to the retry loop in GetLeafPinset; a root
                    // failure falls through to the next set in the list.
                    if (CollectionSet.LeafPinset == pinset)
                    {
                        throw ex;
                    }
                }
                finally
                {
                    // Enable Before Iterating to Cert Validation callback
                    EnableValidationRequests(_instance._validationstartegy, CollectionSet.LeafPinset);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true to accept the TLS connection. Pinning disabled accepts everything, any
        /// platform SSL error rejects it, and otherwise the request host and chain are checked
        /// against the chosen pinset.
        /// </summary>
        private static bool PinDomainCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {

            if (false == _enabled)
            {
                return true;
            }

            if (null == certificate || sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
            {
                _instance.LogCertificateError(certificate, chain, sslPolicyErrors);
                return false;
            }

            // Validate host for every request.
            WebRequest req = (WebRequest)sender;
            // Assumes the sender is a WebRequest, because the pin lookup is keyed on the host of
            // the request URI.
            string host = req.RequestUri.Host;
            bool valid = false;

            // Look through chain's certificates
            X509ChainElementCollection chainElementCollection = chain.ChainElements;
            int size = chainElementCollection.Count;

            if (size > 0)
            {
                X509Certificate2 thumbprintToVerify;
                // Root pinset: walk the chain from its last element (the root end) toward element
                // 0 and accept on the first pinned certificate. Any other set checks only element
                // 0, the server's own certificate.
                switch (_instance._validationset)
                {
                    case CollectionSet.RootPinset:

                        bool flag = false;
                        for (int i = size - 1; i >= 0; i--)
                        {
                            thumbprintToVerify = new X509Certificate2(chainElementCollection[i].Certificate);
                            flag = _instance.CheckPinStatus(host, thumbprintToVerify);
                            if (flag)
                            {
                                break;
                            }
                        }
                        valid = flag;
                        break;

                    // For example, with a chain of three, LeafPinset checks index 0 only, while
                    // RootPinset tries 2, then 1, then 0.
                    default:
                        thumbprintToVerify = new X509Certificate2(chainElementCollection[0].Certificate);
                        valid = _instance.CheckPinStatus(host, thumbprintToVerify);
                        break;
                }
            }
            else
            {
                // An empty chain leaves valid false, so the request is rejected unless LogAndPass
                // applies.
                Log.Info("Certificate is null\n");
            }

            // With LogAndPass set, a failed check is written to the event log and the connection
            // is still accepted; the proxy is included so the failure can be traced.
            if (_certUtil.LogAndPass && !valid)
            {
                string message = $"[{"PelroRaUpdater"}] Started pinning for {host}. Failed pinning for {_instance._validationset}. ";
                if (req.Proxy != null)
                {
                    message += $" Used proxy : "+req.Proxy?.ToString();
                }
                EventLogUtils.WriteEntryInEvents(message + failureMessage
                        , EventLogEntryType.Information
                        , WindowsEventCodes.CertPinForcedSuccess
                        , typeof(CertificatePinUtil).Name
                        , EventLogEntryType.Information
                        , "HPTADiag");
                return true;
            }

            return valid;
        }

        /// <summary>
        /// Applies the current strategy and collection set of this instance, so their values at
        /// callback time decide the outcome.
        /// </summary>
        private bool CheckPinStatus(string reqHost, X509Certificate2 certToVerify)
        {
            // Get certificate identifier based on validation startegy
            string certIdentifier = GetCertificateIdentifier(certToVerify);
            return _certUtil.IsValidCertificatePinned(reqHost, certIdentifier, _validationset);
        }

        /// <summary>
        /// Turns the certificate into the Base64 string that is compared with pinset entries: the
        /// full DER data, only the public key, or the hash, depending on the strategy. A strategy
        /// not listed falls back to an empty byte array.
        /// </summary>
        private string GetCertificateIdentifier(X509Certificate2 certificate)
        {
            byte[] dataToVerify = null;
            switch (_validationstartegy)
            {
                case ValidationStrategy.ValidateCertData:
                    dataToVerify = certificate.GetRawCertData();
                    break;

                case ValidationStrategy.ValidatePubKey:
                    dataToVerify = certificate.GetPublicKey();
                    break;

                case ValidationStrategy.ValidateThumbprint:
                    dataToVerify = certificate.GetCertHash();
                    break;
            }

            return Convert.ToBase64String(dataToVerify ?? new byte[0]);
        }

        /// <summary>
        /// Logging only. "Untrusted root" is reported when a self-signed certificate hits
        /// UntrustedRoot, "Invalid Certificate" for any other non-NoError status, and "Unknown
        /// Error" when there were no chain errors.
        /// </summary>
        private void LogCertificateError(X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (null == certificate)
            {
                Log.Warning("Null Certificate");
            }

            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) > 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                         (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            Log.Warning("Untrusted root");
                        }
                        else if (status.Status != X509ChainStatusFlags.NoError)
                        {
                            Log.Warning("Invalid Certificate");
                        }
                    }
                }
                Log.Warning("No Error Found");
                return;
            }
            Log.Warning("Unknown Error");
        }

        /// <summary>
        /// Define the time to wait before next check.
        /// </summary>
        /// <param name="retryCount">Retry count of attempt.</param>
        /// <param name="waitingThread">Check to differentiate between the processing thread and waiting thread.</param>
        /// <returns>TimeSpan to wait.</returns>
        private TimeSpan GetSleepDuration(int retryCount, bool waitingThread = false)
        {
            int sleepTime = 0;
            // Linear backoff: retry 0 waits 0 seconds, retries 1 to 4 wait 30 times the count (30,
            // 60, 90, 120), and retry 5 or later waits 300; a waiting thread adds 15 seconds.
            if (retryCount == 0)
            {
                sleepTime = 0;
            }
            else if (retryCount < 5)
            {
                sleepTime = (retryCount) * 30;
            }
            else
            {
                sleepTime = 300;
            }

            if (waitingThread)
            {
                sleepTime += 15;
            }

            Log.Info($"Sleeping for {sleepTime} seconds");
            return TimeSpan.FromSeconds(sleepTime);
        }
    }
}
