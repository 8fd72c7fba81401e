/*
 * Implements the Update-SubscriptionKeys cmdlet. It reads licenses from the WMI namespace
 * root\dalroto, asks the server for a subscription key for each one, and writes each returned key
 * that is not yet stored as a new subscription instance. WMI queries are retried after a
 * COMException. An HTTP error for one license is logged and skipped. All requests share one
 * HttpClient whose handler checks the server certificate. At the end the cmdlet reports how many
 * subscriptions it added.
 */
using ORMi;
using ORMi.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading;
using DalroTo.Licensing.PowerShellModule.Cmdlet.Base;
using DalroTo.Licensing.PowerShellModule.Generated;
using DalroTo.Licensing.PowerShellModule.Models;
using DalroTo.Licensing.Sus.PowerShellModule.Resources;

namespace DalroTo.Licensing.Sus.PowerShellModule.Cmdlet
{
    [System.Management.Automation.Cmdlet(System.Management.Automation.VerbsData.Update, "SubscriptionKeys")]
    public class UpdateSubscriptionKeys : CmdletBase
    {
        [System.Management.Automation.Parameter(Mandatory = false)]
        public string ComputerName { get; set; }

        protected override void ProcessRecordExtension()
        {
            try
            {
                var helper = InitWmiHelper();
                if (helper == null)
                {
                    Log.Error(Resource.WarnNoWmiHelper);
                    WriteWarningToConsole(Resource.WarnNoWmiHelper);
                    return;
                }

                // If every WMI attempt fails, the COMException leaves this method, because the
                // outer handler catches only ApiException.
                var licenses = GetLicenses(helper);

                // When no license qualifies, no request is sent and no result count is written.
                if (!licenses.Any())
                {
                    Log.Error(Resource.WarnNoLicenseKeysFound);
                    WriteInformationToConsole(Resource.WarnNoLicenseKeysFound);
                    return;
                }

                // Client certificates are set to manual, and none are added here. The server
                // certificate is accepted only when the platform reports no SSL policy errors.
                HttpClientHandler handler = new HttpClientHandler()
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        // If the certificate is a valid, signed certificate, return true.
                        return policyErrors == System.Net.Security.SslPolicyErrors.None;
                    }
                };

                // Counts only the keys for which AddWmiSubscription was called because no matching
                // subscription existed yet.
                int counter = 0;

                // Every request uses this one client. Disposing it at the end of the block also
                // disposes the handler it was given.
                using (HttpClient httpClient = new HttpClient(handler))
                {
                    foreach (var license in licenses)
                    {
                        string statuscode = "";
                        LicenseDto response;

                        try
                        {
                            // A new generated client is built for each license, but each one
                            // reuses the shared HttpClient and uses the absolute form of ServerUri
                            // as its base address.
                            GetSubscriptionKeyClient client = new GetSubscriptionKeyClient(Settings.ServerUri.AbsoluteUri, httpClient) { ReadResponseAsString = true };
                            SwaggerResponse<LicenseDto> swaggerResponse = client.Subscriptions(license.LicenseKey, license.ActivationKey, license.RegistrationKey);
                            response = swaggerResponse.Result;
                            Log.Information("Response Status: " + swaggerResponse.StatusCode.ToString());
                            statuscode = swaggerResponse.StatusCode.ToString();
                        }
                        catch (ApiException ex)
                        {
                            // An API error for one license is logged and shown as a warning, and
                            // the loop goes on, so one failing license does not stop the others.
                            statuscode = ex.StatusCode.ToString();
                            Log.Warning("Response Status: " + statuscode);
                            Log.Warning(ex.Response);
                            WriteWarningToConsole(GetProblemDetails(ex));
                            continue;
                        }

                        // A response without a subscription key is only logged. Nothing is written
                        // to the console for it.
                        if (string.IsNullOrWhiteSpace(response.SubscriptionKey))
                        {
                            Log.Warning(response.SubscriptionKey + "No SubscriptionKey");
                            continue;
                        }
                        else
                        {
                            // Looks for a subscription entry that already has this key, so running
                            // the cmdlet again does not add duplicates.
                            if (!GetLicenses(helper, response.SubscriptionKey).Any())
                            {
                                AddWmiSubscription(helper, new TPSubscription { LicenseKey = response.SubscriptionKey });
                                counter++;
                            }
                        }
                    }
                }
                // For example, three licenses where one key is already stored and one request
                // fails give a count of 1.
                var result = string.Format(Resource.ResultUpdateSubscriptionKeys, counter);
                
                WriteInformationToConsole(result);

                Log.Information("End Powershell Command");
            }
            catch (ApiException ex)
            {
                // Catches API errors raised outside the per-license try. Other exception types
                // propagate to the caller.
                WriteWarningToConsole(GetProblemDetails(ex));
            }
        }

        /// <summary>
        /// Selects the licenses to send to the server: not demo, local, not a subscription entry,
        /// and with an activation key other than the empty string. A successful query breaks out of
        /// the loop at once. If wmiRepetitions is zero or less, the loop never runs and an empty
        /// list is returned, which the cmdlet reports as no licenses found.
        /// </summary>
        private static List<TpLicenses> GetLicenses(WMIHelper helper)
        {
            List<TpLicenses> licenses = new List<TpLicenses>();
            // The query is run up to wmiRepetitions times; after a COMException it waits
            // wmiWaiting before the next attempt.
            for (int currWmiRepetition = 1; currWmiRepetition <= CmdletSettings.wmiRepetitions; currWmiRepetition++)
            {
                try
                {
                    licenses =
                    (from x in helper.Query<TpLicenses>()
                     where
                     !x.Demo &&
                     x.Local &&
                     !x.Subscription &&
                     x.ActivationKey != string.Empty
                     select x)
                     .ToList();
                    break;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Only the last attempt rethrows; earlier failures wait and try again.
                    if (currWmiRepetition >= CmdletSettings.wmiRepetitions)
                    {
                        throw;
                    }

                    Thread.Sleep(CmdletSettings.wmiWaiting);
                }
            }

            return licenses;
        }

        /// <summary>
        /// Uses the same retry scheme as the other overload, but matches subscription entries whose
        /// LicenseKey equals the given key. The caller only checks whether any exist.
        /// </summary>
        private static IEnumerable<TpLicenses> GetLicenses(WMIHelper helper, string subscriptionKey)
        {
            List<TpLicenses> licenses = new List<TpLicenses>();

            for (int currWmiRepetition = 1; currWmiRepetition <= CmdletSettings.wmiRepetitions; currWmiRepetition++)
            {
                try
                {
                    licenses =
                    (from x in helper.Query<TpLicenses>()
                     where
                     !x.Demo &&
                     x.Local &&
                     x.LicenseKey == subscriptionKey &&
                     x.Subscription
                     select x)
                     .ToList();
                    break;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    if (currWmiRepetition >= CmdletSettings.wmiRepetitions)
                    {
                        throw;
                    }

                    Thread.Sleep(CmdletSettings.wmiWaiting);
                }
            }

            return licenses;
        }

        private static WMIHelper InitWmiHelper()
        {
            // Binds the helper to the root\dalroto namespace.
            return new WMIHelper("root\\dalroto");
        }

        private void AddWmiSubscription(WMIHelper helper, TPSubscription subscription)
        {
            try
            {
                // Sets the class name on the helper's scope path so that the ManagementClass below
                // targets the class that TypeHelper maps to TPSubscription. This changes the path
                // object held by the shared helper.
                helper.Scope.Path.ClassName = TypeHelper.GetClassName(subscription);

                ManagementClass managementClass = new ManagementClass(helper.Scope.Path);

                PutOptions putOptions = new PutOptions();
                // CreateOnly makes Put fail, rather than overwrite, when an instance with the same
                // key already exists.
                putOptions.Type = PutType.CreateOnly;
                TypeHelper.GetManagementObject(managementClass, subscription).Put(putOptions);
            }
            catch (Exception)
            {
                // Any failure is turned into a console warning that names the key, instead of an
                // exception, so the remaining licenses are still processed.
                string message = string.Format(Resource.ErrorFailedAddSubscriptionKey, subscription.LicenseKey);
                WriteWarningToConsole(message);
            }
        }
    }
}
