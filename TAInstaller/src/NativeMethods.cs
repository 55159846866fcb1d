using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TAInstaller
{
    /// <summary>
    /// Numbers mirror the Windows Installer INSTALLSTATE values and must not change. REMOVED and
    /// ADVERTISED share 1, as in that API.
    /// </summary>
    internal enum INSTALLSTATE 
    {
        INSTALLSTATE_NOTUSED = -7,  // component disabled
        INSTALLSTATE_BADCONFIG = -6,  // configuration data corrupt
        INSTALLSTATE_INCOMPLETE = -5,  // installation suspended or in progress
        INSTALLSTATE_SOURCEABSENT = -4,  // run from source, source is unavailable
        INSTALLSTATE_MOREDATA = -3,  // return buffer overflow
        INSTALLSTATE_INVALIDARG = -2,  // invalid function argument
        INSTALLSTATE_UNKNOWN = -1,  // unrecognized product or feature
        INSTALLSTATE_BROKEN = 0,  // broken
        INSTALLSTATE_ADVERTISED = 1,  // advertised feature
        INSTALLSTATE_REMOVED = 1,  // component being removed (action state, not settable)
        INSTALLSTATE_ABSENT = 2,  // uninstalled (or action state absent but clients remain)
        INSTALLSTATE_LOCAL = 3,  // installed on local drive
        INSTALLSTATE_SOURCE = 4,  // run from source, CD or net
        INSTALLSTATE_DEFAULT = 5 
    };

    internal static class NativeMethods
    {
        /// <summary>
        /// Equals Windows ERROR_SUCCESS. Compare MSI call results against it.
        /// </summary>
        internal const int NoError = 0;

        /// <summary>
        /// P/Invoke to the MsiEnumRelatedProducts function
        /// </summary>
        /// <param name="upgradeCode">UpgradeCode to search for</param>
        /// <param name="reserved">Reserved, must have value of "0"</param>
        /// <param name="productIndex">Index of the product return</param>
        /// <param name="productBuf">Buffer for related product</param>
        /// <returns>
        /// ERROR_SUCCESS,
        /// ERROR_INVALID_PARAMETER,
        /// ERROR_NO_MORE_ITEMS,
        /// ERROR_MORE_DATA
        /// </returns>
        /// <remarks>
        /// Documentation for MsiEnumRelatedProducts
        /// http://msdn.microsoft.com/en-us/library/aa372467.aspx
        /// </remarks>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEnumRelatedProducts", SetLastError = true)]
        internal static extern Int32
            MsiEnumRelatedProducts(
            String lpUpgradeCode,
            Int32 dwReserved,
            Int32 iProductIndex,
            StringBuilder lpProductBuf);

        /// <summary>
        /// cchValueBuf counts characters, not bytes. On ERROR_MORE_DATA it returns the length
        /// needed without the terminating null, so add one before retrying.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfo", SetLastError = true)]
        internal static extern int MsiGetProductInfo(string product, string property,
           StringBuilder valueBuf,ref int cchValueBuf);

        /// <summary>
        /// Returns the state itself rather than an error code. UNKNOWN (-1) means the product code
        /// is not registered.
        /// </summary>
        [DllImport("Msi.dll", CharSet = CharSet.Unicode)]
        internal static extern INSTALLSTATE MsiQueryProductState(string lpProductCode);

        /// <summary>
        /// Verifies a file's signature with the action given; 0 when it is trusted.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        internal static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

        /// <summary>
        /// WINTRUST_FILE_INFO: the file to verify, by path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal sealed class WinTrustFileInfo
        {
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// WINTRUST_DATA for one file (pFile, a WINTRUST_FILE_INFO): no UI, no revocation check.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal sealed class WinTrustData
        {
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice = 2; // WTD_UI_NONE
            public int fdwRevocationChecks; // WTD_REVOKE_NONE
            public int dwUnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr pFile;
            public int dwStateAction; // WTD_STATEACTION_IGNORE
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
