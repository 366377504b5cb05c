using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model.Request
{
    /// <summary>
    /// A request containing the object data that will be used as the basis for prediction.
    /// </summary>
    public class PredictionRequest
    {
        /// <summary>
        /// The vault object to generate predictions for.
        /// </summary>
        [Required]
        public VaultObject VaultObject { get; set; }

        /// <summary>
        /// The property def IDs of properties that should be predicted.
        /// </summary>
        [Required]
        [MinLength(1)]
        public IEnumerable<int> PropertyDefIds { get; set; }
    }
}
