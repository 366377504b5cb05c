/*
 * Turns each flag from SensitivityFlag.GetAll into a ValueOption for the configuration editor,
 * yielding them lazily in the order GetAll returns them.
 */
using System.Collections.Generic;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.Logging.NLog.Resources;

namespace SolviVio.Configuration.Logging.Configuration
{
	/// <summary>
	/// Provides the available sensitivity flag options.
	/// </summary>
	[UsesNLogResourceManager]
	class CustomSensitivityFlagsOptionsProvider
		: IStableValueOptionsProvider
	{
		/// <inheritdoc />
		public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context)
		{
			// A flag with no name or description gets a $$-prefixed placeholder built from its id
			// instead, so flag 3 without a name is labelled $$SensitivityFlag_3_Label.
			foreach(var flag in SensitivityFlag.GetAll())
				yield return new ValueOption()
				{
					Value = flag.Id,
					Label = !string.IsNullOrEmpty(flag.Name)
						? flag.Name
						: $"$$SensitivityFlag_{flag.Id}_Label",
					HelpText = !string.IsNullOrEmpty(flag.Description)
						? flag.Description
						: $"$$SensitivityFlag_{flag.Id}_HelpText"
				};
		}
	}
}
