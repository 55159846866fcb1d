/*
 * Managed layout of the Win32 OSVERSIONINFOEX structure, which IOperatingSystemInfo.GetOSVersion
 * fills; a C# struct keeps sequential field order by default.
 */
namespace TAInstaller.Model.Structs
{
    internal struct OSVERSIONINFOEX
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        /// <summary>
        /// ByValTStr with SizeConst 128 embeds the text inline as a fixed 128-character array
        /// rather than a pointer.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public short wServicePackMajor;
        public short wServicePackMinor;
        public short wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }
}
