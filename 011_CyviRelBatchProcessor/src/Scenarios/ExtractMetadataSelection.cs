/*
 * Defines the known extractor vault apps and the lookups between an app's identifier, label,
 * suggestion rank and Guid, together with the empty base type for extraction selections.
 * WellKnownVaultApps offers the list to the configuration editor as value options, with the
 * identifier as the stored value and the label as the text shown. Each static lookup scans
 * WellKnownVaultAppList in order and falls back to a fixed result when nothing matches: the input
 * itself, "UNKNOWN", -1 or an all-zero Guid.
 */
using CyviRel.BatchProcessor.Configuration;
using SolviVio.Configuration;
using System.Collections.Generic;
using SolviVio.Configuration.JsonEditor;
using System.Linq;
using System;
using System.Text.Json.Serialization;
using System.Text.Json;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Scenarios
{
	/// <summary>
	/// Base type for a scenario's extraction selection; GetRequestTerms accepts only the
	/// VaultAppSelection subtype.
	/// </summary>
	public abstract class ExtractMetadataSelection
	{
	}
	
	public class WellKnownVaultApp
	{
		/// <summary>
		/// Every entry in the list below passes null for configuration.
		/// </summary>
		public WellKnownVaultApp(string identifier, string label, int suggestionRank, string configuration, Guid guid)
		{
			Identifier = identifier;
			Label = label;
			SuggestionRank = suggestionRank;
			Configuration = configuration;
			Guid = guid;
		}

		public string Identifier { get; }

		public string Label { get; }

		public int SuggestionRank { get; }

		public string Configuration { get; }

		public Guid Guid { get; }

		/// <summary>
		/// The identifier is used as the option value, so a saved selection holds the identifier
		/// while the editor shows the label.
		/// </summary>
		public ValueOption GenerateValueOption()
		{
			return new ValueOption
			{
				Label = Label,
				Value = Identifier
			};
		}
	}

	public class WellKnownVaultApps: IStableValueOptionsProvider
	{
		public static readonly WellKnownVaultApp Matcher = new WellKnownVaultApp("MF_INFO_EXTRACTOR_MATCHER", "M-Files Information Extractor: Matcher", 3, null, new Guid("D2629BFC-57B4-4D23-A737-9D5A9A9C40BD"));
		public static readonly WellKnownVaultApp TextAnalytics = new WellKnownVaultApp("MF_INFO_EXTRACTOR_TEXTANALYTICS", "M-Files Information Extractor: Text Analytics", 3, null, new Guid("D2629BFC-57B4-4D23-A737-9D5A9A9C40BD"));
		public static readonly WellKnownVaultApp SmartMetadata = new WellKnownVaultApp("MF_SMART_METADATA", "M-Files Smart Metadata", 2, null, new Guid("90BF8C68-5144-49FF-A419-1336A2A4BE07"));
		public static readonly WellKnownVaultApp SmartClassifier = new WellKnownVaultApp("MF_SMART_CLASSIFIER", "M-Files Smart Classifier", 2, null, new Guid("DE0358BE-A4F0-4CE0-98E2-4EE9F1903337"));
		public static readonly WellKnownVaultApp AinoMetadata = new WellKnownVaultApp("MF_AINO_METADATA", "M-Files Aino Metadata", 1, null, new Guid("CAF212C0-A2AD-4575-86A1-C4328395E931"));

		/// <summary>
		/// All lookups scan only this list, and its order sets the order of the options.
		/// </summary>
		public static List<WellKnownVaultApp> WellKnownVaultAppList { get; } = new List<WellKnownVaultApp>
		{
			Matcher,
			TextAnalytics,
			SmartMetadata,
			SmartClassifier,
		};

		/// <summary>
		/// Built once from WellKnownVaultAppList when the type is initialized.
		/// </summary>
		private static List<ValueOption> VaultAppList { get; } = WellKnownVaultAppList.Select(x => x.GenerateValueOption()).ToList();

		/// <summary>
		/// Maps an identifier to its label; an identifier that is not known is returned unchanged.
		/// </summary>
		public static string GetVaultAppNameById(string extensionInstanceId)
		{
			foreach (var option in VaultAppList)
			{
				if (option.Value.ToString() == extensionInstanceId)
				{
					return option.Label;
				}
			}
			return extensionInstanceId;
		}

		/// <summary>
		/// Matches by label rather than by identifier, and returns "UNKNOWN" when no label matches.
		/// </summary>
		public static string GetVaultAppIdByName(string vaultAppName)
		{
			foreach (var vaultApp in WellKnownVaultAppList)
			{
				if (vaultApp.Label == vaultAppName)
				{
					return vaultApp.Identifier;
				}
			}
			return "UNKNOWN";
		}

		/// <summary>
		/// The context is ignored, and the same cached list is returned on every call.
		/// </summary>
		public IEnumerable<ValueOption> GetOptions(SolviVio.Configuration.AdminConfigurations.IConfigurationRequestContext context)
		{
			return VaultAppList;
		}
		/// <summary>
		/// Returns null both when no identifier matches and when the matching entry has no
		/// configuration.
		/// </summary>
		public string? GetConfiguration(string extensionInstanceId)
		{
			foreach (var vaultApp in WellKnownVaultAppList)
			{
				if (vaultApp.Identifier == extensionInstanceId)
				{
					return vaultApp.Configuration;
				}
			}

			return null;
		}

		/// <summary>
		/// Treats -1 as "not set". A rank set in the configuration wins; otherwise the built-in
		/// rank applies. For example, Matcher configured with -1 falls back to its built-in 3, and
		/// an app that is unknown in both places yields -1.
		/// </summary>
		public static int GetRankByVaultAppName(string vaultAppName, IEnumerable<VaultAppSelection> vaultAppSelectionConfig)
		{
			// check if we have the vault app in configuration and if it has suggestion rank not at default value
			if (vaultAppSelectionConfig != null)
			{
				foreach (var vaultAppSelection in vaultAppSelectionConfig)
				{
					if (vaultAppSelection.VaultAppName == vaultAppName && vaultAppSelection.SuggestionRank != -1)
					{
						return vaultAppSelection.SuggestionRank;
					}
				}
			}

			foreach (var vaultApp in WellKnownVaultAppList)
			{
				if (vaultApp.Identifier.ToString() == vaultAppName)
				{
					return vaultApp.SuggestionRank;
				}
			}

			return -1;
		}

		/// <summary>
		/// property is the decimal text of the property ID (for example "1050"). Only a rank set in
		/// the configuration is returned, with no built-in fallback, and -1 otherwise.
		/// </summary>
		public static int GetRankByProperty(string property, IEnumerable<PropertySelection> propertySelectionConfig, string vaultAppName)
		{
			int retValue;
			
			if (propertySelectionConfig != null)
			{
				foreach (var propertySelection in propertySelectionConfig)
				{
					retValue = propertySelection.Property.ObjID.ID;
					if (retValue.ToString() == property)
					{
						// found the property, check vault app
						foreach (var vaultAppSelectionConfig in propertySelection.VaultApps)
						{
							if (vaultAppSelectionConfig.VaultAppName == vaultAppName && vaultAppSelectionConfig.SuggestionRank != -1)
							{
								retValue = vaultAppSelectionConfig.SuggestionRank;
								return retValue;
							}
						}
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// Looks the app up by label and returns an all-zero Guid when none matches.
		/// </summary>
		public static Guid GetGuidByVaultAppName(string vaultAppName)
		{
			foreach (var vaultApp in WellKnownVaultAppList)
			{
				if (vaultApp.Label == vaultAppName)
				{
					return vaultApp.Guid;
				}
			}
			return new Guid("00000000-0000-0000-0000-000000000000");
		}

		/// <summary>
		/// Looks the app up by identifier, with the same all-zero fallback.
		/// </summary>
		public static Guid GetGuidByVaultAppIdentifier(string vaultAppIdentifier)
		{
			foreach (var vaultApp in WellKnownVaultAppList)
			{
				if (vaultApp.Identifier == vaultAppIdentifier)
				{
					return vaultApp.Guid;
				}
			}
			return new Guid("00000000-0000-0000-0000-000000000000");
		}
	}
}
