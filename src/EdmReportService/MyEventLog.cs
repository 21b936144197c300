namespace EdmReportService
{
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public class MyEventLog
    {
        private const string sourceName = "Report Service";
        private const string logName = "System";
        private static EventLog log;

        static MyEventLog()
        {
            log = new EventLog(logName);

            if (!EventLog.SourceExists(sourceName)) 
                EventLog.CreateEventSource(sourceName, logName);			        

            log.Source = sourceName;
        }

        public static void WriteEntry(string message, EventLogEntryType type)
        {
            try
            {
                lock (log)  //Probably not needed, but doesn't hurt because this is static and called from other threads
                {
                    log.WriteEntry(message, type);
                }
            }
            catch
            {
                //Don't cause the service to fail with a logging failure.
            }
        }

    }
}
