/*
 * Validates a configuration item against a vault and writes findings into the given
 * ValidationResultBase.
 */
using System.Reflection;
using System.Resources;
using MFilesAPI;

namespace SolviVio.Configuration
{
	public interface IMetadataStructureValidator
	{
		/// <summary>
		/// The overloads take a configuration ID, an ID plus a ResourceManager, or an
		/// IConfiguration. In each one, level defaults to 15 and containingAssemblies to null.
		/// </summary>
		bool ValidateItem(Vault vault, string configurationId, object item, ValidationResultBase validationResult, Assembly[] containingAssemblies = null, int level = 15);

		bool ValidateItem(Vault vault, string configurationId, object item, ValidationResultBase validationResult, ResourceManager resourceManager, Assembly[] containingAssemblies = null, int level = 15);

		bool ValidateItem(Vault vault, IConfiguration configuration, object item, ValidationResultBase validationResult, Assembly[] containingAssemblies = null, int level = 15);
	}
}
