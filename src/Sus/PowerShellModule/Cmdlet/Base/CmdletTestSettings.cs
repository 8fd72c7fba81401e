/*
 * Holds test settings (Email, DailyUploadLimit and TPath strings) and a static FilePath that
 * points to ".test.json" in the directory of the executing assembly. FilePath is marked to be
 * ignored by JSON serialization.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace DalroTo.Licensing.Sus.PowerShellModule.Cmdlet.Base
{
    public class CmdletTestSettings
    {
        [JsonIgnore]
        public static string FilePath { get; set; } = Path.Combine(AssemblyDirectory, ".test.json");

        private static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI; its Path is unescaped, so "%20" becomes a space, before
                // the directory name is taken.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }
        public string Email { get; set; }
        public string DailyUploadLimit { get; set; }
        public string TPath { get; set; }
    }
}
