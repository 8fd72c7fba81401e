/*
 * Serves as the base for the module's cmdlets. Constructing any cmdlet does four things in order:
 * it turns on TLS 1.2, installs a process-wide server-certificate callback, loads settings from
 * JSON and runs the subclass hook; it then sets up the Serilog file logger when a log file is
 * configured. The PowerShell lifecycle overrides are sealed: each does the shared work, such as
 * creating or disposing the cancellation source and flushing the log, then calls an empty virtual
 * hook. On module import and removal, assembly-resolve handlers are added and removed. The message
 * helpers write each text to Serilog and to the PowerShell runtime, and optionally to the event
 * log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json;
using Serilog;
using DalroTo.Licensing.PowerShellModule.Cmdlet.Extensions;
using DalroTo.Licensing.PowerShellModule.Generated;
using DalroTo.Licensing.PowerShellModule.Resources;

namespace DalroTo.Licensing.PowerShellModule.Cmdlet.Base
{
	/// <summary>
	/// Base class for all cmdlets with extended functions
	/// </summary>
	public abstract class CmdletBase : System.Management.Automation.Cmdlet, IModuleAssemblyInitializer, IModuleAssemblyCleanup
	{
		/// <summary>
		/// Null until BeginProcessing runs, which is why Stop and End use null-conditional calls on
		/// it.
		/// </summary>
		private CancellationTokenSource TokenSource { get; set; }
		/// <summary>
		/// Falls back to a fresh default instance when the settings file is missing or reading or
		/// parsing it throws.
		/// </summary>
		protected CmdletSettings Settings;
		// Set when the settings file failed to load; reported in BeginProcessing, once the cmdlet
		// has a command runtime to write the warning to.
		private Exception settingsException;

		/// <summary>
		/// Initializing settings values
		/// </summary>
		protected CmdletBase()
		{
			// Runs on every instantiation, so the static ServicePointManager settings and
			// Log.Logger are set again each time a cmdlet object is created.
			Initialization();
		}

		/// <summary>
		/// PowerShell calls this on import; each handler returns null for names it does not own, so
		/// the three can sit in the same chain.
		/// </summary>
		public void OnImport()
		{
			AppDomain.CurrentDomain.AssemblyResolve +=
				DependencyResolution.ResolveNewtonsoftJson;
			AppDomain.CurrentDomain.AssemblyResolve +=
			  DependencyResolution.ResolveMicrosoftLogging;
      AppDomain.CurrentDomain.AssemblyResolve +=
        DependencyResolution.ResolveMicrosoftLoggingAbstraction;
		}

    /// <summary>
    /// Mirrors OnImport; the handlers are static methods, so the -= delegates compare equal and are
    /// actually removed.
    /// </summary>
    public void OnRemove(PSModuleInfo psModuleInfo)
    {
      AppDomain.CurrentDomain.AssemblyResolve -=
        DependencyResolution.ResolveNewtonsoftJson;
      AppDomain.CurrentDomain.AssemblyResolve -=
        DependencyResolution.ResolveMicrosoftLogging;
      AppDomain.CurrentDomain.AssemblyResolve -=
        DependencyResolution.ResolveMicrosoftLoggingAbstraction;
    }

		/// <summary>
		/// A typed problem-details exception has its raw Response re-parsed and yields Detail; any
		/// other ApiException yields ErrorHttpStatus formatted with the status code, e.g. 500.
		/// </summary>
		protected static string GetProblemDetails(ApiException apiException)
		{
			if (apiException is ApiException<ProblemDetails> ex)
				return JsonConvert.DeserializeObject<ProblemDetails>(ex.Response).Detail;

			return string.Format(Resource.ErrorHttpStatus, apiException.StatusCode);
		}

		#region Event handlers

		protected void WriteWarningToConsole(string message, ApiException apiException, bool writeEventLogError = false)
		{
			var exceptionMessage = message + "\r\n\r\nDetails: " + GetProblemDetails(apiException);
			WriteWarningToConsole(exceptionMessage, writeEventLogError);
		}

		protected void WriteWarningToConsole(string message, Exception exception, bool writeEventLogError = false)
		{
			var exceptionMessage = message + "\r\n\r\nDetails: " + exception.Message;
			WriteWarningToConsole(exceptionMessage, writeEventLogError);
			// The full exception text with its stack trace goes only to the log, while the console
			// gets just Message.
			Log.Warning(exception.ToString());
		}

		/// <summary>
		/// The two overloads above end here; WriteWarning needs a command runtime, so calling this
		/// from the constructor would fail.
		/// </summary>
		protected void WriteWarningToConsole(string message, bool writeEventLogError = false)
		{
			Log.Warning(message);
			WriteWarning(message);
			if (writeEventLogError)
			{
				LsusEventLog.WriteEntry(message, EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Uses WriteObject, so the text becomes pipeline output that callers can capture or
		/// assign.
		/// </summary>
		protected void WriteInformationToConsole(string message, bool writeEventLogInformation = false)
		{
			Log.Information(message);
			WriteObject(message);

			if (writeEventLogInformation)
			{
				LsusEventLog.WriteEntry(message, EventLogEntryType.Information);
			}
		}

		#endregion


		#region Initialization functions

		private void Initialization()
		{
			SetSecurityProtocolTls12();            // Enables TLS 1.2 for all cmdlets.
			// SOL-718 : override of .NET's ServicePointManager.CertificatePolicy (tolerate 'Basic Constraints: Is a CA' on server certificates)
			ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, ssl) => IsAcceptedServerCertificate(chain, ssl);

			// LoadSettings must come before InitLogger, which reads Settings;
			// InitializationExtension runs from the base constructor, before any derived
			// constructor body.
			LoadSettings();                           // Loads settings values
			InitializationExtension();                // Initialization specific for each cmdlet
			InitLogger();                             // Initialization of the logger (SOL-612)
		}

		/// <summary>
		/// No errors accepts the certificate; only chain errors are tolerated, and only when every
		/// chain status is NoError or InvalidBasicConstraints. A name mismatch, or a chain that
		/// reports UntrustedRoot, is rejected.
		/// </summary>
		private static bool IsAcceptedServerCertificate(X509Chain chain, SslPolicyErrors policyErrors)
		{
			if (policyErrors == SslPolicyErrors.None)
				return true;
			if (policyErrors != SslPolicyErrors.RemoteCertificateChainErrors || chain is null)
				return false;
			return chain.ChainStatus.All(status =>
				status.Status == X509ChainStatusFlags.NoError ||
				status.Status == X509ChainStatusFlags.InvalidBasicConstraints);
		}

		private void SetSecurityProtocolTls12()
		{
			// OR adds TLS 1.2 and keeps whatever protocols are already enabled.
			if (!ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12))
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			}
		}

    /// <summary>
    /// Specific initialization for each cmdlet
    /// </summary>
    protected virtual void InitializationExtension() { }

		#endregion


		#region Processing

		/// <summary>
		/// Creates cancellation token source
		/// </summary>
		protected sealed override void BeginProcessing()
		{
			base.BeginProcessing();
			TokenSource = new CancellationTokenSource();
			// The settings failure was caught in the constructor, which had no runtime to warn
			// through, so it is reported here.
			if (settingsException != null)
				WriteWarningToConsole("Failed to load settings.", settingsException);
			BeginProcessingExtension();
		}

		protected sealed override void ProcessRecord()
		{
			ProcessRecordExtension();
		}

		/// <summary>
		/// With no log file configured, Log.Logger is left as it is.
		/// </summary>
		private void InitLogger()
		{
			if (!Settings.WriteToLogFile)
				return;

			var logLevel = TryParseLogLevel(Settings.LogLevel);

			// shared lets several processes append to one file; the size limit is 1 GiB.
			Log.Logger = new LoggerConfiguration()
				.WriteTo.File(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
					path: Settings.LogFile, fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GiB
					shared: true,
					retainedFileCountLimit: 31)
				.MinimumLevel.Is(logLevel)
				.CreateLogger();
		}

		protected sealed override void StopProcessing()
		{
			base.StopProcessing();
			// Cancel before Dispose, since a disposed source cannot be cancelled.
			TokenSource?.Cancel(); // Cancels all requests
			TokenSource?.Dispose();
			StopProcessingExtension();
			Log.CloseAndFlush();
		}

		protected sealed override void EndProcessing()
		{
			base.EndProcessing();
			// A normal end only disposes the source and does not cancel it.
			TokenSource?.Dispose();
			EndProcessingExtension();
			Log.CloseAndFlush();
		}

		/// <summary>
		/// Empty hooks that subclasses override, because the lifecycle methods above are sealed.
		/// </summary>
		protected virtual void ProcessRecordExtension() { }
		protected virtual void BeginProcessingExtension() { }
		protected virtual void StopProcessingExtension() { }
		protected virtual void EndProcessingExtension() { }



		#endregion

		#region Helpers

		/// <summary>
		/// Loads settings from the file
		/// </summary>
		private void LoadSettings()
		{
			try
			{
				if (File.Exists(CmdletSettings.FilePath))
				{
					using (var reader = new StreamReader(CmdletSettings.FilePath))
					{
						var json = reader.ReadToEnd();
						// The file holds a JSON array and only its first element is used; an empty
						// array makes First throw, which lands in the catch and yields defaults.
						Settings = JsonConvert.DeserializeObject<System.Collections.Generic.List<CmdletSettings>>(json)
							.First();
					}
				}
				else
				{ // The file doesn't exist
					Settings = new CmdletSettings();
				}
			}
			catch (Exception exception)
			{
				settingsException = exception;
				Settings = new CmdletSettings();
			}
		}

		/// <summary>
		/// Matching is case-insensitive, e.g. "debug" gives Debug; null, empty or unrecognised text
		/// gives Information.
		/// </summary>
		private Serilog.Events.LogEventLevel TryParseLogLevel(string logLevelAsString)
		{
			if (string.IsNullOrEmpty(logLevelAsString))  // no value given
				return Serilog.Events.LogEventLevel.Information;

			if (Enum.TryParse(logLevelAsString, true, out Serilog.Events.LogEventLevel logLevel))
				return logLevel;

			// invalid value given
			return Serilog.Events.LogEventLevel.Information;
		}

		#endregion
	}
}
