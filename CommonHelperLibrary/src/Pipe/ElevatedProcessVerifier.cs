using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CommonHelperLibrary.Utils;

namespace CommonHelperLibrary.Pipe
{
    public static class ElevatedProcessVerifier
    {
        private const uint TOKEN_QUERY = 0x0008;
        private const int TokenElevation = 20;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out SafeTokenHandle token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(SafeTokenHandle token, int informationClass, out int information,
            int length, out int returnLength);

        /// <summary>
        /// True when the token of <paramref name="process"/> is elevated; false also when the token
        /// cannot be read.
        /// </summary>
        public static bool IsProcessElevated(Process process)
        {
            if (!OpenProcessToken(process.Handle, TOKEN_QUERY, out SafeTokenHandle token))
            {
                return false;
            }
            using (token)
            {
                return GetTokenInformation(token, TokenElevation, out int elevated, sizeof(int), out int _) && elevated != 0;
            }
        }
    }
}
