using MFilesAPI;

namespace CyviRel.Extensibility.GroundLink
{
	/// <summary>
	/// Implemented by a data source service to signal it can be configured to different configuration databases.
	/// </summary>
	public interface IAlternateVaultConfigurable
	{
		/// <summary>
		/// Used to signal external repository where the configuration should be taken from.
		/// </summary>
		/// <param name="vault">The vault to configure the connection from.</param>
		void SetConfigurationVault(Vault vault);

		/// <summary>
		/// Used to signal the host context whether the service should be requested for every configuration context or whether
		/// they can be assumed to be identical. Multiple context queries might be needed in some back-end implementations.
		/// </summary>
		bool IsAlternateVaultConfigurable { get; }
	}
}
