/*
 * Holds the settings deserialized from .settings.json beside the module assembly. JsonIgnore keeps
 * the static file path, the WMI retry values and the derived logging flag out of the JSON.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace DalroTo.Licensing.PowerShellModule.Cmdlet.Base
{
	/// <summary>
	///  Stores common settings of all cmdlets.
	/// </summary>
	public class CmdletSettings
	{
		[JsonIgnore]
		public static string FilePath { get; set; } = Path.Combine(AssemblyDirectory, ".settings.json");

		public string LogFile { get; set; }

    public string LogLevel { get; set; }

    // LSUS
    public Uri ServerUri { get; set; } = new Uri("https://lsus.vendor.example");

    [JsonIgnore]
		public static int wmiRepetitions = 3;

		[JsonIgnore]
		public static int wmiWaiting = 10000;

		/// <summary>
		/// File logging is on exactly when LogFile holds non-whitespace text.
		/// </summary>
		[JsonIgnore]
		public bool WriteToLogFile => !string.IsNullOrWhiteSpace(LogFile);

		private static string AssemblyDirectory
		{
			get
			{
				// CodeBase is a file URI, and unescaping turns sequences such as %20 back into
				// spaces before the directory is taken.
				var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
				return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
			}
		}
	}
}
