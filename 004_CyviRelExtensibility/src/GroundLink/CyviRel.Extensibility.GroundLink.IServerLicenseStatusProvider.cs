namespace CyviRel.Extensibility.GroundLink
{
	/// <summary>
	/// Provides access to the server's VAF license status.
	/// </summary>
	public interface IServerLicenseStatusProvider
	{
		/// <summary>
		/// Checks the server's VAF license status.
		/// </summary>
		/// <returns>The current license status.</returns>
		MFilesAPI.LicenseStatus GetServerLicenseStatus();
	}
}
