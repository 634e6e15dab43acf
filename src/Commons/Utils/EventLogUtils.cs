/*
 * Writes the client's entries to the Windows event log.
 */
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class EventLogUtils
    {
        private const string Source = "TouchpointAnalyticsClient";

        public static void WriteEntryInEvents(string message, EventLogEntryType type, WindowsEventCodes code)
        {
            EventLog.WriteEntry(Source, message, type, (int)code);
        }
    }
}
