/*
 * Converts a client-side prediction response into the gRPC reply message. Each suggestion becomes
 * one reply suggestion, with its value wrapped in a typed value whose type tag and payload both
 * come from the suggestion's property data type. Each document's metrics then become one reply
 * metrics entry carrying that document's per-property metrics, in input order. Suggestions,
 * Metrics and every PropertyMetrics collection are enumerated directly, so they must be non-null;
 * empty collections simply produce empty repeated fields.
 */
using System.Linq;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using CyviRel.ServerBackends.MetadataPredictor.Grpc;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Utils
{
    /// <summary>
    /// Extension methods for prediction responses.
    /// </summary>
    public static class PredictionResponseExtensions
    {
        /// <summary>
        /// Converts a <see cref="PredictionResponse"/> to a <see cref="PredictReply"/> object.
        /// </summary>
        /// <param name="response">The response to convert.</param>
        /// <returns>The <see cref="PredictReply"/> object.</returns>
        public static PredictReply ToPredictReply(this PredictionResponse response)
        {
            var grpcResponse = new PredictReply();
            // Suggestions keep the enumeration order of the response, one reply entry per input
            // suggestion.
            grpcResponse.Suggestions.AddRange(
                response.Suggestions.Select(
                    x => new PredictReply.Types.PropertyValueSuggestion
                    {
                        Confidence = x.Confidence,
                        PropertyValue = new global::CyviRel.Grpc.PropertyValue
                        {
                            PropertyDef = x.PropertyDef,
                            Value = new global::CyviRel.Grpc.TypedValue
                            {
                                // Type and Data are both derived from the same PropertyDataType,
                                // so the type tag and the union payload stay consistent; Value is
                                // passed as object so the data type chooses how it is packed.
                                Type = GrpcUtil.MapPropertyDataType(x.PropertyDataType),
                                Data = x.PropertyDataType.GetTypedValueUnion((object)x.Value)
                            }
                        }
                    }
                 )
            );
            foreach (var docMetrics in response.Metrics)
            {
                // The per-property metrics for this document are gathered first and attached to
                // the new message after it is built.
                var propertyMetrics =
                    new System.Collections.Generic.List<PredictReply.Types.PropertyPredictionMetrics>();
                propertyMetrics.AddRange(
                    docMetrics.PropertyMetrics.Select(
                        x => new PredictReply.Types.PropertyPredictionMetrics
                        {
                            CandidateCount = x.CandidateCount,
                            CandidateGenerationTime = x.CandidateGenerationTime,
                            FeatureIdentificationTime = x.FeatureIdentificationTime,
                            FeatureVectorizationTime = x.FeatureVectorizationTime,
                            PredictionTime = x.PredictionTime,
                            PropertyId = x.PropertyId
                        }
                    )
                );

                var metrics = new PredictReply.Types.PredictionMetrics
                {
                    EntityExtractionTime = docMetrics.EntityExtractionTime,
                    FileId = docMetrics.FileId,
                    MatchingTime = docMetrics.MatchingTime,
                    PreProcessingTime = docMetrics.PreProcessingTime,
                    TotalTime = docMetrics.TotalTime
                };
                metrics.PropertyMetrics.AddRange(propertyMetrics);
                // One metrics entry is appended per input document, so with two documents the
                // reply holds two entries in the same order.
                grpcResponse.Metrics.Add(metrics);
            }

            return grpcResponse;
        }

    }
}
