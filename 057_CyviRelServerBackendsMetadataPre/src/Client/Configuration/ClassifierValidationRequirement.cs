using System.ComponentModel.DataAnnotations;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Configuration
{
    /// <summary>
    /// Individual validation criteria for a trained classifier model.
    /// </summary>
    /// <seealso cref="ClassifierConfiguration.ValidationRequirements" />
    public class ClassifierValidationRequirement
    {
        /// <summary>
        /// The metric to validate.
        /// </summary>
        [Required]
        public ModelValidationMetric Metric { get; set; }

        /// <summary>
        /// Validation comparison operation.
        /// </summary>
        [Required]
        public ModelValidationOperation Operation { get; set; }

        /// <summary>
        /// The value to compare with. Should be a number between 0 to 1 (or 0% to 100%).
        /// </summary>
        [Required]
        public double Value { get; set; }

        /// <summary>
        /// Tolerance for validation, i.e. the overflow allowed in floating-point comparisons.
        /// </summary>
        [Required]
        public double Tolerance { get; set; } = 0.000001;

        /// <summary>
        /// Returns a <see cref="string"/> that represents the current <see cref="ClassifierValidationRequirement"/> object.
        /// </summary>
        /// <returns>A <see cref="string"/> object that represents the current object.</returns>
        public override string ToString()
        {
            // The values are printed using the current culture, so the decimal separator can vary
            // between machines.
            return $"Metric={Metric}, " +
                   $"Operation={Operation}, " +
                   $"Value={Value}, " +
                   $"Tolerance={Tolerance}";
        }
    }
}
