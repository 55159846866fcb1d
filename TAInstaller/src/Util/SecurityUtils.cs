using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TAInstaller.Util
{
    /// <summary>
    /// Authenticode checks: PE images in managed code, so they also run where WinVerifyTrust is
    /// missing; other files (MSI packages) through WinVerifyTrust.
    /// </summary>
    public static class SecurityUtils
    {
        private const string SpcIndirectDataOid = "1.3.6.1.4.1.311.2.1.4";
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// True when the file's Authenticode signature verifies and its signer's public key matches
        /// publicKeySha512: the Base64 SHA-512 digest of the raw public key, i.e. the content of the
        /// certificate's subjectPublicKey bit string as <see cref="X509Certificate.GetPublicKey"/>
        /// returns it. For a PE image the signature (PKCS#7 SignedData in the certificate table) is
        /// checked here and its signed image digest must equal the digest of the file; the
        /// certificate chain is not built, the pinned key is the trust anchor. Any other file (an
        /// MSI package) is verified by Windows' WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2),
        /// and its signer is read with <see cref="X509Certificate.CreateFromSignedFile"/>; where
        /// wintrust.dll is missing the file is refused. Unsigned files, broken signatures and other
        /// signers give false.
        /// </summary>
        public static bool VerifyFileSignature(FileInfo file, string publicKeySha512)
        {
            try
            {
                byte[] image = File.ReadAllBytes(file.FullName);
                if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z' || BitConverter.ToUInt32(image, BitConverter.ToInt32(image, 0x3C)) != 0x4550)
                {
                    if (!IsTrustedByWindows(file))
                    {
                        Log.Warning("'{0}' is not a PE image and Windows does not trust its signature.", file.FullName);
                        return false;
                    }
                    return IsSignedBy(file, X509Certificate.CreateFromSignedFile(file.FullName), publicKeySha512);
                }
                int optionalHeader = BitConverter.ToInt32(image, 0x3C) + 24;
                int checksum = optionalHeader + 64;
                // Data directory 4 (certificate table) of PE32 or PE32+.
                int securityEntry = optionalHeader + (BitConverter.ToUInt16(image, optionalHeader) == 0x20B ? 112 : 96) + 4 * 8;
                int tableOffset = BitConverter.ToInt32(image, securityEntry);
                int tableSize = BitConverter.ToInt32(image, securityEntry + 4);
                // WIN_CERTIFICATE: dwLength, wRevision, wCertificateType (2 = PKCS#7 SignedData), bCertificate.
                if (tableSize < 8 || BitConverter.ToUInt16(image, tableOffset + 6) != 2)
                {
                    Log.Warning("'{0}' carries no Authenticode signature.", file.FullName);
                    return false;
                }
                int position = tableOffset + 8;
                int signatureLength = ReadHeader(image, ref position, 0x30) + position - tableOffset - 8;
                var signedCms = new SignedCms();
                signedCms.Decode(image.Skip(tableOffset + 8).Take(signatureLength).ToArray());
                signedCms.CheckSignature(true);
                if (signedCms.ContentInfo.ContentType.Value != SpcIndirectDataOid || signedCms.SignerInfos.Count != 1)
                {
                    Log.Warning("'{0}' carries no Authenticode content.", file.FullName);
                    return false;
                }

                // SpcIndirectDataContent ::= SEQUENCE { data SEQUENCE, messageDigest DigestInfo }
                byte[] content = signedCms.ContentInfo.Content;
                position = 0;
                ReadHeader(content, ref position, 0x30);
                int dataLength = ReadHeader(content, ref position, 0x30);
                position += dataLength;
                ReadHeader(content, ref position, 0x30);
                int algorithmEnd = ReadHeader(content, ref position, 0x30) + position;
                string digestOid = ReadOid(content, ref position);
                position = algorithmEnd;
                int digestLength = ReadHeader(content, ref position, 0x04);
                byte[] signedDigest = content.Skip(position).Take(digestLength).ToArray();

                // The image digest leaves out the checksum, the certificate table entry and the table.
                using (HashAlgorithm hash = CreateHash(digestOid))
                {
                    hash.TransformBlock(image, 0, checksum, null, 0);
                    hash.TransformBlock(image, checksum + 4, securityEntry - checksum - 4, null, 0);
                    hash.TransformBlock(image, securityEntry + 8, tableOffset - securityEntry - 8, null, 0);
                    hash.TransformFinalBlock(image, tableOffset + tableSize, image.Length - tableOffset - tableSize);
                    if (!hash.Hash.SequenceEqual(signedDigest))
                    {
                        Log.Warning("'{0}' was changed after it was signed.", file.FullName);
                        return false;
                    }
                }

                return IsSignedBy(file, signedCms.SignerInfos[0].Certificate, publicKeySha512);
            }
            catch (Exception ex)
            {
                Log.Warning("Signature of '" + file?.FullName + "' could not be verified.", ex);
                return false;
            }
        }

        private static bool IsSignedBy(FileInfo file, X509Certificate signer, string publicKeySha512)
        {
            using (var sha512 = SHA512.Create())
            {
                if (Convert.ToBase64String(sha512.ComputeHash(signer.GetPublicKey())) != publicKeySha512)
                {
                    Log.Warning("'{0}' is signed by '{1}', not by the expected key.", file.FullName, signer.Subject);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether WinVerifyTrust accepts the file's signature and content.
        /// </summary>
        internal static bool IsTrustedByWindows(FileInfo file)
        {
            IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.WinTrustFileInfo)));
            Marshal.StructureToPtr(new NativeMethods.WinTrustFileInfo { pcwszFilePath = file.FullName }, fileInfo, false);
            try
            {
                return NativeMethods.WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, new NativeMethods.WinTrustData { pFile = fileInfo }) == NativeMethods.NoError;
            }
            finally
            {
                Marshal.DestroyStructure(fileInfo, typeof(NativeMethods.WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfo);
            }
        }

        /// <summary>
        /// Reads a DER tag and length at position, moves position to the content and returns its length.
        /// </summary>
        private static int ReadHeader(byte[] der, ref int position, byte tag)
        {
            if (der[position++] != tag)
            {
                throw new CryptographicException("Unexpected ASN.1 tag " + der[position - 1] + ", expected " + tag + ".");
            }
            int length = der[position++];
            if (length > 0x80)
            {
                int lengthBytes = length & 0x7F;
                for (length = 0; lengthBytes > 0; lengthBytes--)
                {
                    length = (length << 8) | der[position++];
                }
            }
            return length;
        }

        private static string ReadOid(byte[] der, ref int position)
        {
            int end = ReadHeader(der, ref position, 0x06) + position;
            var oid = new StringBuilder().Append(der[position] / 40).Append('.').Append(der[position] % 40);
            long arc = 0;
            for (position++; position < end; position++)
            {
                arc = (arc << 7) | (der[position] & 0x7Fu);
                if (der[position] < 0x80)
                {
                    oid.Append('.').Append(arc);
                    arc = 0;
                }
            }
            return oid.ToString();
        }

        private static HashAlgorithm CreateHash(string oid)
        {
            switch (oid)
            {
                case "1.3.14.3.2.26":
                    return SHA1.Create();
                case "2.16.840.1.101.3.4.2.1":
                    return SHA256.Create();
                case "2.16.840.1.101.3.4.2.2":
                    return SHA384.Create();
                case "2.16.840.1.101.3.4.2.3":
                    return SHA512.Create();
                default:
                    throw new CryptographicException("Unsupported image digest algorithm " + oid + ".");
            }
        }
    }
}
