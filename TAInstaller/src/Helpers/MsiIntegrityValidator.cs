/*
 * Checks an installer file against two things: an expected SHA-256 hash from the supplied
 * IMsiBinariesValidator and a file signature check. The file is accepted only when both pass. On
 * any failure it builds a message naming the failed checks, logs it and writes it to two event
 * sources, then returns false; exceptions are logged as errors and also give false.
 */
using System;
using System.Diagnostics;
using System.IO;
using CommonHelperLibrary.Utils;
using TAInstaller.Interfaces;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    public class MsiIntegrityValidator
    {
        private readonly IMsiBinariesValidator _msiValidator;
        private readonly string _filePath = string.Empty;

        /// <summary>
        /// catalog may be null; in that case no expected hash exists and the hash check fails.
        /// </summary>
        public MsiIntegrityValidator(string filePath, IMsiBinariesValidator catalog)
        {
            _filePath = filePath;
            _msiValidator = catalog;
        }

        public bool VerifySignViaHashAndCert(string callerName, out string devicePolicyMsg)
        {
            devicePolicyMsg = string.Empty;
            bool result = false;
            try
            {
                FileInfo fileInfo = new FileInfo(_filePath);
                Log.Info($"Verifying signature via hash '{fileInfo.Name}'.");

                // An empty expected hash or a missing local file leaves result false. The
                // signature check still runs afterwards, so the message can name both failures.
                var msiSha256Hash = _msiValidator?.GetSha256Hash();
                if (!string.IsNullOrWhiteSpace(msiSha256Hash))
                {
                    var localFileSha256Hash = fileInfo.Exists
                        ? CryptoUtils.HashWithSha256(fileInfo.FullName) : string.Empty;
                    if (!string.IsNullOrWhiteSpace(localFileSha256Hash))
                    {
                        // Uses exact string equality, so both hashes must be in the same text form
                        // to match.
                        if (msiSha256Hash == localFileSha256Hash)
                        {
                            Log.Info($"Hash validated for '{fileInfo.Name}'");
                            result = true;
                        }
                        else
                        {
                            Log.Info($"Hash not matched for '{fileInfo.Name}', " +
                                $"{localFileSha256Hash}/{msiSha256Hash}, for '{fileInfo}'");
                        }
                    }
                }
                else
                {
                    Log.Warning($"No hash found for '{fileInfo.Name}', path '{fileInfo}'.");
                }

                Log.Info($"Verifying signature via cert '{fileInfo.Name}'.");
                // The fixed string argument is passed unchanged to
                // SecurityUtils.VerifyFileSignature.
                var isSignedByHP = SecurityUtils.VerifyFileSignature(fileInfo,
                    "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw==");
                if (result && isSignedByHP)
                {
                    Log.Info($"'{fileInfo.Name}' has valid signature & sha256-Hash");
                    return true;
                }

                // The message is built from the quoted file name plus the failed checks, then
                // trimmed. For example, a matching hash with a failed signature gives "'setup.msi'
                // has invalid signature".
                devicePolicyMsg = devicePolicyMsg.Trim();
                devicePolicyMsg += $" '{fileInfo.Name}'";
                if (!isSignedByHP && !result)
                {
                    devicePolicyMsg += " has invalid signature & sha256-Hash";
                }
                else
                {
                    if (!isSignedByHP)
                    {
                        devicePolicyMsg += " has invalid signature";
                    }
                    else if (!result)
                    {
                        devicePolicyMsg += " has invalid sha256-Hash";
                    }
                }
                devicePolicyMsg = devicePolicyMsg.Trim();

                Log.Warning(devicePolicyMsg);
                // The same message is written to both event sources.
                EventLogUtils.WriteEntryInEvents(devicePolicyMsg, EventLogEntryType.Information,
                    WindowsEventCodes.Invalid_Sha256Hash_Signature, string.Empty, EventLogEntryType.Error, "HPTADiag");
                EventLogUtils.WriteEntryInEvents(devicePolicyMsg, EventLogEntryType.Information,
                    WindowsEventCodes.Invalid_Sha256Hash_Signature, string.Empty, EventLogEntryType.Error, "BRIDELINDiag");
            }
            catch (Exception ex)
            {
                Log.Error("Touchpoint Analytics Client is not signed by IXVEVO. Not installing existing..." + ex.Message);
            }
            // Reached on every failure path; after an exception, devicePolicyMsg holds whatever
            // had been built before the throw.
            return false;
        }
    }
}
