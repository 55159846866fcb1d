using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Class used for reading an INF file using the Windows API.
    /// </summary>
    internal class SetupINFReader : IDisposable
    {
        uint error;
        string _infFilePath;
        IntPtr _infHandle = INFUtil.INVALID_HANDLE;

        /// <summary>
        /// Opens an INF file for reading.
        /// </summary>
        /// <exception cref="Exception">Throws an exception if an error is encountered while opening the file.</exception>
        /// <param name="infFilePath">The file path.</param>
        public SetupINFReader(string infFilePath)
        {
            _infFilePath = infFilePath;
            // The error line out-parameter is not used; failures are reported from the last Win32
            // error, which SetLastError on the import keeps.
            _infHandle = INFUtil.SetupOpenInfFile(infFilePath, null, INFUtil.INF_OLDNT | INFUtil.INF_WIN4, out error);
            if (_infHandle == INFUtil.INVALID_HANDLE)
            {
                throw new Exception(string.Format("Error opening file [{0}] Error Code :[{1}]", infFilePath, Marshal.GetLastWin32Error()));
            }

        }

        /// <summary>
        /// Reads a string value from an INF file using the Windows setupapi.
        /// </summary>
        /// <exception cref="Exception">Throws an exception if an error is encountered while reading the file.</exception>
        /// <param name="section">The section of the INF file.</param>
        /// <param name="key">The key of the value in the specified section.</param>
        /// <param name="fieldNum">The field number under the specified key containing the value.</param>
        /// <returns>The value read on the key in the specified section.</returns>
        public string GetStringValue(string section, string key, int fieldNum)
        {
            INFUtil.CONTEXT context = default(INFUtil.CONTEXT);

            uint requiredSize;

            if (INFUtil.SetupFindFirstLine(_infHandle, section, key, ref context) == 0)
            {
                throw new Exception(string.Format("Error finding key [{0}] in section [{1}] of file [{2}],\r\n  Error Code :[{3}]", key ?? "<null>", section, _infFilePath, Marshal.GetLastWin32Error()));
            }

            // First try with 100 characters. If the field is longer, requiredSize gives the exact
            // size, so one retry with that capacity is enough; requiredSize includes the
            // terminating null.
            StringBuilder infValueBuffer = new StringBuilder(100);

            var result = INFUtil.SetupGetStringField(ref context, fieldNum, infValueBuffer, infValueBuffer.Capacity, out requiredSize);

            // When the first call fails only for lack of room, result is 0 and the retry
            // overwrites it; any other failure keeps result at 0 and throws below.
            if (requiredSize > infValueBuffer.Capacity) // need to retry with a different capacity
            {
                infValueBuffer.Capacity = (int)requiredSize;

                result = INFUtil.SetupGetStringField(ref context, fieldNum, infValueBuffer, infValueBuffer.Capacity, out requiredSize);
            }

            if (result == 0)
            {
                throw new Exception(string.Format("Error (retry) reading string value from field [{0}], key [{1}] in section [{2}] in file [{3}],\r\n  Error Code :[{4}]", fieldNum, key, section, _infFilePath, Marshal.GetLastWin32Error()));
            }

            return infValueBuffer.ToString();
        }

        /// <summary>
        /// Disposes the <see cref="SetupINFReader"/> object.
        /// </summary>
        public void Dispose()
        {
            if (_infHandle != INFUtil.INVALID_HANDLE)
            {
                try
                {
                    INFUtil.SetupCloseInfFile(_infHandle);

                }
                catch
                {
                    // Not logging
                }
            }

        }
    }
}
