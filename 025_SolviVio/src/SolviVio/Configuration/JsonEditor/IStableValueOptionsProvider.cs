/*
 * Supplies the value options an editor offers, computed for the current request context.
 */
using System.Collections.Generic;
using SolviVio.Configuration.AdminConfigurations;

namespace SolviVio.Configuration.JsonEditor
{
	public interface IStableValueOptionsProvider
	{
		IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context);
	}
}
