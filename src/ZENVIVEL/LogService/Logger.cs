/*
 * Writes one timestamped line a call, with its level, the caller's type and the message, to
 * ReportService.log in the temp folder. Calls from several threads are serialized.
 */
using System;
using System.IO;

namespace ZENVIVEL.LogService
{
    public static class Logger
    {
        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARN,
            ERROR,
            Critical,
            Debug,
            Error,
            Information
        }

        private static readonly object logLock = new object();
        private static readonly string logFile = Path.Combine(Path.GetTempPath(), "ReportService.log");

        public static void Write(string message, LogLevel level, Type type)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, type == null ? "" : type.Name, message);
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
                catch
                {
                    // A log that cannot be written must not stop the report service.
                }
            }
        }
    }
}
