namespace DalroTo.Licensing.PowerShellModule.Models
{
	/// <summary>
	/// A licence as WMI keeps it in root\dalroto
	/// </summary>
	public class TpLicenses
	{
		public string LicenseKey { get; set; }
		public string ActivationKey { get; set; }
		public string RegistrationKey { get; set; }
		public bool Demo { get; set; }
		public bool Local { get; set; }
		public bool Subscription { get; set; }
	}
}
