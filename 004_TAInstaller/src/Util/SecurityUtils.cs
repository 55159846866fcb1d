using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;

namespace TAInstaller.Util
{
    /// <summary>
    /// Authenticode checks in managed code, so they also run where WinVerifyTrust is missing.
    /// </summary>
    public static class SecurityUtils
    {
        private const string SpcIndirectDataOid = "1.3.6.1.4.1.311.2.1.4";

        /// <summary>
        /// True when file is a PE image whose Authenticode signature (PKCS#7 SignedData in the
        /// certificate table) verifies, whose signed image digest equals the digest of the file,
        /// and whose signer's public key matches publicKeySha512: the Base64 SHA-512 digest of the
        /// raw public key, i.e. the content of the certificate's subjectPublicKey bit string as
        /// <see cref="System.Security.Cryptography.X509Certificates.X509Certificate.GetPublicKey"/>
        /// returns it. The certificate chain is not built: the pinned key is the trust anchor.
        /// Unsigned files, broken signatures, other signers and files that are not PE images (MSI
        /// packages among them) give false.
        /// </summary>
        public static bool VerifyFileSignature(FileInfo file, string publicKeySha512)
        {
            try
            {
                byte[] image = File.ReadAllBytes(file.FullName);
                if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z' || BitConverter.ToUInt32(image, BitConverter.ToInt32(image, 0x3C)) != 0x4550)
                {
                    Log.Warning("'{0}' is not a PE image; its signature cannot be verified.", file.FullName);
                    return false;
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

                using (var sha512 = SHA512.Create())
                {
                    string signerKey = Convert.ToBase64String(sha512.ComputeHash(signedCms.SignerInfos[0].Certificate.GetPublicKey()));
                    if (signerKey != publicKeySha512)
                    {
                        Log.Warning("'{0}' is signed by '{1}', not by the expected key.", file.FullName, signedCms.SignerInfos[0].Certificate.Subject);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("Signature of '" + file?.FullName + "' could not be verified.", ex);
                return false;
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
