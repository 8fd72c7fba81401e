using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using DalroTo.Licensing.PowerShellModule.Resources;

namespace DalroTo.Licensing.PowerShellModule.Cmdlet.Base
{
	/// <summary>
	/// Base class for cmdlets that sign in at the LSUS server
	/// </summary>
	public abstract class AuthenticatableCmdletBase : CmdletBase
	{
		/// <summary>
		/// Access token of the last sign-in, kept for the rest of the PowerShell session; null when
		/// it failed.
		/// </summary>
		protected static string AccessToken { get; private set; }

		[Parameter(Mandatory = true)]
		public PSCredential Credential { get; set; }

		/// <summary>
		/// Signs in with the OAuth 2.0 password grant (POST connect/token below ServerUri)
		/// </summary>
		protected override void BeginProcessingExtension()
		{
			AccessToken = null;
			var userName = Credential.UserName;
			try
			{
				using (var httpClient = new HttpClient())
				{
					var form = new FormUrlEncodedContent(new Dictionary<string, string>
					{
						{ "grant_type", "password" },
						{ "username", userName },
						{ "password", Credential.GetNetworkCredential().Password }
					});
					var response = httpClient.PostAsync(Settings.ServerUri.AbsoluteUri.TrimEnd('/') + "/connect/token", form)
						.GetAwaiter().GetResult();
					var answer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					if (!response.IsSuccessStatusCode)
					{
						WriteWarningToConsole(string.Format(Resource.ErrorLoginRefused, userName, (int)response.StatusCode, answer));
						return;
					}
					AccessToken = JObject.Parse(answer).Value<string>("access_token");
				}
				WriteInformationToConsole(string.Format(Resource.ResultLogin, userName));
			}
			catch (Exception exception)
			{
				WriteWarningToConsole(string.Format(Resource.ErrorFailedLogin, userName), exception);
			}
		}
	}
}
