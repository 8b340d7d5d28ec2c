using System.Diagnostics;

namespace MWSassF
{
    public static class OGEventLog
    {
        private const string Source = "EPGFBA";

        public static void WriteEventLogID(EventLogEntryType type, int id, string text)
        {
            if (!EventLog.SourceExists(Source))
            {
                EventLog.CreateEventSource(Source, "Application");
            }
            EventLog.WriteEntry(Source, text, type, id);
        }
    }
}
