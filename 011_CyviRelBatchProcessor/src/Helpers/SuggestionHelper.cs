using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Common;
using System;
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Helpers
{
	public static class SuggestionHelper
	{
		/// <summary>
		/// Returns false with -1 when CustomData is null, the key is absent, or the value does not
		/// parse as an int.
		/// </summary>
		public static bool TryGetPropertyDefId(MetadataSuggestion suggestion, out int propertyDefId)
		{
			propertyDefId = -1;

			if (null == suggestion.CustomData)
			{
				return false;
			}

			if (suggestion.CustomData.ContainsKey("PropertyDefId"))
			{
				try
				{
					propertyDefId = int.Parse(suggestion.CustomData["PropertyDefId"]);
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
			return false;
		}

		public static bool RemoveUnwantedPropertyDefIdsFromSuggestion(MetadataSuggestion suggestion, List<string> propertyDefIdsToFind)
		{
			//If the property ID itself is in the property IDs to check results for, then accept.
			if (propertyDefIdsToFind.Contains(suggestion.Type))
				return true;


			// A suggestion with no PropertyDefId entry carries no criteria and is accepted. A null
			// suggestion would already have thrown on the Type check above.
			if (suggestion?.CustomData?.ContainsKey("PropertyDefId") ?? false)
			{
				// PropertyDefId may hold several IDs. For "5,12,30" with 12 wanted, the entry is
				// overwritten with "12" so later reads see a single ID.
				string[] customDataPropertyIDs = suggestion.CustomData["PropertyDefId"].Split(',');

				//Split on commas, return first ID that is present in the propertyDefIdsToFind list
				foreach (var item in customDataPropertyIDs)
				{
					// Matching is on the exact split text, so " 12" with a leading space does not
					// match "12".
					if (propertyDefIdsToFind.Contains(item))
					{
						suggestion.CustomData["PropertyDefId"] = item;
						return true;
					}
				}

				//No property IDs met criteria, don't accept this suggestion.
				return false;
			}
			else
				//No criteria, so accept this suggestion
				return true;
		}
	}
}
