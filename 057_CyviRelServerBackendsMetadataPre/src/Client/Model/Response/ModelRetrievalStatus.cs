using System.ComponentModel.DataAnnotations;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response
{
    /// <summary>
    /// Defines model retrieval status types.
    /// </summary>
    public enum ModelRetrievalStatus
    {
        /// <summary>
        /// Success.
        /// </summary>
        Success,
        /// <summary>
        /// An error occurred.
        /// </summary>
        Error,
        /// <summary>
        /// The specified model name or version cannot be resolved.
        /// </summary>
        [Display(Name = "The model cannot be resolved.")]
        CannotBeResolved,
        /// <summary>
        /// There is no model available for prediction; no models trained or all models failing validation.
        /// </summary>
        [Display(Name = "There is no model available for prediction.")]
        NoModelAvailable
    }
}
