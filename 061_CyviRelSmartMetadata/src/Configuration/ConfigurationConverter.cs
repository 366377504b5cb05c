/*
 * Turns the vault-side metadata predictor configuration and its suggestion declarations into the
 * configuration objects the predictor backend client accepts. The top-level Convert copies
 * service-level settings and hands the suggestion list to the suggestions overload. When the
 * classification property is the built-in Class property, that overload first maps each property
 * definition to the classes that use it. It then builds one training property entry per usable
 * suggestion, with class restrictions, optional candidate patterns and a converted classifier
 * configuration. Classifier configurations are validated after conversion, and unknown metric or
 * operation values throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.DataAnnotations;
using CyviRel.SmartMetadata.Configuration;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.ExternalConnectors.Libs.ServerBackendsUtils;
using CyviRel.ServerBackends.Common.Utils;
using SolviVio.Configuration;
using MFilesAPI;
using PropertyContentType = CyviRel.ServerBackends.Common.Model.PropertyContentType;
using PropertyDataType = CyviRel.ServerBackends.Common.Model.PropertyDataType;

using PredictorConfiguration = CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration;
using PredictorClassifierConfiguration = CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ClassifierConfiguration;
using TrainingPropertyConfiguration = CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.TrainingPropertyConfiguration;
using TrainingPropertyValidationRequirement = CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ClassifierValidationRequirement;
using TrainingPropertyValueCounting = CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric;
using TrainingPropertyValidationOperation = CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationOperation;


namespace CyviRel.SmartMetadata.Configuration
{
    /// <summary>
    /// Converts between implementation of configurations
    /// </summary>
    internal class ConfigurationConverter
    {
        /// <summary>
        /// Kept so each suggestions conversion can build its feature flag helper from the same
        /// context.
        /// </summary>
        private readonly IApplicationContext applicationContext;
        /// <summary>
        /// Read once from PermanentVault in the constructor; every property definition, class and
        /// value list lookup below goes through it.
        /// </summary>
        private readonly Vault vault;

        public ConfigurationConverter(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
            this.vault = applicationContext.PermanentVault;
        }

        public PredictorConfiguration Convert(
            IntelligenceServiceConfiguration<MetadataPredictorConfiguration> configuration)
        {
            if (configuration == null)
                return null;
            // The as-cast yields null for any other declaration type, which makes the method
            // return null instead of throwing.
            var declaration = configuration.Declaration as IntelligenceServiceDeclaration;
            var customConfiguration = configuration.CustomConfiguration;
            if (declaration == null || customConfiguration == null)
                return null;
            // DefaultDateFormat and Strategy are converted by numeric cast, so the two enum pairs
            // must keep matching underlying values. ClassificationProperty is dereferenced without
            // a null check, so it must be set whenever the custom configuration exists.
            return new PredictorConfiguration()
            {
                Enabled = declaration.Enabled,
                Properties = Convert(declaration.Suggestions, customConfiguration),
                DefaultDateFormat = (PredictorConfiguration.DefaultDayMonthOrder)customConfiguration.DefaultDateFormat,
                Strategy = (PredictorConfiguration.OptimizationStrategy)customConfiguration.Strategy,
                DefaultClassifierConfiguration = this.Convert(customConfiguration.DefaultClassifierConfiguration),
                ClassPropertyId = customConfiguration.ClassificationProperty.ID,
                ClassValueListId = vault.PropertyDefOperations.GetPropertyDef(customConfiguration.ClassificationProperty.ID).ValueList
            };
        }

        /// <summary>
        /// Returns null for a null suggestion list. predictorConfig is dereferenced unconditionally
        /// just below, so it must not be null.
        /// </summary>
        public IEnumerable<TrainingPropertyConfiguration> Convert(
            IEnumerable<MetadataSuggestionDeclaration> suggestions,
            MetadataPredictorConfiguration predictorConfig)
        {
            if (suggestions == null)
                return null;
            var featureHelper = new SmartMetadataFlaggedFeatures(applicationContext);
            // Fetched once and searched linearly for each suggestion, rather than queried per
            // suggestion.
            var propertyDefs = vault.PropertyDefOperations.GetPropertyDefsAdmin();
            // Determine list propertyDef usage for value list classification
            var classUsage = new Dictionary<int, HashSet<int>>();
            // The class usage map is filled only when classifying by the built-in Class property.
            // Otherwise it stays empty, and class restrictions can come only from explicit
            // per-property configuration.
            if(predictorConfig.ClassificationProperty.ID == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
            {
                var classes = vault.ValueListItemOperations.GetValueListItems((int)MFBuiltInValueList.MFBuiltInValueListClasses);
                // Vault API collections here are indexed from 1, so the loop runs from 1 through
                // Count inclusive.
                for (int clsIndex = 1; clsIndex <= classes.Count; clsIndex++)
                {
                    var cls = classes[clsIndex];
                    var objClass = vault.ClassOperations.GetObjectClass(cls.ObjID.ID);
                    var pda = objClass.AssociatedPropertyDefs;
                    for (int pdaIndex = 1; pdaIndex <= pda.Count; pdaIndex++)
                    {
                        // Example: if classes 3 and 7 both list property 1050 among their
                        // associated properties, classUsage ends with 1050 mapped to {3, 7}.
                        // Repeated associations collapse in the set.
                        var propertyDefId = pda[pdaIndex].PropertyDef;
                        if (!classUsage.TryGetValue(propertyDefId, out var vli))
                        {
                            vli = new HashSet<int>();
                            classUsage[propertyDefId] = vli;
                        }
                        vli.Add(objClass.ID);
                    }
                }
            }
            // Convert suggestions to the format the predictor backend accepts
            var suggestionConfiguration = new List<TrainingPropertyConfiguration>();
            foreach (var suggestion in suggestions)
            {
                // Suggestions without a property definition id produce no training entry.
                if (!suggestion.PropertyDefId.HasValue)
                    continue;
                PropertyDefAdmin propertyDefAdmin = null;
                // The first definition with a matching id wins.
                foreach (PropertyDefAdmin pd in propertyDefs)
                {
                    if (pd.PropertyDef.ID == suggestion.PropertyDefId.Value)
                    {
                        propertyDefAdmin = pd;
                        break;
                    }
                }
                // Skips suggestions whose property definition is absent from the admin list, or
                // that Utils.IsLearnable rejects under the current feature flags.
                if (propertyDefAdmin == null || !Utils.IsLearnable(propertyDefAdmin, featureHelper))
                    continue;

                var propertyDef = propertyDefAdmin.PropertyDef;
                var contentType = new List<PropertyContentType>();
                // This is a substring match on the alias string. A property carrying both prefixes
                // gets both Person and Organization content types.
                if (propertyDefAdmin.SemanticAliases.Value.Contains(Utils.PersonAliasPrefix))
                {
                    contentType.Add(PropertyContentType.Person);
                }
                if (propertyDefAdmin.SemanticAliases.Value.Contains(Utils.OrganizationAliasPrefix))
                {
                    contentType.Add(PropertyContentType.Organization);
                }
                // Data types the backend mapping cannot express are dropped rather than sent.
                PropertyDataType? dataType = TypeConversionUtils.MapPropertyDataType(propertyDef.DataType);
                if (dataType == null)
                    continue;
                // Null when no additional configurations exist or none targets this property. The
                // helpers below all accept that null.
                var additionalPropertyConfiguration = predictorConfig.AdditionalPropertyConfigurations?.FirstOrDefault(x => x.Property.ID == propertyDef.ID);
                var classRestrictionsPerPid = GetClassRestrictionsForProperty(propertyDef, additionalPropertyConfiguration, classUsage);
                // Candidate patterns are sent only when the feature helper allows pattern
                // learning.
                var candidatePatterns = featureHelper.CanLearnPatterns ? GetCandidatePatternsForProperty(additionalPropertyConfiguration) : null;

                // Example: a lookup property with no additional configuration defaults to true and
                // sends its ValueListId. A text property sends null, whatever the setting.
                var matchExistingValues = dataType.Value.IsLookupType() && (additionalPropertyConfiguration?.MatchOnExistingValueListItems ?? true);
                suggestionConfiguration.Add(new TrainingPropertyConfiguration
                {
                    Id = suggestion.PropertyDefId.Value,
                    ValueListId = matchExistingValues ? (int?)propertyDef.ValueList : null,
                    DataType = dataType.Value,
                    ContentTypes = contentType,
                    ClassRestrictions = classRestrictionsPerPid,
                    CandidatePatterns = candidatePatterns,
                    ClassifierConfiguration = Convert(additionalPropertyConfiguration?.ClassifierConfiguration)
                });
            }
            return suggestionConfiguration;
        }

        /// <summary>
        /// A null input returns null. Otherwise every field is copied onto the backend type, and
        /// the result is validated before it is returned.
        /// </summary>
        public PredictorClassifierConfiguration Convert(ClassifierConfiguration input)
        {
            PredictorClassifierConfiguration output = null;
            if (input != null)
            {
                output = new PredictorClassifierConfiguration()
                {
                    CrossValidationFolds = input.CrossValidationFolds,
                    CreateLanguageSpecificModels = input.CreateLanguageSpecificModels,
                    RuleBasedPositiveNegativeRate = input.RuleBasedPositiveNegativeRate,
                    MinimumMappabilityRatio = input.MinimumMappabilityRatio,
                    MinimumTrainingDocuments = input.MinimumTrainingDocuments,
                    MinimumTrainingInstances = input.MinimumTrainingInstances,
                    MinimumPositiveInstances = input.MinimumPositiveInstances,
                    MaximumTrainingDocuments = input.MaximumTrainingDocuments,
                    MaximumTrainingInstances = input.MaximumTrainingInstances,
                    MaximumPositiveInstances = input.MaximumPositiveInstances,
                    MaximumNegativeInstances = input.MaximumNegativeInstances,
                    RequirePositiveInstancePerDocument = input.RequirePositiveInstancePerDocument,
                    RequireNegativeInstancePerDocument = input.RequireNegativeInstancePerDocument,
                    ValidationRequirements = Convert(input.ValidationRequirements)
                };
            }
            if (output != null)
            {
                // Validation runs on the converted backend object, so the backend's own rules
                // decide what is acceptable.
                var validationResults = output.Validate(new ValidationContext(output));
                if (validationResults.Any())
                {
                    var errorStringBuilder = new StringBuilder();
                    foreach (var result in validationResults) {
                        // AppendLine plus an explicit newline leaves a blank line between
                        // messages.
                        errorStringBuilder.AppendLine(result.ErrorMessage + "\n");
                    }
                    // Throwing here aborts the whole suggestions conversion, because per-property
                    // classifier configurations pass through this method too.
                    throw new Exception(errorStringBuilder.ToString());
                }
                return output;
            }
            return null;
        }

        /// <summary>
        /// Null stays null. Each requirement has its metric and operation translated, while Value
        /// and Tolerance are copied as they are.
        /// </summary>
        public List<TrainingPropertyValidationRequirement> Convert(List<ClassifierValidationRequirement> input)
        {
            if (input == null)
                return null;
            return input.Select(x => new TrainingPropertyValidationRequirement()
            {
                Metric = Convert(x.Metric),
                Operation = Convert(x.Operation),
                Value = x.Value,
                Tolerance = x.Tolerance
            }).ToList();
        }

        /// <summary>
        /// An explicit switch instead of a numeric cast makes any value without a listed
        /// counterpart throw rather than pass through silently.
        /// </summary>
        public TrainingPropertyValueCounting Convert(ModelValidationMetric input)
        {
            switch (input)
            {
                case ModelValidationMetric.AreaUnderRocCurve:
                    return TrainingPropertyValueCounting.AreaUnderRocCurve;
                case ModelValidationMetric.Accuracy:
                    return TrainingPropertyValueCounting.Accuracy;
                case ModelValidationMetric.PositivePrecision:
                    return TrainingPropertyValueCounting.PositivePrecision;
                case ModelValidationMetric.PositiveRecall:
                    return TrainingPropertyValueCounting.PositiveRecall;
                case ModelValidationMetric.NegativePrecision:
                    return TrainingPropertyValueCounting.NegativePrecision;
                case ModelValidationMetric.NegativeRecall:
                    return TrainingPropertyValueCounting.NegativeRecall;
                case ModelValidationMetric.F1Score:
                    return TrainingPropertyValueCounting.F1Score;
                case ModelValidationMetric.AreaUnderPrecisionRecallCurve:
                    return TrainingPropertyValueCounting.AreaUnderPrecisionRecallCurve;
                case ModelValidationMetric.LogLoss:
                    return TrainingPropertyValueCounting.LogLoss;
                case ModelValidationMetric.LogLossReduction:
                    return TrainingPropertyValueCounting.LogLossReduction;
                case ModelValidationMetric.Entropy:
                    return TrainingPropertyValueCounting.Entropy;
                default:
                    // The message names both enum types and the unrecognized value to help trace
                    // configuration errors.
                    throw new Exception($"Could not convert from {typeof(ModelValidationMetric).FullName} to {typeof(TrainingPropertyValueCounting).FullName}.  Input value not recognized: {input.ToString()}");
            }
        }

        /// <summary>
        /// Same one-to-one translation as the metric overload. It throws for any operation not
        /// listed.
        /// </summary>
        public TrainingPropertyValidationOperation Convert(ModelValidationOperation input)
        {
            switch (input)
            {
                case ModelValidationOperation.Equal:
                    return TrainingPropertyValidationOperation.Equal;
                case ModelValidationOperation.LessThan:
                    return TrainingPropertyValidationOperation.LessThan;
                case ModelValidationOperation.LessThanOrEqual:
                    return TrainingPropertyValidationOperation.LessThanOrEqual;
                case ModelValidationOperation.GreaterThan:
                    return TrainingPropertyValidationOperation.GreaterThan;
                case ModelValidationOperation.GreaterThanOrEqual:
                    return TrainingPropertyValidationOperation.GreaterThanOrEqual;
                default:
                    throw new Exception($"Could not convert from {typeof(ModelValidationOperation).FullName} to {typeof(TrainingPropertyValidationOperation).FullName}.  Input value not recognized: {input.ToString()}");
            }
        }

        /// <summary>
        /// Explicitly configured class restrictions take precedence. Otherwise the class usage map
        /// built from class associations supplies them.
        /// </summary>
        private IEnumerable<int> GetClassRestrictionsForProperty(
            PropertyDef propertyDef,
            AdditionalPropertyConfiguration propertyConfig,
            Dictionary<int, HashSet<int>> cidsByPid)
        {
            // With a null configuration or list, the lifted comparison is false and the code falls
            // through to the usage map.
            if (propertyConfig?.ClassRestrictions?.Count > 0)
                return propertyConfig.ClassRestrictions.Select(x => x.ID);

            if (!cidsByPid.TryGetValue(propertyDef.ID, out var classRestrictions))
                classRestrictions = new HashSet<int>();

            // Returns null instead of an empty set when no classes were found. For example, a
            // property used by no class, with no explicit restrictions, yields null.
            return classRestrictions.Count > 0 ? classRestrictions : null;
        }

        /// <summary>
        /// Wraps the single configured pattern in a list.
        /// </summary>
        private IEnumerable<string> GetCandidatePatternsForProperty(
            AdditionalPropertyConfiguration propertyConfig)
        {
            // A missing configuration, or an empty or whitespace-only pattern, counts as no
            // pattern.
            if (string.IsNullOrWhiteSpace(propertyConfig?.Pattern))
                return null;
            return new List<string> { propertyConfig.Pattern };
        }
    }
}
