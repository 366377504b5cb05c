using System.Collections.Generic;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response
{
    /// <summary>
    /// The response returned from prediction.
    /// </summary>
    public class PredictionResponse
    {
        /// <summary>
        /// The suggestions for those properties that could be predicted.
        /// </summary>
        /// <value>The suggestions.</value>
        public IEnumerable<PropertyValueSuggestion> Suggestions { get; set; }

        /// <summary>
        /// Prediction metrics per every predicted document.
        /// </summary>
        /// <value>The metrics.</value>
        public IEnumerable<PredictionMetrics> Metrics { get; set; }
    }
}
