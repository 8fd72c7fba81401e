// Stand-in for the Windows event log, which these Linux machines lack (System.Diagnostics.EventLog
// throws off Windows): EventLog.WriteEntry appends each entry (time, source, type, message) to the
// text file that the environment variable EVENTLOG_FILE names.
using System.IO;

namespace System.Diagnostics
{
	public enum EventLogEntryType
	{
		Error = 1,
		Information = 4
	}

	public class EventLog
	{
		public static void WriteEntry(string source, string message, EventLogEntryType type)
		{
			var file = Environment.GetEnvironmentVariable("EVENTLOG_FILE") ?? Path.Combine(Path.GetTempPath(), "eventlog.txt");
			File.AppendAllText(file, $"{DateTime.Now:s}\t{source}\t{type}\t{message}{Environment.NewLine}");
		}
	}
}
