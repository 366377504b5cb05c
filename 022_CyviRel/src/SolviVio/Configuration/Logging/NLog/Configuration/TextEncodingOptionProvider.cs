/*
 * Builds the text encoding choices for a configuration dropdown from the encodings the runtime
 * reports, labelled with the display name, valued by the encoding name and sorted by label.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.Logging.NLog.Configuration
{
	/// <summary>
	/// A provider of text encoding options for the UI.
	/// </summary>
	public class TextEncodingOptionProvider
		: IStableValueOptionsProvider
	{
		/// <inheritdoc />
		public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context)
		{
			var returnValue = new List<ValueOption>();

			foreach (var ei in Encoding.GetEncodings())
			{
				returnValue.Add(
					new ValueOption()
					{
						Label = ei.DisplayName,
						Value = ei.Name
					}
				);
			}

			// Sorts by the display name shown, not by the encoding name such as "utf-8".
			returnValue.Sort((ValueOption a, ValueOption b) => a.Label.CompareTo(b.Label));

			return returnValue;
		}
	}
}
