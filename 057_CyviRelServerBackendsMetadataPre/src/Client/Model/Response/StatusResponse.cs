using System.Collections.Generic;
using CyviRel.ServerBackends.ClassifierClient;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response
{
    /// <summary>
    /// A response containing detailed information about the metadata prediction service status.
    /// </summary>
    public class StatusResponse
    {
        /// <summary>
        /// The model status.
        /// </summary>
        /// <value>The model statuses.</value>
        public IEnumerable<ModelStatus> ModelStatuses { get; set; }

        /// <summary>
        /// The pattern statuses.
        /// </summary>
        /// <value>The pattern statuses.</value>
        public IEnumerable<PatternValidation> PatternStatuses { get; set; }

        /// <summary>
        /// The property IDS queued for indexing.
        /// </summary>
        /// <value>The properties queued for indexing.</value>
        public IEnumerable<int> PropertiesQueuedForIndexing { get; set; }

        /// <summary>
        /// The classifier model retrieval status.
        /// </summary>
        /// <value>The classifier model retrieval status.</value>
        public ModelRetrievalStatus ClassifierModelRetrievalStatus { get; set; }

        /// <summary>
        /// The classifier status.
        /// </summary>
        /// <value>The classifier status.</value>
        public ClassifierClient.ModelStatus ClassifierModelStatus { get; set; }
    }
}
