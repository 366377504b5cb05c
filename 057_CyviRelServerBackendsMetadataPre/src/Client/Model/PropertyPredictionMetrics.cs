namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model
{
    /// <summary>
    /// Measurements on a specific property.
    /// </summary>
    public class PropertyPredictionMetrics
    {
        /// <summary>
        /// The property ID.
        /// </summary>
        /// <value>The property ID.</value>
        public int PropertyId { get; set; }

        /// <summary>
        /// The candidate count.
        /// </summary>
        /// <value>The candidate count.</value>
        public int CandidateCount { get; set; }

        /// <summary>
        /// The candidate generation time.
        /// </summary>
        /// <value>The candidate generation time.</value>
        public long CandidateGenerationTime { get; set; }

        /// <summary>
        /// The feature identification time.
        /// </summary>
        /// <value>The feature identification time.</value>
        public long FeatureIdentificationTime { get; set; }

        /// <summary>
        /// The feature vectorization time.
        /// </summary>
        /// <value>The feature vectorization time.</value>
        public long FeatureVectorizationTime { get; set; }

        /// <summary>
        /// The prediction time.
        /// </summary>
        /// <value>The prediction time.</value>
        public long PredictionTime { get; set; }

        /// <summary>
        /// Returns a <see cref="string"/> that represents the current <see cref="PropertyPredictionMetrics"/>.
        /// </summary>
        /// <returns>A <see cref="string"/> that represents the current <see cref="PropertyPredictionMetrics"/>.</returns>
        public override string ToString()
        {

            // Times are printed raw with no unit, in the same unit the producer filled in. Keep
            // the field order in line with the other fields if logs are parsed.
            return $"PropertyId={PropertyId}, " +
                   $"CandidateCount={CandidateCount}, " +
                   $"CandidateGenerationTime={CandidateGenerationTime}, " +
                   $"FeatureIdentificationTime={FeatureIdentificationTime}, " +
                   $"FeatureVectorizationTime={FeatureVectorizationTime}, " +
                   $"PredictionTime={PredictionTime}";
        }
    }
}
