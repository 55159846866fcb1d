using System;
using System.Diagnostics;

namespace TAInstaller.Util
{
    /// <summary>
    /// Writes Windows event log entries. Every entry is written under the updater's own source
    /// (<see cref="MsiUtils.ProviderName"/>) in the Application log; the six-argument form adds a
    /// second entry under the caller's source in the log the caller names. A failure to write is
    /// logged and never reaches the caller.
    /// </summary>
    public class EventLogUtils
    {
        private const string ApplicationLogName = "Application";

        /// <summary>
        /// Only static members; other assemblies may name the class under their own namespace by
        /// deriving from it.
        /// </summary>
        protected EventLogUtils()
        {
        }

        public static void WriteEntryInEvents(string message, EventLogEntryType entryType, WindowsEventCodes eventCode)
        {
            WriteEntry(MsiUtils.ProviderName, ApplicationLogName, message, entryType, eventCode);
        }

        public static void WriteEntryInEvents(string message, EventLogEntryType entryType, WindowsEventCodes eventCode,
            string source, EventLogEntryType logEntryType, string logName)
        {
            WriteEntryInEvents(message, entryType, eventCode);
            WriteEntry(source, logName, message, logEntryType, eventCode);
        }

        /// <summary>
        /// Writes an information entry both under the updater's source and under method in the
        /// "HPTADiag" log.
        /// </summary>
        public static void LogEventInBoth(string message, string method, WindowsEventCodes eventCode)
        {
            WriteEntryInEvents(message, EventLogEntryType.Information, eventCode, method, EventLogEntryType.Information, "HPTADiag");
        }

        /// <summary>
        /// Writes message as an error entry under the updater's source.
        /// </summary>
        public static void Text(string message)
        {
            WriteEntryInEvents(message, EventLogEntryType.Error, WindowsEventCodes.PelroraUpdater);
        }

        private static void WriteEntry(string source, string logName, string message, EventLogEntryType entryType, WindowsEventCodes eventCode)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, logName);
                }
                EventLog.WriteEntry(source, message, entryType, (int)eventCode);
            }
            catch (Exception ex)
            {
                Log.Warning("Unable to write event log entry for source '" + source + "' in log '" + logName + "'.", ex);
            }
        }
    }
}
