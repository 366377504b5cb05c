/*
 * Translates between the gRPC message and enum types of the metadata predictor service and the
 * client's own model and classifier types, in both directions. The sequence mappers for model
 * statuses and pattern validations convert each element field by field. They route every status
 * enum through the matching Convert overload, so an unknown enum value surfaces as an
 * ArgumentException only when the returned sequence is enumerated. DateTime values are turned to
 * UTC before becoming protobuf Timestamps and come back as UTC DateTimes. Every method is static
 * and keeps no state, so calls can be made in any order.
 */
using CyviRel.ServerBackends.ClassifierClient;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using CyviRel.ServerBackends.MetadataPredictor.Grpc;
using PropertyDataType = CyviRel.ServerBackends.Common.PropertyDataType;
using PropertyContentType = CyviRel.ServerBackends.Common.PropertyContentType;
using StatusType = CyviRel.ServerBackends.MetadataPredictor.Client.StatusType;
using ValidationStatusType = CyviRel.ServerBackends.MetadataPredictor.Client.ValidationStatusType;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Utils
{
    /// <summary>
    /// Custom C# conversion extension methods. Some of them are required due to inability to have a
    /// shared protocol buffers description. 
    /// </summary>
    public static class ConversionExtensions
    {
        /// <summary>
        /// Builds the client identifier from the four gRPC fields in the order language, property,
        /// class, class property. The class property id is the one field given a fallback: when the
        /// message leaves it unset, 100 is passed instead, so a null never reaches the
        /// Model.ModelIdentifier constructor. ModelStatusExtensions.GetAsModelIdentifier builds the
        /// same type from a ModelStatus without such a substitute.
        /// </summary>
        public static Model.ModelIdentifier ToModelIdentifier(this Grpc.ModelIdentifier modelIdentifier) =>
            new Model.ModelIdentifier(
                modelIdentifier.LanguageId,
                modelIdentifier.PropertyId,
                modelIdentifier.ClassId,
                modelIdentifier.ClassPropertyId ?? 100);

        /// <summary>
        /// Maps client model statuses to gRPC status entries for a GetStatus reply, and a null
        /// source yields null rather than an empty sequence. Select is lazy, so nothing is
        /// converted until the caller enumerates, and each enumeration builds new messages. An
        /// unmapped Status throws from Convert at that point rather than here. The two dates pass
        /// through ToUniversalTime first because Timestamp.FromDateTime rejects DateTime values
        /// whose Kind is not Utc. A Local 10:00 in a UTC+2 zone becomes 08:00Z, and an Unspecified
        /// value is treated as local.
        /// </summary>
        public static IEnumerable<GetStatusReply.Types.ModelStatus>? ToModelStatus(this IEnumerable<Model.ModelStatus>? modelStatuses) =>
            modelStatuses?.Select(x =>
                new GetStatusReply.Types.ModelStatus
                {
                    Accuracy = x.Accuracy,
                    AreaUnderPrecisionRecallCurve = x.AreaUnderPrecisionRecallCurve,
                    AreaUnderRocCurve = x.AreaUnderRocCurve,
                    ClassPropertyId = x.ClassPropertyId,
                    ClassId = x.ClassId,
                    DocumentCount = x.DocumentCount,
                    Entropy = x.Entropy,
                    F1Score = x.F1Score,
                    LanguageId = x.LanguageId,
                    LastModified = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(x.LastModified.ToUniversalTime()),
                    LastTrained = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(x.LastTrained.ToUniversalTime()),
                    LogLoss = x.LogLoss,
                    LogLossReduction = x.LogLossReduction,
                    Mappability = x.Mappability,
                    NegativeInstanceCount = x.NegativeInstanceCount,
                    NegativePrecision = x.NegativePrecision,
                    NegativeRecall = x.NegativeRecall,
                    PositiveInstanceCount = x.PositiveInstanceCount,
                    PositivePrecision = x.PositivePrecision,
                    PositiveRecall = x.PositiveRecall,
                    PropertyId = x.PropertyId,
                    SingleInstanceRatio = x.SingleInstanceRatio,
                    Status = Convert(x.Status),
                    TrainingTimeMillis = x.TrainingTimeMillis,
                    PositionInQueue = x.PositionInQueue
                });

        /// <summary>
        /// Reverse of the overload above, chosen by the element type of the source.
        /// Timestamp.ToDateTime returns DateTime values of Kind Utc, so a round trip keeps the
        /// instant but not the original Kind: the Local 10:00 example comes back as 08:00 Utc. Each
        /// element must have LastModified and LastTrained set, since they are read without a null
        /// check and a missing one throws while the sequence is enumerated. Null input again gives
        /// null.
        /// </summary>
        public static IEnumerable<Model.ModelStatus>? ToModelStatus(this IEnumerable<GetStatusReply.Types.ModelStatus>? modelStatuses) =>
            modelStatuses?.Select(x => 
                new Model.ModelStatus
                {
                    Accuracy = x.Accuracy,
                    AreaUnderPrecisionRecallCurve = x.AreaUnderPrecisionRecallCurve,
                    AreaUnderRocCurve = x.AreaUnderRocCurve,
                    ClassPropertyId = x.ClassPropertyId,
                    ClassId = x.ClassId,
                    DocumentCount = x.DocumentCount,
                    Entropy = x.Entropy,
                    F1Score = x.F1Score,
                    LanguageId = x.LanguageId,
                    LastModified = x.LastModified.ToDateTime(),
                    LastTrained = x.LastTrained.ToDateTime(),
                    LogLoss = x.LogLoss,
                    LogLossReduction = x.LogLossReduction,
                    Mappability = x.Mappability,
                    NegativeInstanceCount = x.NegativeInstanceCount,
                    NegativePrecision = x.NegativePrecision,
                    NegativeRecall = x.NegativeRecall,
                    PositiveInstanceCount = x.PositiveInstanceCount,
                    PositivePrecision = x.PositivePrecision,
                    PositiveRecall = x.PositiveRecall,
                    PropertyId = x.PropertyId,
                    SingleInstanceRatio = x.SingleInstanceRatio,
                    Status = Convert(x.Status),
                    TrainingTimeMillis = x.TrainingTimeMillis,
                    PositionInQueue = x.PositionInQueue
                });

        /// <summary>
        /// Maps client pattern validation results to gRPC entries with the same lazy, null-passing
        /// Select as the model status mapper. LastValidated gets the same UTC conversion.
        /// ValidationStatus goes through the Convert overload for ValidationStatusType, which
        /// throws for any value outside its seven arms during enumeration.
        /// </summary>
        public static IEnumerable<GetStatusReply.Types.PatternValidation>? ToPatternStatus(this IEnumerable<Model.PatternValidation>? patternStatuses) =>
            patternStatuses?.Select(x =>
                new GetStatusReply.Types.PatternValidation
                {
                    ClassPropertyId = x.ClassPropertyId,
                    ClassId = x.ClassId,
                    ContentCoverageRate = x.ContentCoverageRate,
                    FilesContainingExcessiveMatches = x.FilesContainingExcessiveMatches,
                    FilesContainingMatches = x.FilesContainingMatches,
                    FilesValidated = x.FilesValidated,
                    LanguageId = x.LanguageId,
                    LastValidated = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(x.LastValidated.ToUniversalTime()),
                    Matches = x.Matches,
                    MaxMatchLength = x.MaxMatchLength,
                    MeanMatchLength = x.MeanMatchLength,
                    MedianMatchLength = x.MedianMatchLength,
                    MinMatchLength = x.MinMatchLength,
                    Pattern = x.Pattern,
                    ValidationStatus = Convert(x.ValidationStatus)
                });

        /// <summary>
        /// Reverse of the pattern mapper above. LastValidated comes back as a Utc DateTime and must
        /// be present in each element, because ToDateTime is called on it directly.
        /// </summary>
        public static IEnumerable<Model.PatternValidation>? ToPatternStatus(this IEnumerable<GetStatusReply.Types.PatternValidation>? patternStatuses) =>
            patternStatuses?.Select(x =>
                new Model.PatternValidation
                {
                    ClassPropertyId = x.ClassPropertyId,
                    ClassId = x.ClassId,
                    ContentCoverageRate = x.ContentCoverageRate,
                    FilesContainingExcessiveMatches = x.FilesContainingExcessiveMatches,
                    FilesContainingMatches = x.FilesContainingMatches,
                    FilesValidated = x.FilesValidated,
                    LanguageId = x.LanguageId,
                    LastValidated = x.LastValidated.ToDateTime(),
                    Matches = x.Matches,
                    MaxMatchLength = x.MaxMatchLength,
                    MeanMatchLength = x.MeanMatchLength,
                    MedianMatchLength = x.MedianMatchLength,
                    MinMatchLength = x.MinMatchLength,
                    Pattern = x.Pattern,
                    ValidationStatus = Convert(x.ValidationStatus)
                });

        /// <summary>
        /// Maps the configure request's day-month order to the configuration enum. Undefined has
        /// its own arm, so it passes through as Undefined rather than failing. Only values that
        /// match none of the three named members, such as an integer cast to the enum, reach the
        /// throw.
        /// </summary>
        public static MetadataPredictorConfiguration.DefaultDayMonthOrder Convert(this ConfigureRequest.Types.DefaultDayMonthOrder src) =>
            src switch
            {
                ConfigureRequest.Types.DefaultDayMonthOrder.Undefined => MetadataPredictorConfiguration.DefaultDayMonthOrder.Undefined,
                ConfigureRequest.Types.DefaultDayMonthOrder.DayBeforeMonth => MetadataPredictorConfiguration.DefaultDayMonthOrder.DayBeforeMonth,
                ConfigureRequest.Types.DefaultDayMonthOrder.MonthBeforeDay => MetadataPredictorConfiguration.DefaultDayMonthOrder.MonthBeforeDay,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Maps the common property data type, named through the using alias at the top of the
        /// file, to its Common.Model counterpart by member name across ten arms. Text and
        /// MultiLineText are separate members on both sides, and a value with no arm here throws
        /// ArgumentException.
        /// </summary>
        public static Common.Model.PropertyDataType Convert(this PropertyDataType src) =>
            src switch
            {
                PropertyDataType.Boolean => Common.Model.PropertyDataType.Boolean,
                PropertyDataType.Date => Common.Model.PropertyDataType.Date,
                PropertyDataType.Floating => Common.Model.PropertyDataType.Floating,
                PropertyDataType.MultiLineText => Common.Model.PropertyDataType.MultiLineText,
                PropertyDataType.Integer => Common.Model.PropertyDataType.Integer,
                PropertyDataType.Lookup => Common.Model.PropertyDataType.Lookup,
                PropertyDataType.MultiSelectLookup => Common.Model.PropertyDataType.MultiSelectLookup,
                PropertyDataType.Timestamp => Common.Model.PropertyDataType.Timestamp,
                PropertyDataType.Text => Common.Model.PropertyDataType.Text,
                PropertyDataType.Time => Common.Model.PropertyDataType.Time,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Only Person and Organization are accepted. Every other value falls out of the switch to the
        /// throw below.
        /// </summary>
        public static Common.Model.PropertyContentType Convert(this PropertyContentType src)
        {
            switch (src)
            {
                case PropertyContentType.Person:
                    return Common.Model.PropertyContentType.Person;
                case PropertyContentType.Organization:
                    return Common.Model.PropertyContentType.Organization;
            }
            // The message uses the enum's ToString, so a named but unsupported member shows its
            // name. A value cast from an integer with no member, for example 42, reads as "42 is
            // an invalid value."
            throw new ArgumentException($"{src} is an invalid value.");
        }

        /// <summary>
        /// Maps the five comparison operators from the configure request to the client
        /// ModelValidationOperation by identical member names; any other value throws an
        /// ArgumentException naming it.
        /// </summary>
        public static ModelValidationOperation Convert(this ConfigureRequest.Types.ModelValidationOperation src) =>
            src switch
            {
                ConfigureRequest.Types.ModelValidationOperation.Equal => ModelValidationOperation.Equal,
                ConfigureRequest.Types.ModelValidationOperation.GreaterThan => ModelValidationOperation.GreaterThan,
                ConfigureRequest.Types.ModelValidationOperation.GreaterThanOrEqual => ModelValidationOperation.GreaterThanOrEqual,
                ConfigureRequest.Types.ModelValidationOperation.LessThan => ModelValidationOperation.LessThan,
                ConfigureRequest.Types.ModelValidationOperation.LessThanOrEqual => ModelValidationOperation.LessThanOrEqual,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Maps the eleven metrics a configure request can name to ModelValidationMetric, one arm
        /// per name. A metric value that gains no arm here falls to the default and throws
        /// ArgumentException instead of being passed on.
        /// </summary>
        public static ModelValidationMetric Convert(this ConfigureRequest.Types.ModelValidationMetric src) =>
            src switch
            {
                ConfigureRequest.Types.ModelValidationMetric.Accuracy => ModelValidationMetric.Accuracy,
                ConfigureRequest.Types.ModelValidationMetric.AreaUnderPrecisionRecallCurve => ModelValidationMetric.AreaUnderPrecisionRecallCurve,
                ConfigureRequest.Types.ModelValidationMetric.AreaUnderRocCurve => ModelValidationMetric.AreaUnderRocCurve,
                ConfigureRequest.Types.ModelValidationMetric.Entropy => ModelValidationMetric.Entropy,
                ConfigureRequest.Types.ModelValidationMetric.F1Score => ModelValidationMetric.F1Score,
                ConfigureRequest.Types.ModelValidationMetric.LogLoss => ModelValidationMetric.LogLoss,
                ConfigureRequest.Types.ModelValidationMetric.LogLossReduction => ModelValidationMetric.LogLossReduction,
                ConfigureRequest.Types.ModelValidationMetric.NegativePrecision => ModelValidationMetric.NegativePrecision,
                ConfigureRequest.Types.ModelValidationMetric.NegativeRecall => ModelValidationMetric.NegativeRecall,
                ConfigureRequest.Types.ModelValidationMetric.PositivePrecision => ModelValidationMetric.PositivePrecision,
                ConfigureRequest.Types.ModelValidationMetric.PositiveRecall => ModelValidationMetric.PositiveRecall,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Maps the client training status to the gRPC status used in GetStatus replies. It is the
        /// overload the client-to-gRPC ToModelStatus calls for each element. The seven members map
        /// by name; anything else throws ArgumentException, which the caller sees while enumerating
        /// that sequence.
        /// </summary>
        public static GetStatusReply.Types.StatusType Convert(this StatusType src) =>
            src switch
            {
                StatusType.Error => GetStatusReply.Types.StatusType.Error,
                StatusType.Invalid => GetStatusReply.Types.StatusType.Invalid,
                StatusType.NotEnoughSamples => GetStatusReply.Types.StatusType.NotEnoughSamples,
                StatusType.Queued => GetStatusReply.Types.StatusType.Queued,
                StatusType.Rule => GetStatusReply.Types.StatusType.Rule,
                StatusType.Success => GetStatusReply.Types.StatusType.Success,
                StatusType.Training => GetStatusReply.Types.StatusType.Training,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Inverse of the StatusType mapping above, used by the gRPC-to-client ToModelStatus. The
        /// seven arms mirror it exactly, so a value converted one way converts back to the same
        /// member.
        /// </summary>
        public static StatusType Convert(this GetStatusReply.Types.StatusType src) =>
            src switch
            {
                GetStatusReply.Types.StatusType.Error => StatusType.Error,
                GetStatusReply.Types.StatusType.Invalid => StatusType.Invalid,
                GetStatusReply.Types.StatusType.NotEnoughSamples => StatusType.NotEnoughSamples,
                GetStatusReply.Types.StatusType.Queued => StatusType.Queued,
                GetStatusReply.Types.StatusType.Rule => StatusType.Rule,
                GetStatusReply.Types.StatusType.Success => StatusType.Success,
                GetStatusReply.Types.StatusType.Training => StatusType.Training,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Maps the client pattern validation status to the gRPC one for ToPatternStatus; the seven
        /// members map by name and any other value throws ArgumentException.
        /// </summary>
        public static GetStatusReply.Types.ValidationStatusType Convert(this ValidationStatusType src) =>
            src switch
            {
                ValidationStatusType.InvalidSyntax => GetStatusReply.Types.ValidationStatusType.InvalidSyntax,
                ValidationStatusType.MissingValueGroup => GetStatusReply.Types.ValidationStatusType.MissingValueGroup,
                ValidationStatusType.NotEnoughDataForValidation => GetStatusReply.Types.ValidationStatusType.NotEnoughDataForValidation,
                ValidationStatusType.NotValidated => GetStatusReply.Types.ValidationStatusType.NotValidated,
                ValidationStatusType.TooGeneric => GetStatusReply.Types.ValidationStatusType.TooGeneric,
                ValidationStatusType.TooSpecific => GetStatusReply.Types.ValidationStatusType.TooSpecific,
                ValidationStatusType.Valid => GetStatusReply.Types.ValidationStatusType.Valid,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Inverse of the mapping above with the same seven arms, used when reading pattern
        /// validations from a reply.
        /// </summary>
        public static ValidationStatusType Convert(this GetStatusReply.Types.ValidationStatusType src) =>
            src switch
            {
                GetStatusReply.Types.ValidationStatusType.InvalidSyntax => ValidationStatusType.InvalidSyntax,
                GetStatusReply.Types.ValidationStatusType.MissingValueGroup => ValidationStatusType.MissingValueGroup,
                GetStatusReply.Types.ValidationStatusType.NotEnoughDataForValidation => ValidationStatusType.NotEnoughDataForValidation,
                GetStatusReply.Types.ValidationStatusType.NotValidated => ValidationStatusType.NotValidated,
                GetStatusReply.Types.ValidationStatusType.TooGeneric => ValidationStatusType.TooGeneric,
                GetStatusReply.Types.ValidationStatusType.TooSpecific => ValidationStatusType.TooSpecific,
                GetStatusReply.Types.ValidationStatusType.Valid => ValidationStatusType.Valid,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Maps the classifier client's retrieval status to the gRPC enum, whose members carry a
        /// Classifier prefix and a slightly different spelling. CannotBeResolved becomes
        /// ClassifierCanNotBeResolved and NoModelAvailable becomes ClassifierNoModelAvailable. Any
        /// value outside these four throws ArgumentException.
        /// </summary>
        public static GetStatusReply.Types.ClassifierModelRetrievalStatus Convert(this ModelRetrievalStatus src) =>
            src switch
            {
                ModelRetrievalStatus.Error => GetStatusReply.Types.ClassifierModelRetrievalStatus.ClassifierError,
                ModelRetrievalStatus.CannotBeResolved => GetStatusReply.Types.ClassifierModelRetrievalStatus.ClassifierCanNotBeResolved,
                ModelRetrievalStatus.Success => GetStatusReply.Types.ClassifierModelRetrievalStatus.ClassifierSuccess,
                ModelRetrievalStatus.NoModelAvailable => GetStatusReply.Types.ClassifierModelRetrievalStatus.ClassifierNoModelAvailable,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Inverse of the retrieval status mapping above, stripping the prefix again; the four arms
        /// pair up one to one with it.
        /// </summary>
        public static ModelRetrievalStatus Convert(this GetStatusReply.Types.ClassifierModelRetrievalStatus src) =>
            src switch
            {
                GetStatusReply.Types.ClassifierModelRetrievalStatus.ClassifierError => ModelRetrievalStatus.Error,
                GetStatusReply.Types.ClassifierModelRetrievalStatus.ClassifierCanNotBeResolved => ModelRetrievalStatus.CannotBeResolved,
                GetStatusReply.Types.ClassifierModelRetrievalStatus.ClassifierSuccess => ModelRetrievalStatus.Success,
                GetStatusReply.Types.ClassifierModelRetrievalStatus.ClassifierNoModelAvailable => ModelRetrievalStatus.NoModelAvailable,
                _ => throw new ArgumentException($"{src} is an invalid value.")
            };

        /// <summary>
        /// Copies a classifier client model status, including one ClassReply per class, into the
        /// gRPC message. Unlike the enum mappers it does not throw on null input but returns an
        /// empty message, so callers get an object to place in the reply rather than null.
        /// </summary>
        public static GetStatusReply.Types.ClassifierModelStatus Convert(this ClassifierClient.ModelStatus modelStatus)
        {
            // A null status becomes a default message with its fields at their proto3 defaults and
            // no classes, not a null reference.
            if (modelStatus is null)
            {
                return new GetStatusReply.Types.ClassifierModelStatus();
            }

            // TrainingStarted is optional on both sides. A null value leaves the message field
            // unset, while a present value is made UTC first because Timestamp.FromDateTime
            // accepts only Utc Kind.
            GetStatusReply.Types.ClassifierModelStatus grpcModelStatus = new GetStatusReply.Types.ClassifierModelStatus
            {
                WasDeployed = modelStatus.WasDeployed,
                FMeasure = modelStatus.FMeasure,
                Precision = modelStatus.Precision,
                Recall = modelStatus.Recall,
                TruePositives = modelStatus.TruePositives,
                FalsePositives = modelStatus.FalsePositives,
                TrueNegatives = modelStatus.TrueNegatives,
                FalseNegatives = modelStatus.FalseNegatives,
                TrainingStarted = modelStatus.TrainingStarted == null ? null : Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(modelStatus.TrainingStarted.Value.ToUniversalTime())
            };

            // Classes on the gRPC message is a repeated field with no setter, so the per-class
            // entries are built one by one and added rather than assigned as a list. Their order
            // follows the source collection.
            foreach (ClassifierClient.ClassStatus status in modelStatus.Classes)
            {
                // ClassLabel on the client side is carried as Label on the wire; the seven metric
                // and count fields copy across unchanged.
                Grpc.ClassReply classReply = new Grpc.ClassReply
                {
                    Label = status.ClassLabel,
                    FMeasure = status.FMeasure,
                    Precision = status.Precision,
                    Recall = status.Recall,
                    TruePositives = status.TruePositives,
                    FalsePositives = status.FalsePositives,
                    TrueNegatives = status.TrueNegatives,
                    FalseNegatives = status.FalseNegatives
                };

                grpcModelStatus.Classes.Add(classReply);
            }

            return grpcModelStatus;
        }

        /// <summary>
        /// Reverse of Convert above, turning a gRPC classifier model status back into the
        /// classifier client type. It is named ToClassifierModelStatus rather than Convert, and a
        /// null message likewise yields a new empty client object.
        /// </summary>
        public static ClassifierClient.ModelStatus ToClassifierModelStatus(this GetStatusReply.Types.ClassifierModelStatus modelStatus)
        {
            if (modelStatus is null)
            {
                return new ClassifierClient.ModelStatus();
            }

            // An unset TrainingStarted maps to null through the null-conditional call. A set one
            // comes back as a Utc DateTime, so a status that went out with a Local start time
            // returns with the same instant in UTC.
            ClassifierClient.ModelStatus clientModelStatus = new ClassifierClient.ModelStatus
            {
                WasDeployed = modelStatus.WasDeployed,
                FMeasure = modelStatus.FMeasure,
                Precision = modelStatus.Precision,
                Recall = modelStatus.Recall,
                TruePositives = modelStatus.TruePositives,
                FalsePositives = modelStatus.FalsePositives,
                TrueNegatives = modelStatus.TrueNegatives,
                FalseNegatives = modelStatus.FalseNegatives,
                TrainingStarted = modelStatus.TrainingStarted?.ToDateTime()
            };

            // Each ClassReply becomes a ClassStatus with Label renamed back to ClassLabel,
            // appended in wire order to the Classes collection of the new client object.
            foreach (Grpc.ClassReply status in modelStatus.Classes)
            {
                ClassifierClient.ClassStatus classStatus = new ClassifierClient.ClassStatus
                {
                    ClassLabel = status.Label,
                    FMeasure = status.FMeasure,
                    Precision = status.Precision,
                    Recall = status.Recall,
                    TruePositives = status.TruePositives,
                    FalsePositives = status.FalsePositives,
                    TrueNegatives = status.TrueNegatives,
                    FalseNegatives = status.FalseNegatives
                };

                clientModelStatus.Classes.Add(classStatus);
            }

            return clientModelStatus;
        }
    }
}
