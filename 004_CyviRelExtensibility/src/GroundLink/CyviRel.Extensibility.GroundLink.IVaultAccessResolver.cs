namespace CyviRel.Extensibility.GroundLink
{
	/// <summary>
	/// Provides access to the resolving of vault access for a license, for example Foundation Access.
	/// </summary>
	public interface IVaultAccessResolver
	{
		/// <summary>
		/// Checks whether the specific vault access requested is present.
		/// </summary>
		/// <param name="desiredVaultAccess">The vault access that is desired.</param>
		/// <returns>True if the desired vault access on the license was found, false if not.</returns>
		bool CheckVaultAccess(MFilesAPI.MFVaultAccess desiredVaultAccess);
	}
}
