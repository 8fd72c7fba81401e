/*
 * Exercises the built PowerShell modules end to end. Each test gets a fresh temporary folder that
 * WMI_STORE and EVENTLOG_FILE point at, a local LSUS server process on a free loopback port that
 * knows user alice with password secret, and a settings file beside the test binaries naming that
 * server. Run imports a module into a new in-process PowerShell session, invokes one cmdlet, fails
 * on any error record and returns the output and warning texts. Dispose kills the server and
 * deletes the settings file and folder.
 */
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DalroTo.Licensing.PowerShellModule.Cmdlet.Base;
using Xunit;

namespace DalroTo.Licensing.PowerShellModule.Tests
{
	/// <summary>
	/// Runs the cmdlets as a user does: a PowerShell session imports the built module and runs them
	/// against the stand-ins for WMI, the event log and the LSUS server.
	/// </summary>
	public class CmdletTests : IDisposable
	{
		private const string MainModule = "DalroTo.Licensing.PowerShellModule.dll";
		private const string SusModule = "DalroTo.Licensing.Sus.PowerShellModule.dll";
		/// <summary>
		/// Of these four, the tests expect only LIC-1 and LIC-2 to be asked about at the server;
		/// the demo licence and the non-local one are skipped.
		/// </summary>
		private const string Licences = """
			[
			  { "LicenseKey": "LIC-1", "ActivationKey": "A1", "RegistrationKey": "R1", "Demo": false, "Local": true, "Subscription": false },
			  { "LicenseKey": "LIC-2", "ActivationKey": "A2", "RegistrationKey": "R2", "Demo": false, "Local": true, "Subscription": false },
			  { "LicenseKey": "LIC-DEMO", "ActivationKey": "A3", "RegistrationKey": "R3", "Demo": true, "Local": true, "Subscription": false },
			  { "LicenseKey": "LIC-REMOTE", "ActivationKey": "A4", "RegistrationKey": "R4", "Demo": false, "Local": false, "Subscription": false }
			]
			""";

		private readonly string folder = Directory.CreateTempSubdirectory().FullName;
		private readonly string settingsFile = Path.Combine(AppContext.BaseDirectory, ".settings.json");
		private readonly Process server;
		private readonly int port;

		public CmdletTests()
		{
			// The cmdlets run in this same process, so they read these variables and use the
			// per-test folder.
			Environment.SetEnvironmentVariable("WMI_STORE", folder);
			Environment.SetEnvironmentVariable("EVENTLOG_FILE", Path.Combine(folder, "eventlog.txt"));
			// Binding to port 0 lets the OS pick a free port, which is then released for the
			// server to take.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			server = Process.Start(new ProcessStartInfo("dotnet", $"Lsus.dll --port {port} --user alice:secret")
			{
				WorkingDirectory = AppContext.BaseDirectory,
				RedirectStandardOutput = true
			});
			// Blocks until the server prints its first line, so no test posts before it is
			// listening.
			Assert.Contains("listening", server.StandardOutput.ReadLine());
			WriteSettings($$"""[{ "ServerUri": "http://127.0.0.1:{{port}}/" }]""");
		}

		public void Dispose()
		{
			server.Kill();
			File.Delete(settingsFile);
			Directory.Delete(folder, true);
		}

		private void WriteSettings(string json) => File.WriteAllText(settingsFile, json);

		private void WriteLicences(string json)
		{
			Directory.CreateDirectory(Path.Combine(folder, "root", "dalroto"));
			File.WriteAllText(Path.Combine(folder, "root", "dalroto", "TpLicenses.json"), json);
		}

		private static (string[] Output, string[] Warnings) Run(string module, string command, PSCredential credential = null)
		{
			using var powerShell = PowerShell.Create(InitialSessionState.CreateDefault2());
			// AddStatement makes the import and the cmdlet two statements, and the later
			// AddParameter binds to the cmdlet, the last command added.
			powerShell.AddCommand("Import-Module").AddArgument(Path.Combine(AppContext.BaseDirectory, module))
				.AddStatement().AddCommand(command);
			if (credential != null)
				powerShell.AddParameter("Credential", credential);
			var output = powerShell.Invoke().Select(item => item.ToString()).ToArray();
			// Any error record fails the test, while warnings are returned for the test to check.
			Assert.Empty(powerShell.Streams.Error);
			return (output, powerShell.Streams.Warning.Select(warning => warning.Message).ToArray());
		}

		[Fact]
		public void UpdateSubscriptionKeysAsksForEligibleLicencesOnly()
		{
			WriteLicences(Licences);

			var (output, warnings) = Run(MainModule, "Update-SubscriptionKeys");

			// Both eligible licences get a 403, so no key is added and each refusal turns into a
			// warning holding the server's detail.
			Assert.Equal(["0 subscription key(s) added."], output);
			Assert.Collection(warnings,
				warning => Assert.Contains("No subscription for licence key 'LIC-1'.", warning),
				warning => Assert.Contains("No subscription for licence key 'LIC-2'.", warning));
			var eventLog = File.ReadAllText(Path.Combine(folder, "eventlog.txt"));
			Assert.Contains("LSUS\tError\tFailed to update the subscription keys.", eventLog);
			Assert.Contains("'LIC-2'", eventLog);
			Assert.Contains("LSUS\tInformation\t0 subscription key(s) added.", eventLog);
		}

		[Fact]
		public void UpdateSubscriptionKeysWithoutLicencesSaysSo()
		{
			// The fresh store has no TpLicenses.json, so the query yields no licences.
			var (output, warnings) = Run(MainModule, "Update-SubscriptionKeys");

			Assert.Equal(["No license keys found."], output);
			Assert.Empty(warnings);
		}

		[Fact]
		public void SettingsFileSetsTheLogOrFallsBackToDefaults()
		{
			var logFile = Path.Combine(folder, "cmdlet.log");
			// Debug level makes the cmdlet write debug lines such as the WMI helper message into
			// LogFile.
			WriteSettings($$"""[{ "ServerUri": "http://127.0.0.1:{{port}}/", "LogFile": "{{logFile}}", "LogLevel": "debug" }]""");
			Run(MainModule, "Update-SubscriptionKeys");
			Assert.Contains("[DBG] WMI Helper initialized.", File.ReadAllText(logFile));

			// An empty array gives no settings: the cmdlet warns once and still runs.
			WriteSettings("[]");
			var (output, warnings) = Run(MainModule, "Update-SubscriptionKeys");
			Assert.Equal(["No license keys found."], output);
			Assert.StartsWith("Failed to load settings.", Assert.Single(warnings));
		}

		[Fact]
		public void EnterLoginKeepsATokenOnlyForAKnownUser()
		{
			// The property is protected and static, so it is read by reflection from the type,
			// with no instance.
			var accessToken = typeof(AuthenticatableCmdletBase).GetProperty("AccessToken", BindingFlags.NonPublic | BindingFlags.Static);

			var (output, _) = Run(MainModule, "Enter-Login", new PSCredential("alice", new NetworkCredential("", "secret").SecurePassword));
			Assert.Equal(["Signed in as 'alice'."], output);
			Assert.NotNull(accessToken.GetValue(null));

			// A wrong password gets 400 invalid_grant; sign-in clears AccessToken first, so it
			// stays null after the refusal.
			var (refused, warnings) = Run(MainModule, "Enter-Login", new PSCredential("alice", new NetworkCredential("", "wrong").SecurePassword));
			Assert.Empty(refused);
			Assert.Contains("invalid_grant", Assert.Single(warnings));
			Assert.Null(accessToken.GetValue(null));
		}

		[Fact]
		public void SusUpdateSubscriptionKeysWarnsWithTheServersDetail()
		{
			WriteLicences(Licences);

			var (output, warnings) = Run(SusModule, "Update-SubscriptionKeys");

			Assert.Equal(["0 subscription key(s) added."], output);
			// This module's warnings are the server's detail alone, so they are compared exactly.
			Assert.Equal(["No subscription for licence key 'LIC-1'.", "No subscription for licence key 'LIC-2'."], warnings);
		}
	}
}
