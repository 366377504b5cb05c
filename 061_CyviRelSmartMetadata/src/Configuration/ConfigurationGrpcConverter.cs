/*
 * Turns a client-side metadata predictor configuration into a gRPC ConfigureRequest message. The
 * public entry point builds the top-level configuration message and hands each nested part to a
 * matching Convert overload. Training properties lead to classifier settings, validation
 * requirements, data types and content types, and requirements in turn lead to the metric and
 * operation mappings. Every enum is mapped by an explicit switch, so one unrecognized value
 * anywhere throws and no request is produced at all. Repeated collections on the outgoing messages
 * are filled with AddRange after construction rather than assigned in the object initializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using cl = CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.ClassifierConfiguration;
using Metadata = CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.MetadataPredictorConfiguration;
using tc = CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.TrainingPropertyConfiguration;
using rt = CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types;

#nullable enable
namespace CyviRel.SmartMetadata.Configuration
{
    /// <summary>
    /// Provides an interface for converting the configuration objects from <see cref="CyviRel.ServerBackends.MetadataPredictor.Client.Configuration" />
    /// into a <see cref="CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest" /> for sending over the RPC channel.
    /// </summary>
    static class ConfigurationGrpcConverter
    {
        public static CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest Convert(this CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration configuration)
        {
            // A null configuration yields a null request rather than an empty one, so callers must
            // check the result before sending it.
            if (configuration is null) { return null; }
            // Scalars are copied directly, while DefaultDateFormat and Strategy pass through
            // switch mappings that throw ArgumentException on an unmapped value. A null default
            // classifier configuration leaves that field unset.
            var cfg = new Metadata()
            {
                Enabled = configuration.Enabled,
                DefaultDateFormat = Convert(configuration.DefaultDateFormat),
                Strategy = Convert(configuration.Strategy),
                DefaultClassifierConfiguration = configuration.DefaultClassifierConfiguration is null ? null : Convert(configuration.DefaultClassifierConfiguration),
                ClassPropertyId = configuration.ClassPropertyId,
                ClassValueListId = configuration.ClassValueListId,
            };
            // The result is a fully built List, so the Count() call below does not run the
            // per-property conversion a second time.
            var trainingProperties = Convert(configuration.Properties);
            // Properties are appended only when at least one exists. For example, three input
            // properties add three entries in input order, and an empty input leaves the message's
            // collection empty.
            if (trainingProperties.Count() > 0) { cfg.Properties.AddRange(trainingProperties); }
            return new CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest()
            { 
                Configuration = cfg
            };
        }

        /// <summary>
        /// Builds one output entry per input property and keeps input order and any duplicates. A
        /// null sequence returns null instead of an empty list.
        /// </summary>
        private static IEnumerable<tc> Convert(IEnumerable<ServerBackends.MetadataPredictor.Client.Configuration.TrainingPropertyConfiguration> properties)
        {
            if (properties is null) { return null; }
            List<tc> configs = new List<tc>();
            foreach (var property in properties)
            {
                // A null ClassifierConfiguration stays null through the classifier overload.
                // DataType goes through the data type switch, which throws for values outside its
                // mapped cases.
                var tcfg = new tc
                {
                    Id = property.Id,
                    ClassifierConfiguration = Convert(property.ClassifierConfiguration),
                    DataType = Convert(property.DataType),
                    ValueListId = property.ValueListId
                };

                // With the null-conditional operator, a null collection gives a null count.
                // Comparing null with > 0 is false, so null and empty pattern collections are both
                // skipped without an exception.
                if (property.CandidatePatterns?.Count() > 0) { tcfg.CandidatePatterns.AddRange(property.CandidatePatterns); }
                // Class restrictions are copied unchanged, using the same null-or-empty skip as
                // the patterns above.
                if (property.ClassRestrictions?.Count() > 0) { tcfg.ClassRestrictions.AddRange(property.ClassRestrictions); }
                // The content types are first copied into a list and then mapped one by one as
                // AddRange enumerates the Select. Any exception from the content type mapping
                // therefore surfaces from inside AddRange.
                if (property.ContentTypes?.Count() > 0) { tcfg.ContentTypes.AddRange(
                    property.ContentTypes
                        .ToList()
                        .Select(x => Convert(x))
                );  }
                // The entry is added only after every nested conversion for this property has
                // succeeded.
                configs.Add(tcfg);
            }

            return configs;
        }

        /// <summary>
        /// Copies the classifier thresholds and flags one to one with no range checks. Limits such
        /// as minimum and maximum counts reach the server exactly as the client set them.
        /// </summary>
        private static cl Convert(this CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ClassifierConfiguration input)
        {
            // A null input produces a null output instead of a message with default values.
            var output = input is not null ? new cl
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
            } : null;
            // The null-conditional check is false both when input is null and when it has no
            // requirements. The body therefore runs only when input is non-null, and in that case
            // output was also created.
            if(input?.ValidationRequirements != null)
            {
                output.ValidationRequirements.AddRange(Convert(input.ValidationRequirements));
            }
            return output;
        }

        /// <summary>
        /// Each requirement keeps its Value and Tolerance as given, and only Metric and Operation
        /// are translated. The result is a new list in input order, and a null input returns null.
        /// </summary>
        private static List<rt.ClassifierValidationRequirement> Convert(List< ServerBackends.MetadataPredictor.Client.Configuration.ClassifierValidationRequirement> input)
        {
            if (input is null) { return null; }
            return input.Select(x => new rt.ClassifierValidationRequirement()
            {
                Metric = Convert(x.Metric),
                Operation = Convert(x.Operation),
                Value = x.Value,
                Tolerance = x.Tolerance
            }).ToList();
        }

        /// <summary>
        /// Each client metric is mapped to the message metric case of the same name.
        /// </summary>
        private static rt.ModelValidationMetric Convert(this CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric input)
        {
            switch (input)
            {
                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.AreaUnderRocCurve:
                    return rt.ModelValidationMetric.AreaUnderRocCurve;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.Accuracy:
                    return rt.ModelValidationMetric.Accuracy;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.PositivePrecision:
                    return rt.ModelValidationMetric.PositivePrecision;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.PositiveRecall:
                    return rt.ModelValidationMetric.PositiveRecall;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.NegativePrecision:
                    return rt.ModelValidationMetric.NegativePrecision;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.NegativeRecall:
                    return rt.ModelValidationMetric.NegativeRecall;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.F1Score:
                    return rt.ModelValidationMetric.F1Score;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.AreaUnderPrecisionRecallCurve:
                    return rt.ModelValidationMetric.AreaUnderPrecisionRecallCurve;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.LogLoss:
                    return rt.ModelValidationMetric.LogLoss;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.LogLossReduction:
                    return rt.ModelValidationMetric.LogLossReduction;

                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric.Entropy:
                    return rt.ModelValidationMetric.Entropy;

                // This case is reached by any value outside the eleven handled metrics, such as an
                // integer cast to the enum. The thrown message names both enum types and the
                // offending value.
                default:
                    throw new Exception("Could not convert from " + typeof(CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationMetric).FullName + " to " + typeof(rt.ModelValidationMetric).FullName + ". Input value not recognized: " + input.ToString());

            }
        }

        /// <summary>
        /// Maps comparison operators by name for validation requirements.
        /// </summary>
        private static rt.ModelValidationOperation Convert(this CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationOperation input)
        {
            switch (input)
            {
                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationOperation.Equal:
                    return rt.ModelValidationOperation.Equal;
                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationOperation.GreaterThan:
                    return rt.ModelValidationOperation.GreaterThan;
                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationOperation.GreaterThanOrEqual:
                    return rt.ModelValidationOperation.GreaterThanOrEqual;
                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationOperation.LessThan:
                    return rt.ModelValidationOperation.LessThan;
                case ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationOperation.LessThanOrEqual:
                    return rt.ModelValidationOperation.LessThanOrEqual;
                // This case is reached by any operation other than the five comparisons. It throws
                // a general Exception rather than ArgumentException, unlike the date format and
                // data type mappings.
                default:
                    throw new Exception("Could not convert from " + typeof(CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.ModelValidationOperation).FullName + " to " + typeof(rt.ModelValidationOperation).FullName + ". Input value not recognized: " + input.ToString());
            }
        }

        /// <summary>
        /// Undefined is an explicitly mapped value, so an unset day and month order is passed on to
        /// the server rather than rejected.
        /// </summary>
        public static rt.DefaultDayMonthOrder Convert(this CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration.DefaultDayMonthOrder src)
        {
            switch (src)
            {
                case ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration.DefaultDayMonthOrder.Undefined:
                    return rt.DefaultDayMonthOrder.Undefined;
                case ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration.DefaultDayMonthOrder.DayBeforeMonth:
                    return rt.DefaultDayMonthOrder.DayBeforeMonth;
                case ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration.DefaultDayMonthOrder.MonthBeforeDay:
                    return rt.DefaultDayMonthOrder.MonthBeforeDay;
                // This case is reached only by values outside the three named cases, such as a
                // cast integer, and throws ArgumentException naming that value.
                default:
                    throw new ArgumentException(src.ToString() + " is an invalid value.");
            }
        }

        /// <summary>
        /// Only Balanced, Precision and Recall are accepted as strategies. Any other value, including a cast integer
        /// outside the enum, throws ArgumentException.
        /// </summary>
        public static rt.OptimizationStrategy Convert(this CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration.OptimizationStrategy src)
        {
            switch (src)
            {
                case ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration.OptimizationStrategy.Balanced:
                    return rt.OptimizationStrategy.Balanced;
                case ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration.OptimizationStrategy.Precision:
                    return rt.OptimizationStrategy.Precision;
                case ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration.OptimizationStrategy.Recall:
                    return rt.OptimizationStrategy.Recall;
                default:
                    throw new ArgumentException(src.ToString() + " is an invalid value.");
            }
        }

        /// <summary>
        /// Only Person and Organization are mapped. Any other content type throws and aborts conversion
        /// of the whole request.
        /// </summary>
        public static CyviRel.ServerBackends.Common.PropertyContentType Convert(this CyviRel.ServerBackends.Common.Model.PropertyContentType contentType)
        {
            switch (contentType)
            {
                case CyviRel.ServerBackends.Common.Model.PropertyContentType.Person:
                    return CyviRel.ServerBackends.Common.PropertyContentType.Person;
                case CyviRel.ServerBackends.Common.Model.PropertyContentType.Organization:
                    return CyviRel.ServerBackends.Common.PropertyContentType.Organization;
                default:
                    throw new System.ArgumentException(contentType.ToString() + " is an invalid value.");
            }
        }

        /// <summary>
        /// Maps the ten listed data types by name between the two model namespaces. This runs for
        /// every training property, so one unmapped type stops the whole request conversion.
        /// </summary>
        public static CyviRel.ServerBackends.Common.PropertyDataType Convert(this CyviRel.ServerBackends.Common.Model.PropertyDataType dataType)
        {
            switch (dataType)
            {
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.Date:
                    return CyviRel.ServerBackends.Common.PropertyDataType.Date;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.Timestamp:
                    return CyviRel.ServerBackends.Common.PropertyDataType.Timestamp;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.Integer:
                    return CyviRel.ServerBackends.Common.PropertyDataType.Integer;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.MultiSelectLookup:
                    return CyviRel.ServerBackends.Common.PropertyDataType.MultiSelectLookup;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.MultiLineText:
                    return CyviRel.ServerBackends.Common.PropertyDataType.MultiLineText;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.Floating:
                    return CyviRel.ServerBackends.Common.PropertyDataType.Floating;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.Text:
                    return CyviRel.ServerBackends.Common.PropertyDataType.Text;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.Time:
                    return CyviRel.ServerBackends.Common.PropertyDataType.Time;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.Boolean:
                    return CyviRel.ServerBackends.Common.PropertyDataType.Boolean;
                case CyviRel.ServerBackends.Common.Model.PropertyDataType.Lookup:
                    return CyviRel.ServerBackends.Common.PropertyDataType.Lookup;
                // This case is reached by any data type outside the ten mapped ones, and it throws
                // ArgumentException with the value's name.
                default:
                    throw new System.ArgumentException(dataType.ToString() + " is an invalid value.");
            }
        }

    }
}
