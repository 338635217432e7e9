/*
 * Writes service messages to the Windows System event log, registering the event source on first
 * use when it does not exist yet.
 */
using System.Diagnostics;

namespace FrontPanelService
{
    class Logger
    {
        static readonly string sSource = "DorroVik Front Panel service";
        static readonly string sLog = "System";

        public static void Log(
            string msg,
            EventLogEntryType type)
        {
            if (!EventLog.SourceExists(sSource))
            {
                EventLog.CreateEventSource(sSource, sLog);
            }
            EventLog.WriteEntry(sSource, msg, type);
        }
    }
}
