/*
 * Holds the admin-edited settings that decide which extracted metadata suggestions are kept, and
 * filters a MetadataResult by them. VaultAppOrProperty picks one of two layouts: a list of
 * properties that each name vault applications, or a list of vault applications that each name
 * properties. Each entry carries a multiple-suggestions strategy and a confidence threshold.
 * FilterSuggestions groups suggestions by property definition and stamps each one with its
 * resolved settings. It then applies the threshold for that property and keeps one, all or none of
 * the suggestions that pass. The two private lookups resolve configured properties against the
 * vault; when nothing matches they fall back to ShowNone and AcceptOnlyFactConfidence.
 */
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.Scenarios.Configuration
{
	[Serializable]
	[DataContract]
	public class ExtractMetadataScenarioConfiguration
	{
		[DataMember(Name = "overwriteExistingProperty", IsRequired = false)]
		[JsonConfEditor(
			Label = "Overwrite Existing Values",
			DefaultValue = false,
			Hidden = true,
			HelpText = "Do not use, needs to be removed, does nothing.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		public bool OverwriteExistingProperty { get; set; }

		/// <summary>
		/// Selects which of the two lists below is read. PropertiesConfiguredCount and both lookups
		/// switch on it, and any other value makes them count zero or return the defaults.
		/// </summary>
		[DataMember(Name = "vaultAppOrProperty", EmitDefaultValue = false, Order = 1, IsRequired = false)]
		[JsonConfEditor(
			Label = "Suggestion Strategy",
			DefaultValue = ExtractMetadataScenario.None,
			HelpText = "You have these options:" +
			"\n\t•\tProvide suggestions based on vault application, defining which properties to use for each.\n\t•\tProvide suggestions based on property, defining which application to be the source for the suggestions.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		public ExtractMetadataScenario VaultAppOrProperty { get; set; }

		/// <summary>
		/// Shown in the editor only when the strategy value is 'VaultApplication'; the list below
		/// is shown only for 'Property'.
		/// </summary>
		[DataMember(Name = "vaultAppScenario", IsRequired = false, Order = 2)]
		[JsonConfEditor(
			Label = "Application Settings for Selected Scenario",
			ChildName = "Vault Application",
			HelpText = "Vault application settings for the scenario.",
			ShowWhen = ".parent._children{ .key == 'vaultAppOrProperty' && .value == 'VaultApplication' }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		public List<VaultAppSelection> VaultAppScenario { get; set; } = new List<VaultAppSelection>();

		[DataMember(Name = "propertySelectionScenario", IsRequired = false, Order = 3)]
		[JsonConfEditor(
			Label = "Application Settings for Selected Scenario",
			ChildName = "Property",
			HelpText = "Define the property settings for the scenario.",
			ShowWhen = ".parent._children{ .key == 'vaultAppOrProperty' && .value == 'Property' }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		public List<PropertySelection> PropertySelectionScenario { get; set; } = new List<PropertySelection>();

		/// <summary>
		/// For the Property layout, counts one per entry. For vault applications, it sums their
		/// PropertiesAndStrategies lengths: two apps with 3 and 2 properties give 5. A property
		/// listed under two apps counts twice, and other layout values give 0.
		/// </summary>
		public int PropertiesConfiguredCount()
		{
			int ret = 0;

			if (this == null)
			{
				return ret;
			}

			switch (this.VaultAppOrProperty)
			{

				case ExtractMetadataScenario.Property:

					foreach (var item in this.PropertySelectionScenario)
					{
						++ret;
					}
					break;

				case ExtractMetadataScenario.VaultApplication:

					foreach (var vaultApp in this.VaultAppScenario)
					{
						foreach (var propertyStrategySelection in vaultApp.PropertiesAndStrategies)
						{
							++ret;
						}
					}

					break;
			}

			return ret;
		}

		/// <summary>
		/// Filters metadata suggestions based on Suggestion Strategy and Confidence Threshold.
		/// </summary>
		public static MetadataResult FilterSuggestions(Vault vault, MetadataResult metadataResult, ObjectVersionAndProperties ovaps, ExtractMetadataScenarioConfiguration extractMetadataConfig)
		{
			//Separate suggestions by propertyDef
			Dictionary<int, List<MetadataSuggestion>> propertyDefSuggestions = new Dictionary<int, List<MetadataSuggestion>>();
			// Suggestions whose property definition id cannot be read are dropped here and never
			// reach the result.
			foreach (MetadataSuggestion suggestion in metadataResult.Suggestions)
			{
				if (SuggestionFilteringHelper.TryGetPropertyDefId(suggestion, out int suggestionPropDefId))
				{
					// The id must resolve to a property definition in this vault, because its ID
					// and DataType are read directly below.
					PropertyDef mappingPropertyDef = MFIdentifierHelper
						.ResolvePropertyDef(suggestionPropDefId, vault);

					if (suggestion.CustomData == null)
					{
						suggestion.CustomData = new Dictionary<string, string>();
					}

					// Stamps the resolved id, the data type and the configured strategy (each as
					// integer text), plus the runtime type name; existing entries under these keys
					// are overwritten.
					suggestion.CustomData["PropertyDefId"] = mappingPropertyDef.ID.ToString();
					suggestion.CustomData["PropertyDefType"] = ((int)mappingPropertyDef.DataType).ToString();
					suggestion.CustomData["MultipleSuggestionsStrategy"] = GetExtractMetadataMultipleSuggestionsStrategy(vault, mappingPropertyDef, extractMetadataConfig);
					suggestion.CustomData["SuggestionType"] = suggestion.GetType().AssemblyQualifiedName;

					// The grouping key is the id read from the suggestion, and suggestions keep
					// their incoming order within each group.
					if (propertyDefSuggestions.ContainsKey(suggestionPropDefId))
					{
						propertyDefSuggestions[suggestionPropDefId].Add(suggestion);
					}
					else
					{
						propertyDefSuggestions[suggestionPropDefId] = new List<MetadataSuggestion>() { suggestion };
					}
				}
			}

			MetadataSuggestionCollection ret = new MetadataSuggestionCollection();
			// Second pass, one group per property definition. Groups follow dictionary enumeration
			// order, so the order across properties is not tied to the input order.
			foreach (var propertyDefId in propertyDefSuggestions.Keys)
			{
				var suggestions = propertyDefSuggestions[propertyDefId];
				MetadataResult tempResult = new MetadataResult();
				foreach (MetadataSuggestion suggestion in suggestions)
				{
					tempResult.Suggestions.Add(suggestion);
				}
				// The threshold lookup compares only the ID, so a new PropertyDefClass carrying
				// just the group key is enough.
				suggestions = SuggestionFilteringHelper.FilterByConfidenceThreshold(vault, tempResult, ovaps,
					GetExtractMetadataConfidenceThreshold(vault, new PropertyDefClass() { ID = propertyDefId }, extractMetadataConfig)).Suggestions.Cast<MetadataSuggestion>().ToList();

				// Exactly one surviving suggestion is added whatever the strategy, even ShowNone.
				// Zero survivors fall into the else branch, which adds nothing.
				if (suggestions.Count == 1)
				{
					MetadataSuggestion singleSuggestion = suggestions[0];
					if (singleSuggestion.CustomData == null)
					{
						singleSuggestion.CustomData = new Dictionary<string, string>();
					}
					ret.Add(singleSuggestion);
				}
				else
				{
					foreach (MetadataSuggestion suggestion in suggestions)
					{
						SuggestionFilteringHelper.TryGetPropertyDefId(suggestion, out int suggestionPropDefId);
						SuggestionFilteringHelper.TryGetPropertyDefType(suggestion, out MFDataType suggestionPropDefType);
						SuggestionFilteringHelper.TryGetMultipleSuggestionsStrategy(suggestion, out MultipleSuggestionsStrategy multipleSuggestionsStrategy);

						// Strategy values outside the three cases keep this default and behave
						// like ShowAll.
						bool shouldInclude = true;

						//Check if suggestion is best suggestion for propertyDef
						switch (multipleSuggestionsStrategy)
						{
							case MultipleSuggestionsStrategy.ShowNone:
								shouldInclude = false;
								break;
							case MultipleSuggestionsStrategy.ShowBest:
								// Picks the highest-confidence suggestion of the unfiltered group
								// and keeps this suggestion only if it is that same object. If the
								// threshold removed the best one, nothing in the group is kept.
								// With equal confidence the later suggestion wins, because > is
								// false.
								shouldInclude = (object)propertyDefSuggestions[propertyDefId].Aggregate((x1, x2) => x1.Confidence > x2.Confidence ? x1 : x2) == (object)suggestion;
								break;
							case MultipleSuggestionsStrategy.ShowAll:
								break;
						}

						// Value-equal duplicates are skipped against everything already collected,
						// including suggestions from earlier property groups.
						if (shouldInclude && !ret.Any(x => x.ValueEquals(suggestion)))
						{
							ret.Add(suggestion);
						}
					}

				}
			}

			return new MetadataResult(ret);
		}

		/// <summary>
		/// Returns the strategy as integer text for CustomData. The first matching configuration
		/// entry wins, and configured properties are resolved against the vault on every call until
		/// one matches.
		/// </summary>
		private static string GetExtractMetadataMultipleSuggestionsStrategy(Vault vault, PropertyDef mappingPropertyDef, ExtractMetadataScenarioConfiguration extractMetadataConfig)
		{
			switch (extractMetadataConfig.VaultAppOrProperty)
			{
				case ExtractMetadataScenario.Property:
					foreach (var item in extractMetadataConfig.PropertySelectionScenario)
					{
						if (MFIdentifierHelper.ResolvePropertyDef(item.Property, vault).ID == mappingPropertyDef.ID)
						{
							// Only the first vault application of the property entry is used; an
							// empty VaultApps list falls back to ShowNone.
							return ((int)(item.VaultApps.FirstOrDefault()?.Strategy ?? MultipleSuggestionsStrategy.ShowNone)).ToString();
						}
					}
					break;
				case ExtractMetadataScenario.VaultApplication:
					foreach (var item in extractMetadataConfig.VaultAppScenario)
					{
						foreach (var propetyAndStrategy in item.PropertiesAndStrategies)
						{
							if (MFIdentifierHelper.ResolvePropertyDef(propetyAndStrategy.Property, vault).ID == mappingPropertyDef.ID)
							{
								return ((int)propetyAndStrategy.Strategy).ToString();
							}
						}
					}
					break;
			}
			return ((int)MultipleSuggestionsStrategy.ShowNone).ToString();
		}

		/// <summary>
		/// Mirrors the strategy lookup but returns the threshold itself. For the Property layout,
		/// only the first vault application's threshold is used, and an empty list falls back to
		/// AcceptOnlyFactConfidence.
		/// </summary>
		private static ConfidenceThreshold GetExtractMetadataConfidenceThreshold(Vault vault, PropertyDef mappingPropertyDef, ExtractMetadataScenarioConfiguration extractMetadataConfig)
		{
			switch (extractMetadataConfig.VaultAppOrProperty)
			{
				case ExtractMetadataScenario.Property:
					foreach (var item in extractMetadataConfig.PropertySelectionScenario)
					{
						if (MFIdentifierHelper.ResolvePropertyDef(item.Property, vault).ID == mappingPropertyDef.ID)
						{
							return item.VaultApps.FirstOrDefault()?.Threshold ?? ConfidenceThreshold.AcceptOnlyFactConfidence;
						}
					}
					break;
				case ExtractMetadataScenario.VaultApplication:
					foreach (var item in extractMetadataConfig.VaultAppScenario)
					{
						foreach (var propetyAndStrategy in item.PropertiesAndStrategies)
						{
							if (MFIdentifierHelper.ResolvePropertyDef(propetyAndStrategy.Property, vault).ID == mappingPropertyDef.ID)
							{
								return propetyAndStrategy.Threshold;
							}
						}
					}
					break;
			}
			return ConfidenceThreshold.AcceptOnlyFactConfidence;
		}
	}

	/// <summary>
	/// A property-first entry: its VaultApps items carry the strategy and threshold, but the
	/// lookups above read only the first item.
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(NameMember = "propertyName", UseNonPublicMembers = true)]
	public class PropertySelection : ExtractMetadataSelection
	{
		[DataMember(Name = "propertyName", EmitDefaultValue = false, Order = 1)]
		[JsonConfEditor(
			Label = "Property",
			HelpText = "The name of the property to use for the scenario.",
			IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[MFPropertyDef(Required = true)]
		public MFIdentifier Property { get; set; }

		/// <summary>
		/// An empty list is allowed; the lookups then return ShowNone and AcceptOnlyFactConfidence
		/// for this property.
		/// </summary>
		[DataMember(Name = "vaultApps", IsRequired = false, Order = 2)]
		[JsonConfEditor(
			Label = "Vault Application",
			ChildName = "Vault Application",
			HelpText = "The vault application(s) to use for the scenario.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		public List<VaultAppAndStrategySelection> VaultApps { get; set; } = new List<VaultAppAndStrategySelection>();
	}

	[Serializable]
	[DataContract]
	[JsonConfEditor(NameMember = "vaultAppName", UseNonPublicMembers = true)]
	public class VaultAppSelection : ExtractMetadataSelection
	{
		/// <summary>
		/// The choices come from WellKnownVaultApps; the filtering in this file matches on
		/// properties, not on this name.
		/// </summary>
		[DataMember(Name = "vaultAppName", EmitDefaultValue = false, Order = 1)]
		[JsonConfEditor(
			Label = "Vault Application",
			DefaultValue = "MF_INFO_EXTRACTOR_MATCHER",
			HelpText = "The name of the vault application to use for the scenario.",
			TypeEditor = "options",
			IsRequired = true)]
		[ValueOptions(typeof(WellKnownVaultApps))]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		public string VaultAppName { get; set; }

		/// <summary>
		/// Each entry pairs a property with a strategy and a threshold. The lookups take the first
		/// entry, across all applications in list order, whose property resolves to the target.
		/// </summary>
		[DataMember(Name = "propertiesAndStrategies", IsRequired = false, Order = 2)]
		[JsonConfEditor(
			Label = "Suggestions",
			ChildName = "Property",
			HelpText = "When the user uses the Analyze command in the client, the application automatically adds metadata for these properties.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		public List<PropertyAndStrategySelection> PropertiesAndStrategies { get; set; } = new List<PropertyAndStrategySelection>();

		/// <summary>
		/// Hidden from the editor, and it stays -1 unless the stored configuration sets it.
		/// </summary>
		[DataMember(Name = "suggestionRank", IsRequired = false)]
		[JsonConfEditor(
			Label = "Suggestion Rank",
			HelpText = "When multiple suggestions are given from different vault apps on a given property, the application will use this rank to break ties.",
			Hidden = true,
			IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		public int SuggestionRank { get; set; } = -1;
	}
}
