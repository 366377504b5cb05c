/*
 * Turns a PII analysis scenario configuration into an executable batch configuration. That
 * configuration asks a custom entity extractor for built-in and custom PII terms and writes the
 * findings to up to three target properties. CreateExecutableConfiguration is the entry point: it
 * adds one rule through PiiAddItem for each enabled built-in type and each enabled custom
 * category, and it collects the requested terms. It then calls CreateProviderConfiguration, which
 * loads the extractor's default configuration, disables unwanted country grammars, prunes it with
 * GetCustomMappings and PruneConfig, and serializes it to JSON. ValidateConfiguration runs the
 * same build and then checks that the extractor extension is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.AIVaultAppFramework.Helpers;
using SolviVio.Configuration;
using System.Runtime.Serialization.Json;
using System.IO;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.ExternalConnectors.InformationExtractor.Shared.Idol.Configuration;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration.Logging;
using Action = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.Action;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    public static class PiiAnalysisExeConfigGenerator
    {
        /// <summary>
        /// Throws ApplicationException when no target property is set or when the extractor
        /// extension is missing; otherwise it returns normally. The configuration that
        /// CreateExecutableConfiguration builds here is discarded, so the call only lets any
        /// exception from the build reach the caller.
        /// </summary>
        public static void ValidateConfiguration(PiiAnalysisScenarioConfiguration configuration, IApplicationContext applicationContext, ILogger logger = null)
        {
            // Validate customization
            if (configuration.IsSignificantBooleanPropertyId.IsEmpty &&
                configuration.PiiEvidencePropertyDefId.IsEmpty &&
                configuration.PiiValuePropertyDefId.IsEmpty)
                throw new ApplicationException("At least one target property must be specified.");

            CreateExecutableConfiguration(configuration, applicationContext.PermanentVault, logger);

            // Check that information extractor is available: throws exception if not.
            bool moduleIsPresent = false;
            // Checks every extension registered for the metadata extractor component interface.
            // The alias comparison is ordinal and case-sensitive, and it uses the same alias that
            // CreateExecutableConfiguration gives the $Extractor variable.
            foreach (var extensionInfo in applicationContext.ServerAccess.ApplicationExtensions.GetApplicationExtensionInfos("IMetadataExtractorComponent"))
            {
                if (extensionInfo.ExtensionInfo.Alias.Equals("MF_CUSTOM_ENTITY_EXTRACTOR"))
                {
                    moduleIsPresent = true;

                }
            }

            if (!moduleIsPresent)
                throw new ApplicationException("Configuring this Discovery business scenario requires that M-Files Information Extractor is installed. \r\n" +
                    "\r\nPlease check that M-Files Information Extractor vault application is installed with a proper license." +
                    "\r\n(In the meantime, you might wish to consider removing this incomplete \r\nDiscovery configuration instance " +
                    "using the (parent) service's dashboard.");
        }

        /// <summary>
        /// Builds one conditional rule: when booleanExpression holds, it suggests three terms at
        /// moderate confidence. "Evidence" carries the fixed description text, "Value" carries the
        /// values held in the $Extractor variable, and "True" carries a fixed true. These term
        /// names are the ones the SetMetadata action in CreateExecutableConfiguration maps to
        /// properties and names as its precondition.
        /// </summary>
        private static OnSuchItems PiiAddItem(string booleanExpression, string evidenceDescription)
        {
            var ok = booleanExpression;
            var phoneDetectedRule = new OnSuchItems()
            {
                BooleanExpression = ok,
                ThenItem = new AnalysisItem()
                {
                    Actions = new List<Action>()
                    {
                        new Action()
                        {
                            Type = ActionItemType.SuggestMetadata,
                            MetadataValue = new VariableValue()
                            {
                                Type = MfVariableOrDataType.StaticTextValue,
                                FixedStringValue = evidenceDescription
                            },
                            MetadataValueConfidence = AssertedConfidence.ModerateConfidence,
                            MetadataTerm = "Evidence"
                        },
                        new Action()
                         {
                            Type = ActionItemType.SuggestMetadata,
                            MetadataValue = new VariableValue()
                            {
                                Type = MfVariableOrDataType.ValuesOfExistingVariable,
                                SettingReferenceValue = "$Extractor"
                            },
                            MetadataValueConfidence = AssertedConfidence.ModerateConfidence,
                            MetadataTerm = "Value"
                        },
                        new Action()
                        {
                            Type = ActionItemType.SuggestMetadata,
                            MetadataValue = new VariableValue()
                            {
                                Type = MfVariableOrDataType.StaticBooleanValue,
                                FixedBoolValue = true
                            },
                            MetadataValueConfidence = AssertedConfidence.ModerateConfidence,
                            MetadataTerm = "True"
                        }
                    }
                }
            };
            return phoneDetectedRule;
        }

        /// <summary>
        /// Changes and returns the same configuration instance. Its custom mappings are replaced
        /// wholesale by customMappings, and only grammar file groups whose TargetName is in
        /// targetNamesToKeep are kept. If no built-in type is enabled, the list is empty, so every
        /// grammar group is dropped and only the custom mappings remain.
        /// </summary>
        private static IntelligenceServiceConfiguration<IdolConfiguration> PruneConfig(
            IntelligenceServiceConfiguration<IdolConfiguration> configuration,
            List<CustomMapping> customMappings,
            List<string> targetNamesToKeep)
        {
            var mainModel = configuration;
            mainModel.CustomConfiguration.CustomMappings = customMappings;
            mainModel.CustomConfiguration.GrammarFileMappingGroups = configuration
                .CustomConfiguration
                .GrammarFileMappingGroups
                .Where(x => targetNamesToKeep.Contains(x.TargetName))
                .ToList();

            return mainModel;
        }

        /// <summary>
        /// Produces one mapping for each phrase rule of every custom category, named by the
        /// category's EvidenceLabel. Several rules in one category therefore give several mappings
        /// with the same target name, and no mappings are produced when CustomCategories is null or
        /// empty.
        /// </summary>
        private static List<CustomMapping> GetCustomMappings(PiiAnalysisScenarioConfiguration configuration)
        {
            var customMappings = new List<CustomMapping>();
            if (configuration.CustomCategories?.Count > 0)
                foreach (var cat in configuration.CustomCategories)
                {
                    foreach (var rule in cat.PhraseRules)
                    {
                        // Wraps the phrase in a group named "value". For example, the rule text
                        // "INV-\d+" becomes "(?<value>INV-\d+)", and the same string is used for
                        // each pattern that gets set.
                        var boolStr = $"(?<value>{rule.PhraseString})";
                        var map = new CustomMapping()
                        {
                            TargetName = cat.EvidenceLabel,
                            Enabled = true
                        };
                        // set pattern strings as requested
                        if (rule.TargetDocPart == CustomRuleType.AnalyzeAll ||
                            rule.TargetDocPart == CustomRuleType.AnalyzeObjectFileContent)
                            map.DocumentContentPattern = boolStr;

                        if (rule.TargetDocPart == CustomRuleType.AnalyzeAll ||
                            rule.TargetDocPart == CustomRuleType.AnalyzeObjectFilepathIfAvailable)
                            map.FilePathPattern = boolStr;

                        if (rule.TargetDocPart == CustomRuleType.AnalyzeAll ||
                            rule.TargetDocPart == CustomRuleType.AnalyzeObjectTitle)
                            map.FilenamePattern = boolStr;

                        // Append
                        customMappings.Add(map);
                    }
                }

            return customMappings;
        }

        /// <summary>
        /// Returns a compact JSON string for the extractor. The default configuration is parsed
        /// into a typed object, narrowed to the enabled built-in targets plus the custom mappings,
        /// and then serialized with null values omitted.
        /// </summary>
        private static object CreateProviderConfiguration(PiiAnalysisScenarioConfiguration configuration)
        {
            var iiasConfigFile = JObject.Parse(IdolConfiguration.GetDefaultConfiguration())
                    .ToObject<IntelligenceServiceConfiguration<IdolConfiguration>>();

            // set targets
            List<string> targetNamesToKeep = new List<string>();

            // Enabling national identification numbers keeps that grammar group. When country
            // codes are listed, a grammar mapping in the group is disabled if its entity ID, with
            // the "code/nin/builtin/" prefix removed, is not in the list. For example, ID
            // "code/nin/builtin/se" with allowed codes ["fi"] gives "se", which is absent, so that
            // mapping is switched off. An empty list leaves the defaults as they are.
            if (configuration.NinPersonConfiguration.Enabled)
            {
                // Check which country codes are allowed

                targetNamesToKeep.Add("Code/NationalIdentificationNumber");
                if (configuration.NinPersonConfiguration.AllowedCountryCodes.Any())
                {
                    foreach (var grfref in iiasConfigFile.CustomConfiguration.GrammarFileMappingGroups)
                    {
                        if (grfref.TargetName == "Code/NationalIdentificationNumber")
                        {
                            foreach (var grf in grfref.GrammarFileMappings)
                            {
                                if (!configuration.NinPersonConfiguration
                                        .AllowedCountryCodes.Contains(grf.EntityID.Replace("code/nin/builtin/", "")))
                                    grf.Enabled = false;
                            }

                            // Only the first group with this target name is processed.
                            break;
                        }
                    }
                }
            }

            // Bank accounts need two targets. Both are kept here, and both are also requested in
            // CreateExecutableConfiguration.
            if (configuration.BankAccountConfiguration.Enabled)
            {
                targetNamesToKeep.Add("Number/Ibandn");
                targetNamesToKeep.Add("Number/Ibands");
            }

            if (configuration.CreditCardConfiguration.Enabled)
            {
                targetNamesToKeep.Add("Number/CreditCard");
            }

            // Custom labels are not added to targetNamesToKeep, so they reach the extractor only
            // through the custom mappings.
            var customMappings = GetCustomMappings(configuration);
            iiasConfigFile = PruneConfig(iiasConfigFile, customMappings, targetNamesToKeep);
            // Create 
            // json
            var jsonSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Include,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Formatting.None
            };

            // Default values are written and reference loops are skipped, so the JSON holds every
            // setting that is not null.
            return JObject.FromObject(iiasConfigFile, JsonSerializer.Create(jsonSettings)).ToString();
        }

        /// <summary>
        /// Returns null when none of the three target properties is set. Otherwise it returns a
        /// configuration with one analysis item, the extractor variable and at most one SetMetadata
        /// action. Rules are added in a fixed order: IBAN, credit card, national identification
        /// number, then custom categories. Every requested term uses a moderate-or-higher
        /// confidence threshold.
        /// </summary>
        public static CyviRel.BatchProcessor.Configuration.CustomConfiguration CreateExecutableConfiguration(PiiAnalysisScenarioConfiguration configuration, MFilesAPI.Vault vault, ILogger logger)
        {
            // if nothing to do => null
            var setBoolean = !configuration.IsSignificantBooleanPropertyId.IsEmpty;
            var setEvidence = !configuration.PiiEvidencePropertyDefId.IsEmpty;
            var setValue = !configuration.PiiValuePropertyDefId.IsEmpty;

            var customConfiguration = new CyviRel.BatchProcessor.Configuration.CustomConfiguration();
            if (!setBoolean && !setEvidence && !setValue)
                return null;

            customConfiguration.ParametrizedAnalysisItem = new ParametrizedAnalysisItem()
            {
                AnalysisItem = new AnalysisItem()
                {
                    Variables = new List<Variable>(),
                    OnSuchItems = new List<OnSuchItems>()
                }
            };
            var reqSettings = new List<RequestTermSetting>();
            // PII query rules
            if (configuration.BankAccountConfiguration.Enabled)
            {
                // IBANs
                customConfiguration.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(
                    PiiAddItem("PII(\"Number/Ibandn\")", configuration.BankAccountConfiguration.Description));

                // Each IBAN target gets its own rule and its own requested term, and both rules
                // carry the bank account description.
                customConfiguration.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(PiiAddItem("PII(\"Number/Ibands\")", configuration.BankAccountConfiguration.Description));
                reqSettings.Add(new RequestTermSetting()
                {
                    ConfidenceThreshold = ConfidenceThreshold.AcceptModerateOrHigherConfidence,
                    TermName = "Number/Ibandn"
                });

                reqSettings.Add(new RequestTermSetting()
                {
                    ConfidenceThreshold = ConfidenceThreshold.AcceptModerateOrHigherConfidence,
                    TermName = "Number/Ibands"
                });
            }

            if (configuration.CreditCardConfiguration.Enabled)
            {
                // Credit card Numbers
                customConfiguration.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(
                   PiiAddItem("PII(\"Number/CreditCard\")", configuration.CreditCardConfiguration.Description));
                reqSettings.Add(new RequestTermSetting()
                {
                    ConfidenceThreshold = ConfidenceThreshold.AcceptModerateOrHigherConfidence,
                    TermName = "Number/CreditCard"
                });
            }

            if (configuration.NinPersonConfiguration.Enabled)
            {
                // NIN Numbers
                customConfiguration.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(
                   PiiAddItem("PII(\"Code/NationalIdentificationNumber\")", configuration.NinPersonConfiguration.Description));
                reqSettings.Add(new RequestTermSetting()
                {
                    ConfidenceThreshold = ConfidenceThreshold.AcceptModerateOrHigherConfidence,
                    TermName = "Code/NationalIdentificationNumber"
                });
            }



            // Custom evidence descriptions
            foreach (var category in configuration.CustomCategories ?? Enumerable.Empty<PiiAnalysisEvidenceCategory>())
            {
                // Categories that are disabled or have a blank label are skipped here, so they add
                // no rule, no variable and no requested term.
                if (category.Enabled && !string.IsNullOrWhiteSpace(category.EvidenceLabel))
                {
                    // set conditional variables in each rule
                    var boolFacts = new HashSet<string>();

                    // A language setting becomes one more condition. For example, DocumentLanguage
                    // "de" adds Lang("de").
                    if (!string.IsNullOrWhiteSpace(category.DocumentLanguage))
                    {
                        boolFacts.Add($"Lang(\"{category.DocumentLanguage}\")");
                    }

                    // The helper returns the rule's boolean expression and its variable
                    // declaration. An empty expression or a lone "!" is not added as a condition,
                    // and the HashSet drops repeated expressions.
                    foreach (var rule in category.PhraseRules)
                    {
                        // Create custom extractor request rule with desired parameters
                        var Id = ExeConfigGeneratorHelper.CreateCustomBooleanExpression(
                            rule,
                            out Variable variable);

                        if (!string.IsNullOrWhiteSpace(Id) && Id != "!")
                        {
                            boolFacts.Add(Id);
                        }

                        // add declaration
                        if (!customConfiguration.ParametrizedAnalysisItem.AnalysisItem.Variables.Exists(x => x.VariableName == variable.VariableName))
                            customConfiguration.ParametrizedAnalysisItem.AnalysisItem.Variables.Add(variable);
                    }

                    // All conditions must hold. With language "de" and rule expressions A and B,
                    // the rule joins them with "&&", such as Lang("de")&&A&&B, in the set's
                    // enumeration order.
                    var wholeRule = string.Join("&&", boolFacts);
                    // The category's label is then also requested from the extractor, which
                    // matches the TargetName of its custom mappings.
                    customConfiguration.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(
                        PiiAddItem(wholeRule, category.Description));


                    // base custom extraction
                    reqSettings.Add(new RequestTermSetting()
                    {
                        ConfidenceThreshold = ConfidenceThreshold.AcceptModerateOrHigherConfidence,
                        TermName = category.EvidenceLabel
                    });
                }
            }

            // Ok, setup the required extractor
            var jsonConfig = CreateProviderConfiguration(configuration);
            // The extractor variable is declared after all rule variables and receives a copy of
            // the collected term requests. PiiAddItem reads the name "$Extractor" for the "Value"
            // suggestion, and ValidateConfiguration checks the same alias.
            customConfiguration.ParametrizedAnalysisItem.AnalysisItem.Variables.Add(new Variable()
            {
                Type = VariableItemType.RequestedValuesFromOtherService,
                VariableName = "$Extractor",
                MetadataExtractorComponentAlias = "MF_CUSTOM_ENTITY_EXTRACTOR",
                ProviderConfiguration = jsonConfig,
                ProviderInvokeConfigurationItems = new List<RequestTermSetting>(reqSettings)
            });

            // Create default actions
            customConfiguration.Actions = new List<BatchAction>();
            // Builds one action that sets metadata, keeps only the highest-confidence value when
            // several are suggested, and names the "Evidence" term as its precondition.
            if (setBoolean | setEvidence | setValue)
            {
                // Refresh metadata card
                var actionOnFacts = new BatchAction()
                {
                    Type = BatchActionType.SetMetadata,
                    DealWithMultipleValues = DealWithMultipleValuesType.SetOnlyOneWithHighestConfidence,
                    PropertyValueMappings = new List<Mapping>(),
                    Precondition = "Evidence"
                };
                // True
                if (setBoolean)
                {
                    // Each set target property is resolved against the vault and bound to its
                    // term: the boolean property to "True", the evidence property to "Evidence"
                    // and the value property to "Value".
                    var prop = new Mapping()
                    {
                        MfProperty = MFIdentifierHelper.ResolvePropertyDefId(configuration.IsSignificantBooleanPropertyId, vault),
                        SuggestionMappingTerm = "True"
                    };
                    actionOnFacts.PropertyValueMappings.Add(prop);
                }

                // Evidence
                if (setEvidence)
                {
                    var prop = new Mapping()
                    {
                        MfProperty = MFIdentifierHelper.ResolvePropertyDefId(configuration.PiiEvidencePropertyDefId, vault),
                        SuggestionMappingTerm = "Evidence"
                    };
                    actionOnFacts.PropertyValueMappings.Add(prop);
                }

                // value
                if (setValue)
                {
                    var prop = new Mapping()
                    {
                        MfProperty = MFIdentifierHelper.ResolvePropertyDefId(configuration.PiiValuePropertyDefId, vault),
                        SuggestionMappingTerm = "Value"
                    };
                    actionOnFacts.PropertyValueMappings.Add(prop);
                }

                customConfiguration.Actions.Add(actionOnFacts);
            }

            return customConfiguration;
        }
    }
}
