using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// class that provides build in methods to read and open inf files
    /// </summary>
    class INFUtil
    {
        /// <summary>
        /// Used for windows setupapi.
        /// </summary>
        public struct CONTEXT
        {
            private System.IntPtr Inf;
            private System.IntPtr CurrentInf;
            private uint Section;
            private uint Line;
        }

        /// <summary>
        /// value defined in windows sdk library
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);

        /// <summary>
        /// value defined in windows sdk library
        /// </summary>
        public const int INF_OLDNT = 0x00000001;

        /// <summary>
        /// value defined in windows sdk library
        /// </summary>
        public const int INF_WIN4 = 0x00000002; 

        #region SetupApi
        /// <summary>
        /// Without a CharSet this marshals the StringBuilder as ANSI and binds to the export name
        /// as given; the buffer size is counted in characters.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupGetStringField", SetLastError = true)]
        internal static extern Int32 SetupGetStringField(
                [MarshalAs(UnmanagedType.Struct)] ref CONTEXT context,
                Int32 fieldIndex,
                StringBuilder ReturnBuffer,
                Int32 ReturnBufferSize,
                out UInt32 RequiredSize);

        /// <summary>
        /// The explicit W entry point together with CharSet.Auto gives Unicode strings on current
        /// Windows. A null InfClass skips the class check.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupOpenInfFileW", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr
        SetupOpenInfFile([MarshalAs(UnmanagedType.LPTStr)] string FileName,
                [MarshalAs(UnmanagedType.LPTStr)] string InfClass,
                Int32 InfStyle,
                out uint ErrorLine);

        [DllImport("setupapi.dll", EntryPoint = "SetupCloseInfFile", SetLastError = true)]
        internal static extern void
        SetupCloseInfFile(IntPtr InfHandle);

        [DllImport("setupapi.dll", EntryPoint = "SetupFindFirstLine", SetLastError = true)]
        internal static extern int
        SetupFindFirstLine(IntPtr InfHandle, string Section, string Key, 
            [MarshalAs(UnmanagedType.Struct)]ref CONTEXT context);

        #endregion
    }
}
