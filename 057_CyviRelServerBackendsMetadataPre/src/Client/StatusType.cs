using System.ComponentModel.DataAnnotations;

namespace CyviRel.ServerBackends.MetadataPredictor.Client
{
    /// <summary>
    /// Defines training status type.
    /// </summary>
    public enum StatusType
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
        /// Training is still in progress.
        /// </summary>
        Training,
        /// <summary>
        /// There were insufficient number of samples.
        /// </summary>
        [Display(Name = "There were not enough samples to create a model. There must be at least 20 occurrences of both the positive and the negative value combinations. Please add training records and reschedule model training.")]
        NotEnoughSamples,
        /// <summary>
        /// Invalid model parameters.
        /// </summary>
        [Display(Name = "Invalid model parameters.")]
        Invalid,
        /// <summary>
        /// Not a training result, but represents status for rules.
        /// </summary>
        [Display(Name = "Rule.")]
        Rule,
        /// <summary>
        /// Training is queued.
        /// </summary>
        Queued
    }
}
