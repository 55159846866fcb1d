using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CommonHelperLibrary.Utils
{
    public static class CryptoUtils
    {
        /// <summary>
        /// SHA-256 of the file as uppercase hex without separators, the form the catalogs carry.
        /// </summary>
        public static string HashWithSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        public static byte[] HashWithSha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        public static byte[] HashWithHmacSha256(string data, byte[] key)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            }
        }

        /// <summary>
        /// Encrypts with DPAPI for the machine, so that a cache written by one account of the
        /// installer (SYSTEM task or an administrator) is read back by the other. Gives Base64 text.
        /// </summary>
        public static string EncryptString(string plainText)
        {
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses <see cref="EncryptString"/>; text it did not produce throws.
        /// </summary>
        public static string DecryptString(string encryptedText)
        {
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decrypted);
        }

        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        public static string Base64Decode(string base64Text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Text));
        }
    }
}
