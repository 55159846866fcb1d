/*
 * Writes one Information event that describes the certificates in a named LocalMachine certificate
 * store, but only on devices whose serial number or device id appears in configured allow-lists.
 * The constructor loads both lists from TAIConfig once. LogCertificateDetails then reads the
 * device serial and id, checks them against the lists and, on a match, joins each certificate's
 * SHA-256 id, subject CN, private-key flag and NotBefore into a single message. The device id
 * comes from registry values, with a second key as fallback. Each step catches its own exceptions,
 * so a failure yields empty values or no event instead of an error for the caller.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TAInstaller.Util
{
    public class CertificateLogHelper
    {
        /// <summary>
        /// These allow-lists are matched with List.Contains, which is exact, case-sensitive string
        /// equality. They start empty, so a config failure before assignment leaves logging
        /// disabled.
        /// </summary>
        List<string> DeviceIds = new List<string>();
        List<string> DeviceSNs = new List<string>();
        /// <summary>
        /// Name of the LocalMachine store that GetCerts enumerates.
        /// </summary>
        private const string CertContainerName = "HPPelroraCertStore";

        /// <summary>
        /// Constructor for 'CertificateLogHelper' class.
        /// </summary>
        public CertificateLogHelper()
        {
            InitializeDeviceListsFromConfig();
        }
        /// <summary>
        /// Read device Ids and Serial Numbers from config file for which certificates logging need to be enabled.
        /// </summary>
        void InitializeDeviceListsFromConfig()
        {
            try
            {
                var config = TAIConfig.GetInstance();

                // A missing key yields null, which is replaced with an empty list so later
                // Contains checks work on a list.
                DeviceIds = config.ReadList<string>("certificateLogs.deviceIds") ?? new List<string>();
                Log.Info($"DeviceIds enabled for certificate logs count - {DeviceIds?.Count}");

                DeviceSNs = config.ReadList<string>("certificateLogs.deviceSNs") ?? new List<string>();
                Log.Info($"DeviceSNs enabled for certificate logs count - {DeviceSNs?.Count}");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Log Certificates details to Event Log.
        /// </summary>
        public void LogCertificateDetails()
        {
            // Check whether device id or device serial no is present in configured lists i.e. certificate logs are enabled for this device.
            string deviceSN = string.Empty;
            string deviceId = string.Empty;
            // Both ref values are filled even when the result is false; they are used only in the
            // message below.
            bool areCertificateLogsSupported = AreCertificateLogsSupported(ref deviceSN, ref deviceId);

            // Log Certificate details if it is enabled.
            if (areCertificateLogsSupported)
            {
                try
                {
                    // The serial is recorded twice: DeviceSNR comes from the registry and
                    // DeviceSNB from SystemInfoUtils, so both sources appear side by side in the
                    // event.
                    string messageText = $"DeviceSNR = {GetDeviceSNFromRegistry()}; " +
                        $"DeviceSNB = {deviceSN}; " +
                        $"DeviceID = {deviceId}; " +
                        $"Certificate Log Details: ";

                    X509Certificate2Collection certificates = GetCerts();
                    messageText += $"Certificates count = {certificates.Count};";
                    // All certificates go into one growing string with one block per certificate;
                    // two certificates give blocks tagged '[0]' and '[1]'.
                    for (int certIndex = 0; certIndex < certificates.Count; certIndex++)
                    {
                        messageText += $"Certificate details for certificate [{certIndex}] :";

                        X509Certificate2 certificate = certificates[certIndex];

                        string certificateId = GetCertificateId(certificate);
                        messageText += $"CertificateID = {certificateId};";
                        messageText += $"CertificateCommonName = {GetCNFromCertificateSubject(certificate.Subject)};";
                        messageText += $"CertificateHasPrivateKey = {certificate.HasPrivateKey};";
                        messageText += $"CertificateNotBefore = {certificate.NotBefore};";
                    }

                    // One event is written per call. An exception while building the message, for
                    // example while opening the store, means nothing is written.
                    EventLogUtils.WriteEntryInEvents(
                        messageText,
                        EventLogEntryType.Information,
                        WindowsEventCodes.CertificateLogDetails,
                        nameof(CertificateLogHelper),
                        EventLogEntryType.Error,
                        "BRIDELINDiag"
                    );
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Get CN value from certificate subject
        /// </summary>
        private string GetCNFromCertificateSubject(string subject)
        {
            try
            {
                // Example: 'CN=Device01, O=Example' splits into 'CN=Device01' and ' O=Example';
                // the first part trims and splits into 'CN' and 'Device01', so 'Device01' is
                // returned. Only the first CN is used, and a subject with no CN gives an empty
                // string.
                string[] parts = subject.Split(',');
                foreach (var part in parts)
                {
                    string[] keyValue = part.Trim().Split('=');
                    if (keyValue.Length >= 2 && keyValue[0].Trim().Equals("CN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return keyValue[1];
                    }
                }
            }
            catch
            {

            }
            return string.Empty;
        }

        /// <summary>
        /// Returns certificate id by calculating sha256 hash of certificate raw bytes
        /// </summary>
        private string GetCertificateId(X509Certificate2 certificate)
        {
            string certificateId = string.Empty;
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    // BitConverter gives uppercase pairs joined by dashes, so bytes 0xAB 0x01
                    // become 'AB-01'. Removing the dashes and lowering gives 'ab01', so a full
                    // SHA-256 id is 64 lowercase hex characters.
                    certificateId = BitConverter.ToString(sha256.ComputeHash(certificate.RawData));
                }
                certificateId = certificateId.Replace("-", "");
                certificateId = certificateId.ToLower();
            }
            catch
            {
                
            }
            return certificateId;
        }
        /// <summary>
        /// Check whether device id or device serial no is present in configured lists i.e. certificate logs are enabled for this device.
        /// </summary>
        private bool AreCertificateLogsSupported(ref string deviceSn, ref string deviceId)
        {
            try
            {
                deviceSn = SystemInfoUtils.DeviceSerialNumber;
                deviceId = GetDeviceID();

                // The serial list is checked first. A match on either the serial or the id enables
                // logging; no match, empty lists or an exception give false.
                if (deviceSn != null && DeviceSNs != null)
                {
                    if (DeviceSNs.Contains(deviceSn))
                    {
                        return true;
                    }
                }

                if (deviceId != null && DeviceIds != null)
                {
                    if (DeviceIds.Contains(deviceId))
                    {
                        return true;
                    }
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Gets certificates from the certificate store.
        /// </summary>
        /// <returns>Certificates</returns>
        private X509Certificate2Collection GetCerts()
        {
            X509Store store = new X509Store(CertificateLogHelper.CertContainerName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            return store.Certificates;
        }

        /// <summary>
        /// Get device serial No from registry
        /// </summary>
        private string GetDeviceSNFromRegistry()
        {
            try
            {
                // Reads from the secondary registry key; a null value or any failure gives an
                // empty string, so the message still formats.
                RegistryKey registryKey = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Default, Constants.REGISTRY_TOUCHPOINT_MANAGER, true);
                return RegistryUtils.ReadValue<string>(registryKey, "serialNumber") ?? string.Empty;
            }
            catch
            {

            }
            return string.Empty;
        }

        /// <summary>
        /// Get Device Id from Registry
        /// </summary>
        private string GetDeviceID()
        {
            try
            {
                var is64Bit = Environment.Is64BitOperatingSystem;
                // Choosing the view from the OS bitness lets a 32-bit process read the 64-bit
                // registry on a 64-bit system.
                var hpaRegistryView = is64Bit ? RegistryView.Registry64 : RegistryView.Registry32;

                var registryKey = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, hpaRegistryView, Constants.MellaDorAgentRegistryPath, true);
                var registryKeyTma = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Default, Constants.REGISTRY_TOUCHPOINT_MANAGER, true);

                bool snrIdEnrolled = false;
                if (registryKey != null)
                {
                    // Convert.ToBoolean treats null as false and accepts 'true' or 'false' in any
                    // case. Any other text throws FormatException, which the catch turns into an
                    // empty device id.
                    snrIdEnrolled = Convert.ToBoolean(RegistryUtils.ReadValue<string>(registryKey, "SNRIDEnrolled"));
                }

                // Each value is read from the primary key first and falls back to the secondary
                // key when it is null or empty.
                var deviceIdHpaRegKey = RegistryUtils.ReadValue<string>(registryKey, "deviceId");
                if (string.IsNullOrEmpty(deviceIdHpaRegKey))
                {
                    deviceIdHpaRegKey = RegistryUtils.ReadValue<string>(registryKeyTma, "deviceId");
                }


                var deviceSnrIdHpaRegKey = RegistryUtils.ReadValue<string>(registryKey, "DeviceSNRID");
                if (string.IsNullOrEmpty(deviceSnrIdHpaRegKey))
                {
                    deviceSnrIdHpaRegKey = RegistryUtils.ReadValue<string>(registryKeyTma, "DeviceSNRID");
                }

                // When enrolled, the DeviceSNRID value is used as the device id; otherwise
                // deviceId is used. For example, SNRIDEnrolled 'True' with DeviceSNRID 'X1'
                // returns 'X1' even if deviceId is set.
                string deviceId = snrIdEnrolled == true ? deviceSnrIdHpaRegKey : deviceIdHpaRegKey;
                return deviceId ?? string.Empty;
            }
            catch
            {

            }
            return string.Empty;
        }
    }
}
