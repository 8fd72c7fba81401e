using System.Diagnostics;

namespace DalroTo.Licensing.PowerShellModule.Cmdlet.Extensions
{
	/// <summary>
	/// Writes entries to the Windows event log under the source LSUS
	/// </summary>
	internal static class LsusEventLog
	{
		private const string Source = "LSUS";

		public static void WriteEntry(string message, EventLogEntryType type)
		{
			EventLog.WriteEntry(Source, message, type);
		}
	}
}
