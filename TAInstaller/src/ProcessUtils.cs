/*
 * Finds the parent of a process and the full image path of a process on Windows. The parent comes
 * from the native basic information block through NtQueryInformationProcess. When that query
 * fails, finds no live process, or a registry switch asks for it, the lookup moves to a WMI query
 * on Win32_Process. The native, image-path and WMI lookups catch their own errors, log them and
 * return null or an empty string.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using TAInstaller.Util;

namespace TAInstaller
{
    public static class ProcessUtils
    {
        #region QueryFullProcessImageName
        [DllImport("Kernel32.dll")]
        private static extern uint QueryFullProcessImageName([In] IntPtr hProcess, [In] uint flags, [Out] StringBuilder text, [In, Out] ref uint size);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessInfo processInformation, int processInformationLength, out int returnLength);

        private static String RegistryLocation
        {
            get { return "SOFTWARE\\\\MellaDor\\\\IXVEVO Touchpoint Manager\\\\Agent"; }
        }

        /// <summary>
        /// Mirrors the native PROCESS_BASIC_INFORMATION layout as six pointer-sized fields in
        /// sequence, so their order and count must not change; only InheritedFromUniqueProcessId is
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInfo
        {
            internal IntPtr Reserved1;

            internal IntPtr PebBaseAddress;

            internal IntPtr Reserved2_0;

            internal IntPtr Reserved2_1;

            internal IntPtr UniqueProcessId;

            internal IntPtr InheritedFromUniqueProcessId;
        }

        public static System.Diagnostics.Process GetParentProcess()
        {
            // Hands the current process handle to the IntPtr overload, so this path uses only the
            // native query, without the registry switch or the WMI fallback.
            return GetParentProcess(System.Diagnostics.Process.GetCurrentProcess().Handle);
        }

        public static System.Diagnostics.Process GetParentProcess(this System.Diagnostics.Process childProcess)
        {
            if (childProcess == null)
            {
                throw new ArgumentNullException("value 'childProcess' cannot be null/empty");
            }

            System.Diagnostics.Process parentProcess = childProcess.Handle.GetParentProcess();
            string collectByWmi = TAInstaller.Util.RegistryUtils.ReadValue(Microsoft.Win32.Registry.LocalMachine, RegistryLocation, "CollectByWMI");

            // Only these three exact spellings force the WMI path; any other spelling, such as
            // "tRUE", keeps the native result.
            if (collectByWmi == "True" || collectByWmi == "TRUE" || collectByWmi == "true")
                parentProcess = null;

            if (parentProcess == null)
            {
                Log.Info("GetParentProcess failed so fallbacked to GetParentProcessByWMI ");
                parentProcess = childProcess.GetParentProcessByWMI();
            }
            return parentProcess;
        }

        public static System.Diagnostics.Process GetParentProcess(this IntPtr handle)
        {
            var pbi = new ProcessInfo();

            int returnLength;
            // Information class 0 asks for the basic information block; status 0 means success,
            // and any other status returns null.
            int status = NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);

            Log.Warning(string.Format("NtQueryInformationProcess status :: [{0}]", status));

            if (status != 0)
                return null;

            try
            {
                // GetProcessById throws ArgumentException when no process with the parent id is
                // running, such as after the parent has exited; that and any other error yield
                // null.
                return System.Diagnostics.Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException e)
            {
                Log.Error("ArgumentException in GetParentProcess:: [" + e.Message + "]");
                return null;
            }
            catch (Exception e)
            {
                Log.Error("Exception in GetParentProcess:: [" + e.Message + "]");
                return null;
            }
        }

        public static string GetExecutablePath(this System.Diagnostics.Process process)
        {
            string processImagePath = string.Empty;
            try
            {
                if (process == null)
                {
                    return processImagePath;
                }
                // On input the size is the buffer capacity of 256 characters, and on success the
                // call rewrites it with the path length; a longer path makes the call fail and
                // leaves the empty result.
                uint length = 256;
                System.Text.StringBuilder text = new System.Text.StringBuilder((Int32)length);

                // Flag 0 asks for the Win32 path form; a nonzero return means success.
                uint status = QueryFullProcessImageName(process.Handle, 0, text, ref length);

                Log.Info(string.Format("QueryFullProcessImageName status :: [{0}]", status));
                if (status != 0)
                {
                    processImagePath = text.ToString();
                }
                else
                {
                    Int32 errorCode = Marshal.GetLastWin32Error();
                    Log.Info(string.Format("Error in QueryFullProcessImageName, error code :: [{0}]", errorCode));
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error in GetProcessImageFileName. Exception :: " + ex.Message);
            }
            return processImagePath;
        }

        public static System.Diagnostics.Process GetParentProcessByWMI(this System.Diagnostics.Process process)
        {
            try
            {
                if (process == null)
                {
                    Log.Error("Error in GetParentProcessByWMI:Null parameter passed.");
                    return null;
                }

                using (var mos = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId=" + process.Id))
                {
                    return mos.Get()
                        .OfType<System.Management.ManagementObject>()
                        .Select(p => System.Diagnostics.Process.GetProcessById((Int32)(UInt32)p["ParentProcessId"]))
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetParentProcessByWMI. Exception :: " + ex.Message);
                return null;
            }
        }
        #endregion
    }
}
