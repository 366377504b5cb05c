using System.Resources;

namespace SolviVio.Configuration.Resources
{
	/// <summary>
	/// Indicates that the decorated type uses VAF.Configuration resources.
	/// </summary>
	public class UsesVafConfigurationResourceManagerAttribute : ResourceManagerProviderAttribute
	{
		public override ResourceManager ResourceManager
		{
			get
			{
				// Returns the ConfigurationTexts manager, not TextResources, so only log level and
				// sensitivity texts resolve.
				return ConfigurationTexts.ResourceManager;
			}
		}
	}
}
