using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CyviRel.ServerBackends.Common.Utils;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Configuration
{
    /// <summary>
    /// Configuration for the task-based classifier.
    /// </summary>
    public class ClassifierConfiguration : IValidatableObject
    {
        /// <summary>
        /// The number of cross-validation folds. Defaults to 3 if not set by client.
        /// </summary>
        [Range(2, 10)]
        public int? CrossValidationFolds { get; set; }

        /// <summary>
        /// Create a separate model for each language (if supported by the implementation).
        /// Defaults to false if not set by client.
        /// </summary>
        public bool? CreateLanguageSpecificModels { get; set; }

        /// <summary>
        /// Minimum ratio of documents with one or more candidate matches. Defaults to 0.5 if not set by client.
        /// </summary>
        [Range(0.0, 1.0)]
        public double? MinimumMappabilityRatio { get; set; }

        /// <summary>
        /// Minimum number of documents required for training. Defaults to 1000 if not set by client.
        /// </summary>
        public int? MinimumTrainingDocuments { get; set; }

        /// <summary>
        /// Minimum number of training instances. Defaults to 100 if not set by client.
        /// </summary>
        public int? MinimumTrainingInstances { get; set; }

        /// <summary>
        /// Minimum number of positive training instances. Defaults to equal to cross-validation folds.
        /// </summary>
        public int? MinimumPositiveInstances { get; set; }

        /// <summary>
        /// Maximum number of documents used in training. Defaults to <see cref="int.MaxValue"/> if not set by client.
        /// </summary>
        public int? MaximumTrainingDocuments { get; set; }

        /// <summary>
        /// Maximum number of training instances. Defaults to 0, which means n = (positive + negative) * class size, if not set by client.
        /// </summary>
        public int? MaximumTrainingInstances { get; set; }

        /// <summary>
        /// Maximum number of positive training instances. No limits on a value if not set or set to value 0 by client.
        /// Defaults to 0.
        /// </summary>
        public int? MaximumPositiveInstances { get; set; }

        /// <summary>
        /// Maximum number of negative training instances. Defaults to 50000 if not set by client.
        /// </summary>
        public int? MaximumNegativeInstances { get; set; }

        /// <summary>
        /// Rate of positive to negative instances in rule-based pre-training. Defaults to 10 (one positive for ten negatives) if not set by client.
        /// </summary>
        public int? RuleBasedPositiveNegativeRate { get; set; }

        /// <summary>
        /// Force the minimum of one positive training instance for each document in the training set. Defaults to false if not set by client.
        /// </summary>
        public bool? RequirePositiveInstancePerDocument { get; set; }

        /// <summary>
        /// Force the minimum of one negative training instance for each document in the training set. Defaults to false if not set by client.
        /// </summary>
        public bool? RequireNegativeInstancePerDocument { get; set; }

        /// <summary>
        /// A list of validation requirements for a trained classifier model. Defaults to null, i.e. all created models are directly taken into use if not set by client.
        /// </summary>
        public List<ClassifierValidationRequirement> ValidationRequirements { get; set; }

        /// <summary>
        /// Validates the current object.
        /// </summary>
        /// <param name="validationContext">Validation context.</param>
        /// <returns>
        /// The validation check results.
        /// </returns>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Comparisons with a null nullable int are false in C#, so an unset value passes every
            // check in this method and the server-side default applies instead.
            if (CrossValidationFolds < 2)
            {
                yield return new ValidationResult(
                    "Must have at least 2 cross-validation folds",
                    new[] { nameof(CrossValidationFolds) } );
            }

            // This repeats the [Range(2, 10)] attribute, so the message is still produced when
            // only IValidatableObject is evaluated.
            if (CrossValidationFolds > 10)
            {
                yield return new ValidationResult(
                    "Must have no more than 10 cross-validation folds",
                    new[] { nameof(CrossValidationFolds) } );
            }

            if (MinimumTrainingDocuments < 1)
            {
                yield return new ValidationResult(
                    "Minimum number of documents must be >= 1",
                    new[] { nameof(MinimumTrainingDocuments) } );
            }
            if (MinimumTrainingInstances < 2)
            {
                yield return new ValidationResult(
                    "Minimum number of training instances must be >= 2",
                    new[] { nameof(MinimumTrainingInstances) } );
            }
            // For example, 5 folds need at least 10 training instances, two per fold. If either
            // value is null the check is skipped.
            if (MinimumTrainingInstances < CrossValidationFolds * 2)
            {
                yield return new ValidationResult(
                    "Minimum number of training instances must be >= two times the number of cross-validation folds",
                    new[] { nameof(MinimumTrainingInstances), nameof(CrossValidationFolds) } );
            }

            if (MinimumPositiveInstances < 1)
            {
                yield return new ValidationResult(
                    "Minimum number of positive training instances must be >= 1",
                    new[] { nameof(MinimumPositiveInstances) } );
            }
            // Each fold needs at least one positive instance. With 4 folds and
            // MinimumPositiveInstances 3, this fails.
            if (MinimumPositiveInstances < CrossValidationFolds)
            {
                yield return new ValidationResult(
                    "Minimum number of positive training instances must be >= the number of cross-validation folds",
                    new[] { nameof(MinimumPositiveInstances), nameof(CrossValidationFolds) } );
            }

            // A maximum of 0 or less means no limit, so only a positive maximum is compared with
            // the minimum.
            if (MaximumTrainingDocuments > 0 && MaximumTrainingDocuments < MinimumTrainingDocuments)
            {
                yield return new ValidationResult(
                    "Maximum number of documents must be >= minimum number of documents",
                    new[] { nameof(MinimumTrainingDocuments), nameof(MaximumTrainingDocuments) } );
            }

            if (MaximumTrainingInstances > 0 && MaximumTrainingInstances < MinimumTrainingInstances)
            {
                yield return new ValidationResult(
                    "Maximum number of training instances must be >= minimum number of training instances",
                    new[] { nameof(MinimumTrainingInstances), nameof(MaximumTrainingInstances) } );
            }

            // MaximumPositiveInstances 0 means unlimited, as the property doc states, so only
            // positive values are compared.
            if (MaximumPositiveInstances > 0 &&
                MaximumPositiveInstances < MinimumPositiveInstances)
            {
                yield return new ValidationResult(
                    "Maximum number of positive training instances must be >= minimum number " +
                    "of positive training instances",
                    new[] { nameof(MinimumPositiveInstances), nameof(MaximumPositiveInstances) } );
            }

            // The negative cap is compared with the folds, not with a minimum negative count,
            // because no such setting exists.
            if (MaximumNegativeInstances > 0 && MaximumNegativeInstances < CrossValidationFolds)
            {
                yield return new ValidationResult(
                    "Maximum number of negative training instances must be >=" +
                    "number of cross validation folds.",
                    new[] { nameof(MaximumNegativeInstances), nameof(CrossValidationFolds) } );
            }

            // The message says "10 times", but the rule itself only requires the rate to be at
            // least 10. Unset passes.
            if (RuleBasedPositiveNegativeRate < 10)
            {
                yield return new ValidationResult(
                    "Must have at least 10 times the positive candidates as negative candidates " +
                    "to trigger rule-based training",
                    new[] { nameof(RuleBasedPositiveNegativeRate) } );
            }

        }

        /// <summary>
        /// Returns a <see cref="string"/> that represents the current <see cref="ClassifierConfiguration"/> object.
        /// </summary>
        /// <returns>A <see cref="string"/> object that represents the current object.</returns>
        public override string ToString()
        {
            // Nullable values that are unset print as empty text. For example,
            // "CrossValidationFolds=, ".
            return $"CrossValidationFolds={CrossValidationFolds}, " +
                   $"CreateLanguageSpecificModels={CreateLanguageSpecificModels}, " +
                   $"MinimumMappabilityRatio={MinimumMappabilityRatio}, " +
                   $"MinimumTrainingDocuments={MinimumTrainingDocuments}, " +
                   $"MinimumTrainingInstances={MinimumTrainingInstances}, " +
                   $"MinimumPositiveInstances={MinimumPositiveInstances}, " +
                   $"MaximumTrainingDocuments={MaximumTrainingDocuments}, " +
                   $"MaximumTrainingInstances={MaximumTrainingInstances}, " +
                   $"MaximumPositiveInstances={MaximumPositiveInstances}, " +
                   $"MaximumNegativeInstances={MaximumNegativeInstances}, " +
                   $"RuleBasedPositiveNegativeRate={RuleBasedPositiveNegativeRate}, " +
                   $"RequirePositiveInstancePerDocument={RequirePositiveInstancePerDocument}, " +
                   $"RequireNegativeInstancePerDocument={RequireNegativeInstancePerDocument}, " +
                   $"ValidationRequirements={ValidationRequirements?.Select(x => "{" + x.ToString() + "}")?.ToCommaSeparatedString()}";
        }
    }

}
