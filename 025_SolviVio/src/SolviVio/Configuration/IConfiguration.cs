/*
 * Identifies a configuration, supplies its ResourceManager and reports whether it is valid.
 */
using System.Resources;

namespace SolviVio.Configuration
{
	public interface IConfiguration
	{
		string ConfigurationId { get; set; }

		ResourceManager ResourceManager { get; }

		bool Valid();
	}
}
