/*
 * Builds an object-analysis and batch-action configuration that extracts metadata through
 * extractor vault apps, and checks that the apps it needs are installed. ValidateConfiguration
 * first builds that configuration, then compares the required app aliases with the installed
 * extensions of type "IMetadataExtractorComponent", and throws an exception naming any that are
 * absent. CreateExecutableConfiguration turns both scenario modes into one VaultAppSelection per
 * app. It hands each of these to CreateScenarioConfiguration, which appends to one shared
 * CustomConfiguration a request variable, a conditional block of suggestion actions, and one
 * SetMetadata batch action per property.
 */
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using PropertyValue = CyviRel.BatchProcessor.ObjectAnalyzer.Mapping;


namespace CyviRel.BatchProcessor.Scenarios
{
	public static class ExtractMetadataExeConfigGenerator
	{
		public static void ValidateConfiguration(ExtractMetadataScenarioConfiguration configuration, IApplicationContext applicationContext, ILogger? logger = null)
		{
			// The configuration is built before the installed-app check, so any exception raised
			// while building it is reported ahead of a missing-app error.
			CreateExecutableConfiguration(configuration, applicationContext.PermanentVault, logger);
			// The aliases come back deduplicated in property mode, but in vault-app mode they are
			// listed as configured.
			var requiredVaultApps = DetermineRequiredVaultApps(configuration);

			var installedVaultApps = applicationContext.ServerAccess.ApplicationExtensions.GetApplicationExtensionInfos("IMetadataExtractorComponent");
			foreach (var installedVaultApp in installedVaultApps)
			{
				// Each installed alias that is also required is struck off, so the list ends up
				// holding only missing apps; for example, required [A, B] with only A installed
				// leaves [B].
				if (requiredVaultApps.Contains(installedVaultApp.ExtensionInfo.Alias))
				{
					requiredVaultApps.Remove(installedVaultApp.ExtensionInfo.Alias);
				}
			}

			if (requiredVaultApps.Count > 0)
			{
				var missingVaultAppNames = new List<string>();
				foreach (var missingVaultApp in requiredVaultApps)
				{
					// Known identifiers are shown by their label, while unknown aliases are shown
					// unchanged.
					missingVaultAppNames.Add(WellKnownVaultApps.GetVaultAppNameById(missingVaultApp));
				}
				throw new ApplicationException("Configuring this business scenario requires that the selected vault apps are installed, configured, and enabled. \r\n\r\nPlease check that all specified vault applications are installed with a proper license where applicable and are up-to-date.\r\n\r\nPlease install these vault apps or remove them from the configuration: " + string.Join(", ", missingVaultAppNames));
			}
		}

		/// <summary>
		/// Produces one request term per configured property, named "Value" plus the property
		/// definition ID (ID 1050 gives "Value1050"). This is the same name that
		/// CreateScenarioConfiguration uses for MetadataTerm, SuggestionMappingTerm and
		/// Precondition, so the names must stay in step. Only a VaultAppSelection is accepted; any
		/// other selection type throws.
		/// </summary>
		private static List<RequestTermSetting> GetRequestTerms(ExtractMetadataSelection selection, Vault vault)
		{
			if (selection is VaultAppSelection vaultAppSelection)
			{
				var requestTermSettings = new List<RequestTermSetting>();

				foreach (var termConfig in vaultAppSelection.PropertiesAndStrategies)
				{
					var propertyDef = MFIdentifierHelper.ResolvePropertyDef(termConfig.Property, vault);
					requestTermSettings.Add(new RequestTermSetting
					{
						ConfidenceThreshold = termConfig.Threshold,
						Strategy = termConfig.Strategy,
						TermName = $"Value{propertyDef.ID}"
					});
				}

				return requestTermSettings;
			}

			throw new ApplicationException("Property selection was not converted.");
		}

		private static List<string> DetermineRequiredVaultApps(ExtractMetadataScenarioConfiguration configuration)
		{
			var vaultAppNames = new List<string>();

			// Vault-app mode takes app names straight from each app entry, while property mode
			// gathers them from each property's app list.
			if (configuration.VaultAppOrProperty == ExtractMetadataScenario.VaultApplication)
			{
				foreach (var vaultAppConfig in configuration.VaultAppScenario)
				{
					vaultAppNames.Add(vaultAppConfig.VaultAppName);
				}
			}
			else if (configuration.VaultAppOrProperty == ExtractMetadataScenario.Property)
			{
				foreach (var propertyConfig in configuration.PropertySelectionScenario)
				{
					foreach (var vaultAppStrategySelection in propertyConfig.VaultApps)
					{
						// An app that serves several properties is listed only once.
						if (!vaultAppNames.Contains(vaultAppStrategySelection.VaultAppName))
						{
							vaultAppNames.Add(vaultAppStrategySelection.VaultAppName);
						}
					}
				}
			}

			return vaultAppNames;
		}

		public static CustomConfiguration CreateExecutableConfiguration(ExtractMetadataScenarioConfiguration configuration, Vault vault, ILogger? logger)
		{
			// Every list starts empty so the later Add calls have a target. If the mode is neither
			// of the two handled values, this empty configuration is returned as it is.
			var customConfiguration = new CustomConfiguration
			{
				ParametrizedAnalysisItem = new ParametrizedAnalysisItem
				{
					AnalysisItem = new AnalysisItem
					{
						Variables = new List<Variable>(),
						OnSuchItems = new List<OnSuchItems>(),
					},
					Parameters = new List<Parameter>(),
				},
				Actions = new List<BatchAction>(),
			};

			if (configuration.VaultAppOrProperty == ExtractMetadataScenario.VaultApplication)
			{
				foreach (var vaultAppConfig in configuration.VaultAppScenario)
				{
					var booleanExpressions = GetBooleanExpressions(vaultAppConfig.PropertiesAndStrategies, vault);
					CreateScenarioConfiguration(customConfiguration, vaultAppConfig.VaultAppName, vaultAppConfig, vault, booleanExpressions);
				}
			}
			else if (configuration.VaultAppOrProperty == ExtractMetadataScenario.Property)
			{
				// Regroups property-to-apps into app-to-properties. For example, P1 with apps A
				// and B plus P2 with app A gives A: [P1, P2] and B: [P1].
				var vaultAppAndPropertyMap = new Dictionary<string, VaultAppSelection>();

				foreach (var propertyConfig in configuration.PropertySelectionScenario)
				{
					foreach (var vaultAppStrategySelection in propertyConfig.VaultApps)
					{
						if (vaultAppAndPropertyMap.TryGetValue(vaultAppStrategySelection.VaultAppName, out var vaultAppConfig))
						{
							// A property is added to the entry of an app that is already mapped,
							// keeping that app's own threshold and strategy for it.
							vaultAppConfig.PropertiesAndStrategies.Add(new PropertyAndStrategySelection
							{
								Property = new MFIdentifier { ID = MFIdentifierHelper.ResolvePropertyDefId(propertyConfig.Property, vault) },
								Threshold = vaultAppStrategySelection.Threshold,
								Strategy = vaultAppStrategySelection.Strategy
							});
						}
						else
						{
							var vaultAppSelection = new VaultAppSelection
							{
								PropertiesAndStrategies = new List<PropertyAndStrategySelection>
								{
									new PropertyAndStrategySelection
									{
										Property = new MFIdentifier { ID = MFIdentifierHelper.ResolvePropertyDefId(propertyConfig.Property, vault) },
										Threshold = vaultAppStrategySelection.Threshold,
										Strategy = vaultAppStrategySelection.Strategy
									}
								}
							};
							vaultAppAndPropertyMap.Add(vaultAppStrategySelection.VaultAppName, vaultAppSelection);
						}
					}
				}

				// Each app, in dictionary order, contributes its own variable, its own conditional
				// block and its own batch actions to the shared configuration.
				foreach (var entry in vaultAppAndPropertyMap)
				{
					var vaultAppConfig = entry.Value;
					var booleanExpressions = GetBooleanExpressions(vaultAppConfig.PropertiesAndStrategies, vault);
					CreateScenarioConfiguration(customConfiguration, entry.Key, vaultAppConfig, vault, booleanExpressions);
				}
			}

			return customConfiguration;
		}

		/// <summary>
		/// Pairs each property's resolved definition ID with the constant expression "1".
		/// CreateScenarioConfiguration reads only the TermId from each pair.
		/// </summary>
		private static List<(string BooleanExpression, int TermId)> GetBooleanExpressions(List<PropertyAndStrategySelection> properties, Vault vault)
		{
			return properties.Select(x =>
			{
				return ("1", MFIdentifierHelper.ResolvePropertyDefId(x.Property, vault));
			}).ToList();
		}

		/// <summary>
		/// Appends the configuration for a single app to cc and returns the same instance.
		/// </summary>
		private static CustomConfiguration CreateScenarioConfiguration(CustomConfiguration cc, string vaultAppName, ExtractMetadataSelection selection, Vault vault, List<(string BooleanExpression, int TermId)> booleanExpressions)
		{
			var variable = new Variable
			{
				Type = VariableItemType.RequestedValuesFromOtherService,
				VariableName = "$" + vaultAppName,
				MetadataExtractorComponentAlias = vaultAppName,
				ProviderInvokeConfigurationItems = GetRequestTerms(selection, vault)
			};
			cc.ParametrizedAnalysisItem.AnalysisItem.Variables.Add(variable);

			var onSuchItem = new OnSuchItems
			{
				BooleanExpression = "HasSomeValue($" + vaultAppName + ")",
				ThenItem = new AnalysisItem
				{
					Actions = new List<ObjectAnalyzer.Configuration.Action>()
				}
			};

			foreach (var booleanExpressionTermTuple in booleanExpressions)
			{
				int targetTermId = booleanExpressionTermTuple.TermId;

				var suggestionAction = new ObjectAnalyzer.Configuration.Action
				{
					Type = ActionItemType.SuggestMetadata,
					MetadataValue = new VariableValue { Type = MfVariableOrDataType.ValuesOfExistingVariable, SettingReferenceValue = "$" + vaultAppName },
					MetadataValueConfidence = AssertedConfidence.HighConfidence,
					MetadataTerm = $"Value{targetTermId}"
				};
				onSuchItem.ThenItem.Actions.Add(suggestionAction);

				var batchAction = new BatchAction
				{
					Type = BatchActionType.SetMetadata,
					DealWithMultipleValues = DealWithMultipleValuesType.SetAllValuesWhenApplicableWithDuplicates,
					PropertyValueMappings = new List<PropertyValue>
					{
						new PropertyValue
						{
							// The property definition ID is cast to an MFIdentifier, and the
							// mapping term and Precondition use that same "Value"+ID name.
							MfProperty = (MFIdentifier)targetTermId,
							SuggestionMappingTerm = "Value" + targetTermId
						}
					},
					Precondition = $"Value{targetTermId}"
				};
				cc.Actions.Add(batchAction);
			}

			// The block is added only after all of its suggestion actions have been filled in.
			cc.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(onSuchItem);

			return cc;
		}
	}
}
