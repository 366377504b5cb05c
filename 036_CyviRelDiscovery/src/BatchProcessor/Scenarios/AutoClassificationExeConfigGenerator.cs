using System;
using System.Collections.Generic;
using SolviVio.Configuration;
using SolviVio.MultiserverMode;
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.Extensibility.Applications;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Scenarios;
using MFilesAPI;
using Newtonsoft.Json;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using SolviVio.Configuration.Logging;


namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    /// <summary>
    /// Contains functionality to create an executable (V2) Discovery service configuration from a Discovery 2019 auto classification scenario configuration.
    /// </summary>
    public static class AutoClassificationExeConfigGenerator
    {
        /// <summary>
        /// Prefix of the metadata term asserted for the default class; the property ID is appended,
        /// so property 1100 gives "DefaultPredictedClass1100".
        /// </summary>
        public static string DefaultPredictedClass { get; } = "DefaultPredictedClass";

        /// <summary>
        /// Validates the Auto classification configuration.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="applicationContext"></param>
        /// <param name="logger"></param>
        public static void ValidateConfiguration(AutoClassificationScenarioConfiguration configuration, IApplicationContext applicationContext, ILogger logger = null)
        {
            if (configuration.TargetPropertyId.IsEmpty)
            {
                throw new ApplicationException("The target property must be specified.");
            }

            // Create the executable configuration and ensure that it continues to work.
            CreateExecutableConfiguration(configuration, applicationContext.PermanentVault, logger);

            // Check the property & value list definitions.
            bool enabled = false;
            // Smart Classifier counts as installed only if an IMetadataExtractorComponent
            // extension has its alias.
            foreach (var product in applicationContext.ServerAccess.ApplicationExtensions.GetApplicationExtensionInfos("IMetadataExtractorComponent"))
            {
                if (product.ExtensionInfo.Alias.Equals(WellKnownVaultApps.SmartClassifier.Identifier))
                {
                    enabled = true;
                }
            }

            if (!enabled)
            {
                throw new ApplicationException("Configuring this Discovery business scenario requires that M-Files Smart Classifier is installed. " + "\r\n\r\n" + "Please check that M-Files Smart Classifier vault application is installed with a proper license." + "\r\n" + "(In the meantime, you might wish to consider removing this incomplete " + "\r\n" + "Discovery configuration instance using the (parent) service's dashboard.");
            }

            var propDef = MFIdentifierHelper.ResolvePropertyDef(configuration.TargetPropertyId, applicationContext.PermanentVault);

            if (propDef.DataType != MFDataType.MFDatatypeLookup)
            {
                throw new ApplicationException("The target property must be a lookup property.");
            }

            // Manual subsets and a list of classes of interest are only allowed when the target
            // property is based on the built-in class value list.
            if (configuration.UseAllClasses == ClassNameOptions.Manual && propDef.ValueList != (int)MFBuiltInValueList.MFBuiltInValueListClasses)
            {
                throw new ApplicationException("Manual class filter can't be used for non-class properties.");
            }

            if (configuration.DocumentClassesOfInterestForAutoClassification.Count > 0 && propDef.ValueList != (int)MFBuiltInValueList.MFBuiltInValueListClasses)
            {
                throw new ApplicationException("Subset can only be used on properties using the class value list.");
            }
        }

        /// <summary>
        /// Creates an executable (V2) Discovery customerized configuration from an Auto classification scenario configuration.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="vault"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static CustomConfiguration CreateExecutableConfiguration(AutoClassificationScenarioConfiguration configuration, Vault vault, ILogger logger)
        {

            if (logger != null)
            {
                logger.Trace($"Configuration: {JsonConvert.SerializeObject(configuration)}");
            }

            CustomConfiguration config = new CustomConfiguration();

            if (configuration.TargetPropertyId.IsEmpty)
            {
                return null;
            }

            // The classifier result counts only at or above the scenario threshold.
            RequestTermSetting request = new RequestTermSetting() { ConfidenceThreshold = configuration.Threshold, TermName = "Classification" };

            config.ParametrizedAnalysisItem = new ParametrizedAnalysisItem
            {
                AnalysisItem = new AnalysisItem
                {
                    Variables = new List<Variable>()
                    {
                        new Variable()
                        {
                            Type = VariableItemType.RequestedValuesFromOtherService,
                            VariableName = "$Classification",
                            MetadataExtractorComponentAlias = "MF_SMART_CLASSIFIER",
                            ProviderInvokeConfigurationItems = new List<RequestTermSetting>() { request }
                        }
                    }
                }
            };

            // Fires whenever the classifier produced any value; a subset narrows it further.
            string analysis = "HasSomeValue($Classification)";
            var subsetClauses = new List<string>();

            if (logger != null)
            {
                logger.Trace($"Target Property ID: {configuration.TargetPropertyId}");
            }

            var propDef = MFIdentifierHelper.ResolvePropertyDef(configuration.TargetPropertyId, vault);
            int propDefId = propDef.ID;
            int valueListId = propDef.ValueList;

            if (logger != null)
            {
                logger.Trace($"Target Value List ID: {valueListId}");
            }

            // Adding AI sources to filter by subset selection (after the case match option).
            if (configuration.UseAllClasses == ClassNameOptions.Manual)
            {
                if (logger != null)
                {
                    logger.Trace($"Using a subset.");
                }

                foreach (var trainingData in configuration.DocumentClassesOfInterestForAutoClassification)
                {
                    // Each class of interest becomes a comparison against "type#id". For type 0
                    // and ID 5 the clause is $Classification=="0#5", and with two classes the
                    // analysis reads HasSomeValue($Classification)&&(A||B).
                    var resolvedTrainingData = MFIdentifierHelper.ResolveValueListItem(valueListId, trainingData, vault, null);
                    var objVer = resolvedTrainingData.ObjID;
                    var subsetClause = "$Classification==\"" + objVer.Type + "#" + objVer.ID + "\"";
                    subsetClauses.Add(subsetClause);
                }

                // An empty subset leaves the unfiltered expression, so every predicted class is
                // accepted.
                if (subsetClauses.Count > 0)
                {
                    analysis += "&&(" + string.Join("||", subsetClauses.ToArray()) + ")";
                }

                if (logger != null)
                {
                    logger.Trace($"Subset expression: {analysis}.");
                }
            }

            // On observed predicted class, assert predicted value.
            OnSuchItems onObservedClass = new OnSuchItems
            {
                BooleanExpression = analysis,
                ThenItem = new AnalysisItem
                {
                    Actions = new List<CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.Action>()
                    {
                        new CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.Action
                        {
                            // An asserted value is added to a property value
                            Type = ActionItemType.SuggestMetadata,
                            // The asserted value is read from the result of the Smart Classifier (predicted class)
                            MetadataValue = new VariableValue() { Type = MfVariableOrDataType.ValuesOfExistingVariable, SettingReferenceValue = "$Classification" },
                            // The confidence used on the new suggestion, typically certain
                            MetadataValueConfidence = AssertedConfidence.FactConfidence,
                            // A temporary suggestion is made that can later be used as a property value
                            MetadataTerm = string.Format("PredictedClass{0}", propDefId)
                        }
                    }
                }
            };

            // If default is set, assert it when no class is observed.
            if (!configuration.DefaultValue.IsEmpty)
            {
                var defaultPredictResult = MFIdentifierHelper.ResolveValueListItem(valueListId, configuration.DefaultValue, vault, null);

                if (logger != null)
                {
                    logger.Trace($"Resolved default class value list id: {defaultPredictResult.ID}");
                }

                // The default is asserted only as an assumption under its own term. The write
                // action below maps only the PredictedClass term, so this value is never written
                // by it.
                onObservedClass.ElseItem = new AnalysisItem
                {
                    Actions = new List<CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.Action>()
                    {
                        new CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.Action
                        {
                            // An asserted value is added to a property value
                            Type = ActionItemType.SuggestMetadata,
                            // The asserted value is the configured default value list item
                            MetadataValue = new VariableValue() { Type = MfVariableOrDataType.StaticValueListValues, ValueList = new ValueListSelection() { ValueList = valueListId, ValueListItems = new List<MFIdentifier>() { defaultPredictResult.ID } } },
                            // The confidence used on the new suggestion
                            MetadataValueConfidence = AssertedConfidence.ModerateConfidence,
                            // A temporary suggestion is made that can later be used as a property value
                            MetadataTerm = string.Format("{0}{1}", DefaultPredictedClass, propDefId)
                        }
                    }
                };
            }

            config.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(onObservedClass);

            config.Actions = new List<BatchAction>();

            // Appends the predicted value to the target property rather than replacing existing
            // values, and runs only when the PredictedClass term exists for that property.
            BatchAction batchAction = new BatchAction
            {
                // Properties will be asserted
                Type = BatchActionType.SetMetadata,
                // If a suggestion already exists what should the system do?
                DealWithMultipleValues = DealWithMultipleValuesType.SetAllValuesWhenApplicableWithoutDuplicates,
                PropertyValueMappings = new List<Mapping>()
                                {
                                    // Assert the value to the specified property using the pre-defined suggestion
                                    new Mapping
                                    {
                                        MfProperty = propDefId,
                                        SuggestionMappingTerm = string.Format("PredictedClass{0}", propDefId)
                                    }
                                },
                // The action will only take place of the suggestion exists
                Precondition = string.Format("PredictedClass{0}", propDefId)
            };
            config.Actions.Add(batchAction);


            if (logger != null)
            {
                logger.Trace($"Scenario Configuration: {JsonConvert.SerializeObject(config)}");
            }

            return config;
        }
    }
}
