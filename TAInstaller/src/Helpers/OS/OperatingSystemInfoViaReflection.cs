/*
 * Reads the OS version by loading ntdll, looking up RtlGetVersion and calling it through a
 * delegate marshaled from the function pointer, which fills the OSVERSIONINFOEX passed by
 * reference. It returns true only after that call. A missing library or export yields false, and
 * exceptions are logged as warnings and also yield false.
 */
using System;
using System.Runtime.InteropServices;

using TAInstaller.Model.Structs;
using TAInstaller.Util;

namespace TAInstaller.Helpers.OS
{
    internal class OperatingSystemInfoViaReflection :
        IOperatingSystemInfo
    {
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadLibrary(
            [MarshalAs(UnmanagedType.LPStr)]
            string libraryName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr GetProcAddress(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStr)]
            string procedureName);

        [DllImport("kernel32.dll")]
        private static extern uint GetSystemDefaultLCID();

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        private delegate void RtlGetVersion_FuncDelegate(ref OSVERSIONINFOEX ip);

        public bool GetOSVersion(out OSVERSIONINFOEX versionInfo)
        {
            versionInfo = new OSVERSIONINFOEX();
            try
            {
                IntPtr ptr = LoadLibrary("ntdll");

                if (ptr != IntPtr.Zero)
                {
                    IntPtr funcAddr = GetProcAddress(ptr, "RtlGetVersion");
                    if (funcAddr != IntPtr.Zero)
                    {
                        RtlGetVersion_FuncDelegate rtlGetVersion =
                            (RtlGetVersion_FuncDelegate)
                            Marshal.GetDelegateForFunctionPointer(funcAddr, typeof(RtlGetVersion_FuncDelegate));

                        if (rtlGetVersion != null)
                        {
                            // The size field must be set before the call, since RtlGetVersion
                            // reads it to know which structure variant it was given.
                            versionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
                            rtlGetVersion(ref versionInfo);
                            FreeLibrary(ptr);

                            return true;
                        }
                    }
                }

                // Reached when the export or delegate is missing, so the library handle is
                // released on the failure path as well.
                FreeLibrary((ptr));
            }
            catch (Exception e)
            {
                Log.Warning($"Error in {nameof(OperatingSystemInfoViaReflection)}::{nameof(GetOSVersion)}. Exception :: {e.Message}");
            }

            return false;
        }
    }
}
