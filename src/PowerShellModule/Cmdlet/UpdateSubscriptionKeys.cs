/*
 * Implements Update-SubscriptionKeys. It reads non-demo, local, non-subscription licenses that
 * have an activation key from the root\dalroto WMI namespace. For each one it asks the server for
 * a subscription key, then creates a WMI subscription instance unless a subscription with that key
 * is already present. A per-license API failure is warned about and skipped, while other errors
 * end the run with a warning. The number added is written to the pipeline and the event log. WMI
 * reads retry on COMException, using the counts in CmdletSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using ORMi;
using Serilog;
using DalroTo.Licensing.PowerShellModule.Cmdlet.Base;
using DalroTo.Licensing.PowerShellModule.Generated;
using DalroTo.Licensing.PowerShellModule.Models;
using DalroTo.Licensing.PowerShellModule.Resources;

namespace DalroTo.Licensing.PowerShellModule.Cmdlet
{
	[Cmdlet(VerbsData.Update, "SubscriptionKeys")]
	public class UpdateSubscriptionKeys : CmdletBase
	{
		protected override void ProcessRecordExtension()
		{
			Log.Information("Begin processing - UpdateSubscriptionKeys");
			try
			{
				var helper = InitWmiHelper();
				if (helper is null)
				{
					WriteWarningToConsole(Resource.ErrorNoWmiHelper, true);
					return;
				}
				Log.Debug("WMI Helper initialized.");
				var licenses = GetLicenses(helper);
				// With nothing to check, an information entry is written rather than a warning,
				// and no HTTP call is made.
				if (!licenses.Any())
				{
					WriteInformationToConsole(Resource.WarnNoLicenseKeysFound, true);
					return;
				}
				Log.Debug("Found {licenseCount} license keys.", licenses.Count);

				var addedLicenses = 0;

				// Applies the same acceptance rule as the base class's ServicePointManager
				// callback; Manual means no client certificate is picked automatically.
				var httpClientHandler = new HttpClientHandler()
				{
					// SOL-718 : using our own certificate validator, do not use the default one which fails with certificates containing 'Basic Constraints: Is a CA'
					ClientCertificateOptions = ClientCertificateOption.Manual,
					ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
					{
						return IsAcceptedServerCertificate(certChain, policyErrors);
					}
				};

				// One HttpClient serves every license, and disposing it also disposes the handler.
				using(var httpClient = new HttpClient(httpClientHandler))
				{
					foreach (var license in licenses)
					{
						Log.Information("Checking for subscription updates for license '{licenseKey}'...",
							license.LicenseKey);
						var client =
							new GetSubscriptionKeyClient(Settings.ServerUri.AbsoluteUri, httpClient)
							{
								ReadResponseAsString = true
							};
						SwaggerResponse<LicenseDto> response;
						try
						{
							// The call is synchronous; an ApiException binds to the ApiException
							// overload, so the warning shows server detail text, and the loop
							// moves on to the next license.
							response = client.Subscriptions(license.LicenseKey, license.ActivationKey,
								license.RegistrationKey);
							Log.Information("Response Status: {responseStatus}", response.StatusCode);
						}
						catch (ApiException exception)
						{
							WriteWarningToConsole(Resource.ErrorFailedSubscrUpdate, exception, true);
							continue;
						}

						// The outcomes are: no key, which is only logged; an existing
						// subscription, which is skipped; otherwise the key is added and counted.
						if (string.IsNullOrWhiteSpace(response.Result.SubscriptionKey))
						{
							Log.Warning("No subscription key in server response.");
						}
						else if (GetLicenses(helper, response.Result.SubscriptionKey).Any())
						{
							Log.Warning("Subscription '{subscrKey}' already exists.", response.Result.SubscriptionKey);
						}
						else
						{
							Log.Debug("Adding subscription '{subscrKey}'...", response.Result.SubscriptionKey);

							AddWmiSubscription(helper, new TPSubscription
										 {
											 LicenseKey = response.Result.SubscriptionKey
										 }
							);

							Log.Information("Subscription '{subscrKey}' added.", response.Result.SubscriptionKey);
							addedLicenses++;
						}
					}
				}
				// Example: three licenses, one answer without a key and one key already present
				// give a count of 1.
				var message = string.Format(Resource.ResultUpdateSubscriptionKeys, addedLicenses);
				WriteInformationToConsole(message, true);
				Log.Information("Finished processing - UpdateSubscriptionKeys");
			}
			catch (ApiException exception)
			{
				// Catches ApiException first so that the detail overload is chosen; other
				// exceptions fall to the next handler.
				WriteWarningToConsole(Resource.ErrorFailedSubscrUpdate, exception, true);
			}
			catch (Exception exception)
			{
				WriteWarningToConsole(Resource.ErrorFailedSubscrUpdate, exception, true);
			}
		}

		/// <summary>
		/// Makes up to wmiRepetitions attempts (3). A COMException before the last attempt sleeps
		/// wmiWaiting ms (10000) and retries, so two failures followed by a success cost about 20
		/// s; the third failure is rethrown. Other exception types propagate at once. ToList inside
		/// the try makes the query run there, so its COMException is caught.
		/// </summary>
		private static List<TpLicenses> GetLicenses(WMIHelper helper)
		{
			Log.Debug("Fetching licenses...");

			var licenses = new List<TpLicenses>();
			for (int repeat = 1;
				 repeat <= CmdletSettings.wmiRepetitions;
				 repeat++)
			{
				Log.Debug("Fetching licenses - cycle {repeatCycle}...", repeat);
				try
				{
					licenses = helper.Query<TpLicenses>()
						.Where(x => x.Demo == false)
						.Where(x => x.Local == true)
						.Where(x => x.Subscription == false)
						.Where(x => x.ActivationKey != string.Empty)
						.ToList();
					break;
				}
				catch (COMException exception)
				{
					if (repeat >= CmdletSettings.wmiRepetitions)
					{
						Log.Error("Failed to fetch licenses. {exception}", exception);
						throw;
					}

					Log.Warning("Failed to fetch licenses - cycle {repeatCycle}. Waiting {delay}ms", repeat,
						CmdletSettings.wmiWaiting);
					// some sleep is necessary (SOL-620 "Czech-Republic, Error 0x80041024" sporadically occurs), perhaps a queue is created
					System.Threading.Thread.Sleep(CmdletSettings.wmiWaiting);
				}
			}
			Log.Debug("Fetched licenses.");

			return licenses;
		}

		/// <summary>
		/// Uses the same retry scheme, but returns only subscription entries whose LicenseKey
		/// equals the key; a non-empty result means the key is already installed.
		/// </summary>
		private static IEnumerable<TpLicenses> GetLicenses(WMIHelper helper, string subscriptionKey)
		{
			Log.Debug("Fetching licenses...");

			var licenses = new List<TpLicenses>();
			for (int repeat = 1;
				 repeat <= CmdletSettings.wmiRepetitions;
				 repeat++)
			{
				Log.Debug("Fetching licenses - cycle {repeatCycle}...", repeat);
				try
				{
					licenses = helper.Query<TpLicenses>()
						.Where(x => x.Demo == false)
						.Where(x => x.Local == true)
						.Where(x => x.LicenseKey == subscriptionKey)
						.Where(x => x.Subscription == true)
						.ToList();
					break;
				}
				catch (COMException exception)
				{
					if (repeat >= CmdletSettings.wmiRepetitions)
					{
						Log.Error("Failed to fetch licenses. {exception}", exception);
						throw;
					}

					Log.Warning("Failed to fetch licenses - cycle {repeatCycle}. Waiting {delay}ms", repeat,
						CmdletSettings.wmiWaiting);
					// some sleep is necessary (SOL-620 "Czech-Republic, Error 0x80041024" sporadically occurs), perhaps a queue is created
					System.Threading.Thread.Sleep(CmdletSettings.wmiWaiting);
				}
			}
			Log.Debug("Fetched licenses.");

			return licenses;
		}

		/// <summary>
		/// Repeats the base class rule because that method is private there.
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

		private static WMIHelper InitWmiHelper()
		{
			return new WMIHelper(@"root\dalroto");
		}

		/// <summary>
		/// CreateOnly makes Put fail instead of overwriting an existing instance.
		/// </summary>
		private void AddWmiSubscription(WMIHelper helper, TPSubscription subscription)
		{
			Log.Debug("Adding subscription '{subscrKey}' via WMI...", subscription.LicenseKey);
			try
			{
				helper.Scope.Path.ClassName = ORMi.Helpers.TypeHelper.GetClassName(subscription);
				var mc = new ManagementClass(helper.Scope.Path);
				var options = new PutOptions { Type = PutType.CreateOnly };
				var mo = ORMi.Helpers.TypeHelper.GetManagementObject(mc, subscription);
				mo.Put(options);
			}
			catch (Exception)
			{
				// A failure becomes a console warning without an event-log entry and is not
				// rethrown, so the caller carries on.
				var message = string.Format(Resource.ErrorFailedAddSubscriptionKey, subscription.LicenseKey);
				WriteWarningToConsole(message);
			}
			Log.Debug("Subscription '{subscrKey}' added via WMI.", subscription.LicenseKey);
		}
	}
}
