using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CommonHelperLibrary.Utils
{
    /// <summary>
    /// Starts a process on the desktop of the logged-on user from an installer that runs as SYSTEM.
    /// </summary>
    public static class InteractiveProcess
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct PROC_INFO
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out SafeTokenHandle token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(SafeTokenHandle token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROC_INFO processInformation);

        /// <summary>
        /// Id of the session attached to the console; 0xFFFFFFFF when there is none.
        /// </summary>
        public static uint GetActiveSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Starts <paramref name="path"/> as the user of the active session, on that user's desktop, so no
        /// elevation prompt is shown. False when no user is logged on or the start fails.
        /// </summary>
        public static bool StartProcessAndBypassUAC(string path, string arguments, out PROC_INFO procInfo)
        {
            procInfo = new PROC_INFO();
            if (!WTSQueryUserToken(GetActiveSessionId(), out SafeTokenHandle token))
            {
                return false;
            }
            using (token)
            {
                var startupInfo = new STARTUPINFO { lpDesktop = @"winsta0\default" };
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                if (!CreateProcessAsUser(token, path, $"\"{path}\" {arguments}", IntPtr.Zero, IntPtr.Zero, false, 0,
                    IntPtr.Zero, Path.GetDirectoryName(path), ref startupInfo, out procInfo))
                {
                    return false;
                }
            }
            SafeTokenHandle.CloseHandle(procInfo.hThread);
            SafeTokenHandle.CloseHandle(procInfo.hProcess);
            return true;
        }
    }
}
