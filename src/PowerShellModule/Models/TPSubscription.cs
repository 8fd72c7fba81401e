namespace DalroTo.Licensing.PowerShellModule.Models
{
	/// <summary>
	/// A subscription key to register in WMI (root\dalroto)
	/// </summary>
	public class TPSubscription
	{
		public string LicenseKey { get; set; }
	}
}
