using CyviRel.Extensibility.Framework.Applications;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
	/// <summary>
	/// Represents a vault application that contains configuration specific to external object types.
	/// </summary>
	public abstract class ExternalObjectTypeApplication : VaultApplication
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		protected ExternalObjectTypeApplication()
		{
			// Initialize configuration manager.
			this.ConfigurationManager = new ExternalObjectTypeConfigurationManager(this);
		}	

	}
}
