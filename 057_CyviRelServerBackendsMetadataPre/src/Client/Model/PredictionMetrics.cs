using System.Collections.Generic;
using CyviRel.ServerBackends.Common.Utils;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model
{
    /// <summary>
    /// Metrics on the properties that were predicted, and the overall time spent in prediction.
    /// </summary>
    public class PredictionMetrics
    {
        /// <summary>
        /// The file ID.
        /// </summary>
        /// <value>The file ID.</value>
        public int FileId { get; set; }

        /// <summary>
        /// The total time.
        /// </summary>
        /// <value>The total time.</value>
        public long TotalTime { get; set; }

        /// <summary>
        /// The pre-processing time.
        /// </summary>
        /// <value>The pre-processing time.</value>
        public long PreProcessingTime { get; set; }

        /// <summary>
        /// The entity extraction time.
        /// </summary>
        /// <value>The entity extraction time.</value>
        public long EntityExtractionTime { get; set; }

        /// <summary>
        /// The matching time.
        /// </summary>
        /// <value>The matching time.</value>
        public long MatchingTime { get; set; }

        /// <summary>
        /// The metrics related to individual properties.
        /// </summary>
        /// <value>The property metrics.</value>
        public IEnumerable<PropertyPredictionMetrics> PropertyMetrics { get; set; }

        /// <summary>
        /// Returns a <see cref="string"/> that represents the current <see cref="PredictionMetrics"/>.
        /// </summary>
        /// <returns>A <see cref="string"/> that represents the current <see cref="PredictionMetrics"/>.</returns>
        public override string ToString()
        {
            // Calls the extension ToCommaSeparatedString on PropertyMetrics. The helper's handling
            // of null is not shown here, so a null list depends on it. Each entry is rendered with
            // PropertyPredictionMetrics.ToString.
            return $"FileId={FileId}, " +
                   $"TotalTime={TotalTime}, " +
                   $"PreProcessingTime={PreProcessingTime}, " +
                   $"EntityExtractionTime={EntityExtractionTime}, " +
                   $"MatchingTime={MatchingTime}, " +
                   $"PropertyMetrics={PropertyMetrics.ToCommaSeparatedString()}";
        }
    }
}
