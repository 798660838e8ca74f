// Stand-in for the Windows event log, a host this machine lacks (System.Diagnostics.EventLog
// throws PlatformNotSupportedException off Windows). Each entry is one line
// "source type: message" on standard error.
namespace System.Diagnostics
{
    enum EventLogEntryType
    {
        Error = 1,
        Information = 4
    }

    static class EventLog
    {
        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            Console.Error.WriteLine(source + " " + type + ": " + message);
        }
    }
}
