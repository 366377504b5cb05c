namespace SolviVio.AdminConfigurations
{
	/// <summary>
	/// Provides an indication that admin configurations are in use.
	/// </summary>
	public interface IUsesAdminConfigurations : IUsesVaultExtensionMethods
	{
		/// <summary>
		/// Initializes the app with administration configuration capability.
		/// </summary>
		/// <param name="adminConfigurations">The administration configuration capability.</param>
		void InitializeAdminConfigurations(IAdminConfigurations adminConfigurations);
	}
}
