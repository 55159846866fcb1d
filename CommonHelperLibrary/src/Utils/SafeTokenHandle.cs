using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CommonHelperLibrary.Utils
{
    /// <summary>
    /// A Windows access token handle, closed when disposed.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeTokenHandle() : base(true)
        {
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
