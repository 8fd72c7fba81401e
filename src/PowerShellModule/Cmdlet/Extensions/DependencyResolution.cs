/*
 * Provides AssemblyResolve handlers that load three dependencies from the module's own folder.
 * Each handler compares only the simple name of the requested assembly. It returns null for any
 * other name so the runtime goes on to the next handler.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Reflection;

namespace DalroTo.Licensing.PowerShellModule.Cmdlet.Extensions
{
  internal static class DependencyResolution
  {
    /// <summary>
    /// Computed once, from this assembly's Location.
    /// </summary>
    private static readonly string sModulePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

    public static Assembly ResolveNewtonsoftJson(object sender, ResolveEventArgs args)
    {
      var assemblyName = new AssemblyName(args.Name);
      // The comparison is ordinal and case-sensitive, and version and culture are ignored, so any
      // requested version gets the local DLL.
      if (!assemblyName.Name.Equals("Newtonsoft.Json")) // not our assembly
        return null;

      return Assembly.LoadFrom(Path.Combine(sModulePath, "Newtonsoft.Json.dll"));
    }

    public static Assembly ResolveMicrosoftLogging(object sender, ResolveEventArgs args)
    {
      var assemblyName = new AssemblyName(args.Name);
      if (!assemblyName.Name.Equals("Microsoft.Extensions.Logging")) // not our assembly
        return null;

      return Assembly.LoadFrom(Path.Combine(sModulePath, "Microsoft.Extensions.Logging.dll"));
    }

    public static Assembly ResolveMicrosoftLoggingAbstraction(object sender, ResolveEventArgs args)
    {
      var assemblyName = new AssemblyName(args.Name);
      if (!assemblyName.Name.Equals("Microsoft.Extensions.Logging.Abstractions")) // not our assembly
        return null;

      return Assembly.LoadFrom(Path.Combine(sModulePath, "Microsoft.Extensions.Logging.Abstractions.dll"));
    }
  }
}
