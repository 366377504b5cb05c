using SolviVio;

namespace CyviRel.Host.Outlook
{
	/// <summary>
	/// Makes the Outlook vault application (040) as the server loads it.
	/// </summary>
	public static class HostedOutlookApplication
	{
		public static VaultApplicationBase Create() => new CyviRel.NewOutlook.VaultApplication.VaultApplication();
	}
}
