/*
 * Builds the executable configuration for a metadata-extraction scenario in which extractor
 * components, identified by vault app name, supply suggested property values. The settings are
 * first reduced to one selection per vault app. In vault application mode they are used as given.
 * In property mode the property-to-apps lists are inverted into app-to-properties groups. For each
 * app, CreateScenarioConfiguration declares a variable that requests values from that app and adds
 * condition items that suggest those values under the term Value. Two SetMetadata batch actions
 * frame these items. RequiredVaultApps is filled as a side effect of each build, and
 * ValidateConfiguration relies on this by building first and then checking which required apps are
 * installed.
 */
using CyviRel.BatchProcessor.Scenarios.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.Scenarios;
using SolviVio.Configuration;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.Configuration;
using MfOaBoolExpParser;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    public class ExtractMetadataExeConfigGenerator
    {
        private readonly ExtractMetadataScenarioConfiguration configuration;

        /// <summary>
        /// Holds the vault app names collected by the latest CreateExecutableConfiguration call; it
        /// is cleared at the start of that call and read by ValidateConfiguration.
        /// </summary>
        private List<string> RequiredVaultApps { get; set; } = new List<string>();

        public ExtractMetadataExeConfigGenerator(ExtractMetadataScenarioConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// The configuration built here is discarded; the call only fills RequiredVaultApps and
        /// surfaces build errors. Installed IMetadataExtractorComponent extensions are struck off
        /// the list by alias, and any names left are reported by display name in one
        /// ApplicationException.
        /// </summary>
        public void ValidateConfiguration(CyviRel.Extensibility.Applications.IApplicationContext applicationContext)
        {
            CreateExecutableConfiguration(applicationContext.PermanentVault);
            foreach (var installedApp in applicationContext.ServerAccess.ApplicationExtensions.GetApplicationExtensionInfos("IMetadataExtractorComponent"))
            {
                if (RequiredVaultApps.Contains(installedApp.ExtensionInfo.Alias))
                {
                    RequiredVaultApps.Remove(installedApp.ExtensionInfo.Alias);
                }
            }
            if (RequiredVaultApps.Count > 0)
            {
                List<string> missingApps = new List<string>();
                foreach (var vaultAppId in RequiredVaultApps)
                {
                    missingApps.Add(WellKnownVaultApps.GetVaultAppNameById(vaultAppId));
                }
                throw new ApplicationException(
"Configuring this Discovery business scenario requires that the selected vault apps are installed, configured, and enabled. \r\n\r\n" +
"Please check that all specified vault applications are installed with a proper license where applicable and are up-to-date.\r\n\r\n" +
"Please install these vault apps or remove them from the configuration: " + string.Join(", ", missingApps)
                   );

            }
        }

        /// <summary>
        /// Only a VaultAppSelection can be turned into request settings; any other selection type
        /// throws. Each property becomes one RequestTermSetting whose TermName is the numeric
        /// property ID as text, carrying the property's threshold, strategy and default values.
        /// </summary>
        private List<RequestTermSetting> GetPropertyDefList(ExtractMetadataSelection selection, MFilesAPI.Vault vault)
        {
            if (selection is VaultAppSelection)
            {
                var s = (VaultAppSelection)selection;
                List<RequestTermSetting> requestTermSettings = new List<RequestTermSetting>();
                foreach (var property in s.PropertiesAndStrategies)
                {
                    requestTermSettings.Add(new RequestTermSetting
                    {
                        ConfidenceThreshold = property.Threshold,
                        Strategy = property.Strategy,
                        TermName = ResolvePropertyId(property.Term, vault).ToString(),
                        DefaultIdentifierValue = property.DefaultValue.DefaultValue,
                        DefaultTextValue = property.DefaultValue.DefaultTextValue
                    });
                }
                return requestTermSettings;
            }
            throw new ApplicationException("Property selection was not converted.");
        }

        /// <summary>
        /// Builds a fresh configuration on every call and resets RequiredVaultApps first, so
        /// repeated calls do not accumulate app names. The first batch action is added before the
        /// scenario items and gets only its type; the second is added after them.
        /// </summary>
        public CustomConfiguration CreateExecutableConfiguration(MFilesAPI.Vault vault)
        {
            RequiredVaultApps.Clear();

            var cc = new CustomConfiguration();
            cc.ParametrizedAnalysisItem = new ParametrizedAnalysisItem();
            cc.ParametrizedAnalysisItem.AnalysisItem = new AnalysisItem();
            cc.ParametrizedAnalysisItem.AnalysisItem.Variables = new List<Variable>();
            cc.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems = new List<OnSuchItems>();
            cc.Actions = new List<CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction>();

            var ba = new CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction();
            cc.Actions.Add(ba);
            ba.Type = BatchActionType.SetMetadata;

            if (configuration.VaultAppOrProperty == ExtractMetadataScenario.VaultApplication)
            {
                foreach (VaultAppSelection selection in configuration.VaultAppScenario)
                {
                    // In this mode names are added without a duplicate check.
                    RequiredVaultApps.Add(selection.VaultAppName);

                    var booleanExpressions = GetBooleanExpressions(selection.PropertiesAndStrategies, vault);
                    CreateScenarioConfiguration(cc, selection.VaultAppName, selection, vault, booleanExpressions);
                }
            }
            else if (configuration.VaultAppOrProperty == ExtractMetadataScenario.Property)
            {
                // Groups the property-mode settings by vault app name. Example: property A listing
                // apps X and Y and property B listing X give X with A and B, and Y with A. Each
                // app then gets one variable that requests all of its properties.
                Dictionary<string, VaultAppSelection> vaultAppToProperty = new Dictionary<string, VaultAppSelection>();
                foreach (PropertySelection propertySelectionScenario in configuration.PropertySelectionScenario)
                {
                    foreach (var vaultAppAndStrategy in propertySelectionScenario.VaultApps)
                    {
                        // Kept unique here because one app can appear under several properties.
                        if (!RequiredVaultApps.Contains(vaultAppAndStrategy.VaultAppName))
                        {
                            RequiredVaultApps.Add(vaultAppAndStrategy.VaultAppName);
                        }

                        if (vaultAppToProperty.TryGetValue(vaultAppAndStrategy.VaultAppName, out var sel))
                        {
                            sel.PropertiesAndStrategies.Add(new PropertyAndStrategySelection
                            {
                                Term = new SolviVio.Configuration.MFIdentifier
                                {
                                    ID = ResolvePropertyId(propertySelectionScenario.Property, vault),
                                },
                                Strategy = vaultAppAndStrategy.Strategy,
                                Threshold = vaultAppAndStrategy.Threshold
                            });
                        }
                        else
                        {
                            var v = new VaultAppSelection
                            {
                                PropertiesAndStrategies = new List<PropertyAndStrategySelection>
                                {
                                    new PropertyAndStrategySelection
                                    {
                                        Term = new SolviVio.Configuration.MFIdentifier
                                        {
                                            ID = ResolvePropertyId(propertySelectionScenario.Property, vault),
                                        },
                                        Strategy = vaultAppAndStrategy.Strategy,
                                        Threshold = vaultAppAndStrategy.Threshold
                                    }
                                }
                            };
                            vaultAppToProperty.Add(vaultAppAndStrategy.VaultAppName, v);
                        }
                    }
                }

                foreach (var selection in vaultAppToProperty)
                {
                    var booleanExpressions = GetBooleanExpressions(selection.Value.PropertiesAndStrategies, vault);
                    CreateScenarioConfiguration(cc, selection.Key, selection.Value, vault, booleanExpressions);
                }
            }
            else
            {
                throw new ApplicationException("Discovery setting \"Suggestion Strategy\" must be set to \"Property\" or \"Vault Application\".");
            }

            var ba2 = new CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction();
            cc.Actions.Add(ba2);
            ba2.Type = BatchActionType.SetMetadata;
            // The mapping term Value matches the MetadataTerm used by every suggest action in
            // CreateScenarioConfiguration, which links those suggestions to the property with ID
            // 26. This action is guarded by the precondition Value and sets all applicable values
            // without duplicates.
            ba2.DealWithMultipleValues = DealWithMultipleValuesType.SetAllValuesWhenApplicableWithoutDuplicates;
            ba2.PropertyValueMappings = new List<CyviRel.BatchProcessor.ObjectAnalyzer.Mapping>();
            ba2.Precondition = "Value";
            var m = new CyviRel.BatchProcessor.ObjectAnalyzer.Mapping
            {
                MfProperty = (SolviVio.Configuration.MFIdentifier)26,
                SuggestionMappingTerm = "Value"
            };
            ba2.PropertyValueMappings.Add(m);

            return cc;
        }

        /// <summary>
        /// Returns the conditions for one app's suggest items. When existing values must be kept,
        /// there is one condition per property. Example: with OverwriteExistingProperty false and
        /// property IDs 1020 and 1021 the result is !HasSomePropertyValue("1020") and
        /// !HasSomePropertyValue("1021"). With it true, three properties give three "1" conditions,
        /// and an empty list gives a single "1".
        /// </summary>
        private List<string> GetBooleanExpressions(List<PropertyAndStrategySelection> properties, MFilesAPI.Vault vault)
        {
            if(!configuration.OverwriteExistingProperty &&  properties.Count > 0)
            {
                return properties.Select(x => $"!HasSomePropertyValue(\"{ResolvePropertyId(x.Term, vault)}\")").ToList();
            }

            // The list starts with one entry and grows to properties.Count entries. This always
            // yields at least one condition, and so at least one suggest item for the app.
            var result = new List<string>()
            {
                ("1"),
            };

            for (int i = 1; i < properties.Count; i++)
            {
                result.Add("1");
            }
            return result;
        }

        /// <summary>
        /// Resolution order is GUID, then a known ID, then alias. An ID other than -1 is used even
        /// when IsIDAvailable is false.
        /// </summary>
        private int ResolvePropertyId(MFIdentifier property, MFilesAPI.Vault vault)
        {
            if (property.IsGuid)
                return vault.PropertyDefOperations.GetPropertyDefIDByGUID(property.Guid);
            else if (property.IsIDAvailable || property.ID != -1)
                return property.ID;
            else
                return vault.PropertyDefOperations.GetPropertyDefIDByAlias(property.Alias);
        }

        /// <summary>
        /// Each call declares a new variable without checking for an existing one of the same name.
        /// Every boolean expression gets its own OnSuchItems entry, and each entry suggests the
        /// values of the app's variable under the term Value with high confidence, so the entries
        /// differ only in the condition that gates the same suggestion.
        /// </summary>
        public void CreateScenarioConfiguration(CustomConfiguration cc, string vaultAppName, ExtractMetadataSelection selection, MFilesAPI.Vault vault, List<string> booleanExpressions)
        {
            
            var variable = new Variable();
            cc.ParametrizedAnalysisItem.AnalysisItem.Variables.Add(variable);
            variable.Type = VariableItemType.RequestedValuesFromOtherService;
            // The variable name is the app name prefixed with $, and the suggest actions below
            // refer back to it by that same string.
            variable.VariableName = "$" + vaultAppName; 
            variable.MetadataExtractorComponentAlias = vaultAppName;
            variable.ProviderInvokeConfigurationItems = GetPropertyDefList(selection, vault);

            foreach (var boolExp in booleanExpressions)
            {
                var onSuch = new OnSuchItems { BooleanExpression = boolExp };
                var then = new AnalysisItem
                {
                    Actions = new List<CyviRel.Discovery.ObjectAnalyzer.Action>()
                };
                var action = new CyviRel.Discovery.ObjectAnalyzer.Action()
                {
                    Type = ActionItemType.SuggestMetadata,
                    MetadataValue = new VariableValue
                    {
                        Type = MfVariableOrDataType.ValuesOfExistingVariable,
                        SettingReferenceValue = "$" + vaultAppName,
                    },
                    MetadataValueConfidence = AssertedConfidence.HighConfidence,
                    MetadataTerm = "Value",
                };

                then.Actions.Add(action);
                onSuch.ThenItem = then;
                cc.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(onSuch);
            }
        }

    }
}
