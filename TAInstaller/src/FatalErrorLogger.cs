/*
 * Builds a plain-text crash report for an exception and appends it to a timestamped file in the
 * temp log folder. GetExceptionText lists assembly details, exception type, message, any COM error
 * code and the stack trace. It then recurses into the inner exception, so the chain reads from
 * outermost to innermost. WriteLog creates the folder when needed and swallows every failure, so
 * writing a fatal report never throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using TAInstaller.Util;

namespace TAInstaller
{
    class FatalErrorLogger
    {
        public static string GetExceptionText(Exception ex)
        {
            // TargetSite is null for an exception that was created but never thrown; the report
            // then describes this program's own assembly.
            var asm = ex.TargetSite?.Module?.Assembly ?? Assembly.GetExecutingAssembly();
            var exceptionText = "\r\nASSEMBLY\r\n" + GetAssemblyInfo(asm) + "\r\nEXCEPTION\r\n" +
                                string.Format("Type: {0}\r\n", ex.GetType()) +
                                "Message: " + ex.Message + "\r\n";
            if (ex is COMException comEx)
            {
                exceptionText += string.Format("COMException Error Code: {0}\r\n", comEx.ErrorCode);
            }
            if (ex.StackTrace != null)
                exceptionText += "Stack trace:\r\n" + ex.StackTrace + "\r\n";

            if (ex.InnerException != null)
                exceptionText += "- INNER EXCEPTION -\r\n" + GetExceptionText(ex.InnerException);

            return exceptionText;
        }

        private static string GetAssemblyInfo(Assembly assembly)
        {
            var fileInfo = new FileInfo(assembly.Location);

            return "Name: " + assembly.GetName().Name + "\r\nLocation: " + assembly.Location + "\r\n" +
                   string.Format("Assembly version: {0}\r\n", assembly.GetName().Version) +
                   "File version: " + FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion + "\r\n" +
                   "Creation date: " + fileInfo.CreationTime.ToString("g") + "\r\n" +
                   "Last modified date: " + fileInfo.LastWriteTime.ToString("g") + "\r\n";
        }

        public static void WriteLog(string message)
        {
            StreamWriter writer = null;

            try
            {
                // The name has one-second resolution, so two reports in the same second share one
                // file; append mode adds the second report to the first.
                var fullPath = $"{Constants.TAINSTALLER_LOGFOLDER_TEMP}\\FATAL-{DateTime.Now:dd-MM-yyyy H-mm-ss}.err";
                var fInfo = new FileInfo(fullPath);
                if(fInfo != null && fInfo.Directory != null && !fInfo.Directory.Exists)
                {
                    fInfo.Directory.Create();
                }
                using (writer = new StreamWriter(fullPath, true))
                {
                    writer.WriteLine(message);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                writer?.Dispose();
            }
        }
    }
}
