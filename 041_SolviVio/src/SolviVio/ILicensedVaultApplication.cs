using MFilesAPI;

namespace SolviVio
{
	/// <summary>
	/// Provides API for licensed applications to assist in the license status handling.
	/// </summary>
	public interface ILicensedVaultApplication
	{
		/// <summary>
		/// Sets application license.
		/// To be called only by the application supervisor.
		/// </summary>
		/// <param name="license">Application license key</param>
		void SetApplicationLicense(string license);

		/// <summary>
		/// Gets application license status.
		/// To be called only by the application supervisor.
		/// </summary>
		/// <param name="newlicense">If license key is given to be used</param>
		/// <param name="license">license key.
		/// If license key is empty, cached license key is used (if any)</param>
		MFApplicationLicenseStatus GetApplicationLicenseStatus(bool newlicense, string license);

		/// <summary>
		/// Gets application license details.
		/// To be called only by the application supervisor.
		/// </summary>
		/// <param name="newlicense">If license key is given to be used</param>
		/// <param name="license">license key.
		/// If license key is empty, cached license key is used (if any)</param>
		string GetApplicationLicenseDetails(bool newlicense, string license);

	}
}
