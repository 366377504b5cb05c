/*
 * Converts model training status between the gRPC StatusReply message and the local ModelStatus,
 * field for field in both directions. Each class entry is rebuilt on the other side, including its
 * per-language document counts, and the training start time is translated between a protobuf
 * Timestamp and a nullable DateTime. ToModelStatus is an extension method on the reply, while
 * FromModelStatus is called as a plain static method.
 */
using System.Collections.Generic;
namespace CyviRel.ServerBackends.ClassifierClient
{
    /// <summary>
    /// Maps between Google Protobuf requests and real request objects.
    /// </summary>
    public static class StatusReplyExtensions
    {
        /// <summary>
        /// Conversion from grpc reply to model status.
        /// </summary>
        /// <param name="status">The status object (response from server).</param>
        /// <returns>Local status model.</returns>
        public static ModelStatus ToModelStatus( this StatusReply status )
        {
            // A reply with no TrainingStarted leaves the local value null; a set Timestamp
            // converts to a UTC DateTime.
            var result =
                new ModelStatus()
                {
                    WasDeployed = status.WasDeployed,
                    FMeasure = status.FMeasure,
                    Precision = status.Precision,
                    Recall = status.Recall,
                    TruePositives = status.TruePositives,
                    FalsePositives = status.FalsePositives,
                    TrueNegatives = status.TrueNegatives,
                    FalseNegatives = status.FalseNegatives,
                    TrainingDurationMs = status.TrainingDurationMs,
                    TrainingStarted = status.TrainingStarted?.ToDateTime(),
                    PropertyId = status.PropertyId,
                    LanguageId = status.LanguageId
                };

            foreach( var cls in status.Classes )
            {
                // Each class gets its own new dictionary, filled from the reply's map below, so
                // the result shares no collection with the message.
                var clsModel = new ClassStatus()
                {
                    ClassLabel = cls.Label,
                    FMeasure = cls.FMeasure,
                    Precision = cls.Precision,
                    Recall = cls.Recall,
                    TruePositives = cls.TruePositives,
                    FalsePositives = cls.FalsePositives,
                    TrueNegatives = cls.TrueNegatives,
                    FalseNegatives = cls.FalseNegatives,
                    IsJunk = cls.IsJunk,
                    DocumentCountsByLanguage = new Dictionary<string, int>()
                };


                foreach( var documentCountByLanguage in cls.DocumentCountsByLanguage )
                {
                    clsModel.DocumentCountsByLanguage.Add( documentCountByLanguage.Key, documentCountByLanguage.Value );
                }

                // Classes keep the order they have in the reply.
                result.Classes.Add( clsModel );
            }

            return result;
        }

        /// <summary>
        /// Maps between ModelStatus and the protobuf response.
        /// </summary>
        /// <param name="modelStatus">The model status.</param>
        /// <returns>The response object.</returns>
        public static StatusReply FromModelStatus( ModelStatus modelStatus )
        {
            // A null status maps to a default reply instead of throwing.
            if( null == modelStatus )
                return new StatusReply();

            // The start time is converted to UTC first because Timestamp.FromDateTime accepts only
            // UTC values; ToUniversalTime treats a local or unspecified DateTime as local time. A
            // null start leaves the message field unset.
            var result =
                new StatusReply()
                {
                    WasDeployed = modelStatus.WasDeployed,
                    FMeasure = modelStatus.FMeasure,
                    Precision = modelStatus.Precision,
                    Recall = modelStatus.Recall,
                    TruePositives = modelStatus.TruePositives,
                    FalsePositives = modelStatus.FalsePositives,
                    TrueNegatives = modelStatus.TrueNegatives,
                    FalseNegatives = modelStatus.FalseNegatives,
                    TrainingStarted = ( null == modelStatus.TrainingStarted ) ?
                        null : Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime( modelStatus.TrainingStarted.Value.ToUniversalTime() ),
                    TrainingDurationMs = modelStatus.TrainingDurationMs,
                    LanguageId = modelStatus.LanguageId,
                    PropertyId = modelStatus.PropertyId
                };

            foreach( var cls in modelStatus.Classes )
            {
                var clsProto = new ClassReply()
                {
                    Label = cls.ClassLabel,
                    FMeasure = cls.FMeasure,
                    Precision = cls.Precision,
                    Recall = cls.Recall,
                    TruePositives = cls.TruePositives,
                    FalsePositives = cls.FalsePositives,
                    TrueNegatives = cls.TrueNegatives,
                    FalseNegatives = cls.FalseNegatives,
                    IsJunk = cls.IsJunk
                };

                // Counts are copied entry by entry because the message exposes its map field only
                // through a getter.
                foreach( var documentCountByLanguage in cls.DocumentCountsByLanguage )
                {
                    clsProto.DocumentCountsByLanguage.Add( documentCountByLanguage.Key, documentCountByLanguage.Value );
                }

                // Classes keep the order they have in ModelStatus.
                result.Classes.Add( clsProto );
            }

            return result;
        }
    }


}
