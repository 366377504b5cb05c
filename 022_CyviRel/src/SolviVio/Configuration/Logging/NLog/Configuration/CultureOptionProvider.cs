/*
 * Builds the culture choices for a configuration dropdown, one per specific culture, labelled with
 * its English name, valued by its culture name and sorted by label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.Logging.NLog.Configuration
{
	/// <summary>
	/// A provider of culture options for the UI.
	/// </summary>
	public class CultureOptionProvider
		: IStableValueOptionsProvider
	{
		/// <inheritdoc />
		public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context)
		{
			var returnValue = new List<ValueOption>();

			// Specific cultures carry a region, such as "en-US" labelled "English (United
			// States)".
			foreach (var ci in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
			{
				returnValue.Add(
					new ValueOption()
					{
						Label = ci.EnglishName,
						Value = ci.Name
					}
				);
			}

			// Sorts by the label shown, not by the culture name.
			returnValue.Sort((ValueOption a, ValueOption b) => a.Label.CompareTo(b.Label));

			return returnValue;
		}
	}
}
