using System;
using System.Diagnostics;
using System.Globalization;

namespace TAInstaller.Util
{
    /// <summary>
    /// Writes lines with a timestamp and a level to the Trace listeners: the run's log file and,
    /// with --console, the console. Trace serialises the writes, so threads may log at once.
    /// </summary>
    public static class Log
    {
        static Log()
        {
            // The process may end through Environment.Exit, so nothing is left in a buffer.
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// Appends to the file at path; the listener is named by the path, so adding the same
        /// file again does not write its lines twice.
        /// </summary>
        public static void AddFileListener(string path)
        {
            lock (Trace.Listeners)
            {
                if (Trace.Listeners[path] == null)
                {
                    Trace.Listeners.Add(new TextWriterTraceListener(path, path));
                }
            }
        }

        public static void AddConsoleListener()
        {
            lock (Trace.Listeners)
            {
                if (Trace.Listeners["console"] == null)
                {
                    Trace.Listeners.Add(new ConsoleTraceListener { Name = "console" });
                }
            }
        }

        public static void Debug(string message, params object[] args)
        {
            Write("DEBUG", message, args);
        }

        public static void Info(string message, params object[] args)
        {
            Write("INFO", message, args);
        }

        public static void Warning(string message, params object[] args)
        {
            Write("WARNING", message, args);
        }

        public static void Error(string message, params object[] args)
        {
            Write("ERROR", message, args);
        }

        private static void Write(string level, string message, object[] args)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + level + "] " + Format(message, args));
        }

        /// <summary>
        /// Fills the placeholders of message with args. Args that message has no placeholder for,
        /// or that do not fit its format, are appended, so an exception passed after a plain
        /// message is written with its type and stack trace.
        /// </summary>
        private static string Format(string message, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }
            try
            {
                var formatted = string.Format(CultureInfo.InvariantCulture, message, args);
                if (formatted != message)
                {
                    return formatted;
                }
            }
            catch (FormatException)
            {
            }
            return message + " " + string.Join(" ", args);
        }
    }
}
