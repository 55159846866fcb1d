/*
 * Declares WinHTTP's proxy-discovery calls for platform invoke, together with the flag constants
 * and sequential Unicode structs those calls take. The calls cover opening and closing a session
 * handle, resolving the proxy for a URL from auto-proxy options, and reading the current user's
 * Internet Explorer proxy settings.
 */
using System;
using System.Runtime.InteropServices;

namespace TAInstaller.Util
{
    /// <summary>
    /// Access-type constants go to WinHttpOpen's dwAccessType. AUTOPROXY flags are combined into
    /// WINHTTP_AUTOPROXY_OPTIONS.dwFlags, and AUTO_DETECT_TYPE flags go in dwAutoDetectFlags.
    /// </summary>
    public class Win32ProxyApi
    {
        public const int WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0x00000000;
        public const int WINHTTP_ACCESS_TYPE_NO_PROXY = 0x00000001;
        public const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 0x00000003;
        public const int WINHTTP_AUTOPROXY_AUTO_DETECT = 0x1;
        public const int WINHTTP_AUTOPROXY_CONFIG_URL = 0x2;
        public const int WINHTTP_AUTOPROXY_RUN_INPROCESS = 0x10000;
        public const int WINHTTP_AUTOPROXY_RUN_OUTPROCESS_ONLY = 0x20000;

        /// <summary>
        /// Returns false on failure. Because SetLastError is true, the failure code is kept for
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyForUrl", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool
            WinHttpGetProxyForUrl(
            IntPtr hSession,
            string lpcwszUrl,
            ref WINHTTP_AUTOPROXY_OPTIONS pAutoProxyOptions,
            ref WINHTTP_PROXY_INFO pProxyInfo);

        /// <summary>
        /// Returns IntPtr.Zero on failure. A non-zero handle is released with WinHttpCloseHandle,
        /// and IntPtr.Zero is passed for proxy name and bypass with the default or no-proxy access
        /// types.
        /// </summary>
        [DllImport("winhttp.dll", EntryPoint = "WinHttpOpen", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr
            WinHttpOpen(
            string pwszUserAgent,
            int dwAccessType,
            IntPtr pwszProxyName,
            IntPtr pwszProxyBypass,
            int dwFlags);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpCloseHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool
            WinHttpCloseHandle(
            IntPtr hInternet);

        [DllImport("winhttp.dll", SetLastError = true)]
        public static extern bool WinHttpGetIEProxyConfigForCurrentUser(
          ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

        /// <summary>
        /// The runtime can overwrite the thread's last error between calls. For the SetLastError
        /// imports above, Marshal.GetLastWin32Error gives the saved value.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        public const int WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
        public const int WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;

        /// <summary>
        /// Field order and 32-bit widths must match the native struct. dwAutoDetectFlags is used
        /// with the auto-detect flag, and lpszAutoConfigUrl with the config-URL flag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_AUTOPROXY_OPTIONS
        {

            [MarshalAs(UnmanagedType.U4)]
            public int dwFlags;

            [MarshalAs(UnmanagedType.U4)]
            public int dwAutoDetectFlags;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszAutoConfigUrl;

            public IntPtr lpvReserved;

            [MarshalAs(UnmanagedType.U4)]
            public int dwReserved;

            [MarshalAs(UnmanagedType.Bool)]
            public bool fAutoLoginIfChallenged;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            /// <summary>
            /// Uses default bool marshaling, a four-byte Win32 BOOL that matches the native field.
            /// </summary>
            public bool fAutoDetect;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszAutoConfigUrl;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszProxy;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszProxyBypass;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_PROXY_INFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwAccessType;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszProxy;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszProxyBypass;
        }
    }
}
