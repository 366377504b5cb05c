using SolviVio.Configuration;
using static SolviVio.Configuration.SecurityAttribute;
using System.Runtime.Serialization;

namespace CyviRel.SmartMetadata.Configuration
{
    /// <summary>
    /// Defines constraints by which a classifier should be accepted
    /// </summary>
    [DataContract]
    [PreviewableTextEditor(NameMember = "metric")]
    public class ClassifierValidationRequirement
    {
        /// <summary>
        /// Metric by which to validate
        /// </summary>
        [DataMember(Name = "metric")]
        [JsonConfEditor(Label = "Metric", HelpText = "The metric to validate.", Hidden = false, IsRequired = true)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public ModelValidationMetric Metric { get; set; }

        /// <summary>
        /// Operation used for validation
        /// <seealso cref="ModelValidationOperation"/>
        /// </summary>
        [DataMember(Name = "operation")]
        [JsonConfEditor(Label = "Operation", HelpText = "The operation to use for validation.", Hidden = false, IsRequired = true)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public ModelValidationOperation Operation { get; set; }

        /// <summary>
        /// Value to be evaluated along with the operation and metric
        /// </summary>
        [DataMember(Name = "value")]
        [JsonConfFloatEditor(Label = "Value", HelpText = "The value to validate against.", Hidden = false, IsRequired = true)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public double Value { get; set; }

        /// <summary>
        /// When the operation is something like <see cref="ModelValidationOperation.METRIC_EQUALS" />, <see cref="ModelValidationOperation.METRIC_GREATER_OR_EQUAL" />, or <see cref="ModelValidationOperation.METRIC_LESS_OR_EQUAL" />, 
        /// allows inconsequential numeric differences between <see cref="Metric" /> and <see cref="Value" /> to be ignored. 
        /// </summary>
        [DataMember(Name = "tolerance")]
        [JsonConfFloatEditor(Label = "Tolerance", HelpText = "The allowed tolerance when performing equals operations.", Hidden = false, DefaultValue = 1e-06, Max = 0.1)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public double Tolerance { get; set; } = 1e-06;
    }
}
