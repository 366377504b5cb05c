using System.Linq;
using System.Collections.Generic;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.Common.Utils;
using System.ComponentModel.DataAnnotations;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Configuration
{
    /// <summary>
    /// Defines the training configuration for a single property.
    /// </summary>
    public class TrainingPropertyConfiguration : IValidatableObject
    {
        /// <summary>
        /// The property identifier.
        /// </summary>
        [Required]
        public int Id { get; set; }

        /// <summary>
        /// The value list ID.
        /// </summary>
        public int? ValueListId { get; set; }

        /// <summary>
        /// The property data type.
        /// </summary>
        [Required]
        public PropertyDataType DataType { get; set; }

        /// <summary>
        /// The property content types.
        /// </summary>
        public IEnumerable<PropertyContentType> ContentTypes { get; set; }

        /// <summary>
        /// The candidate search patterns used to find candidate matches.
        /// </summary>
        public IEnumerable<string> CandidatePatterns { get; set; }

        /// <summary>
        /// The class IDs on which predictions will make for this property
        /// (all classes if not explicitly specified).
        /// </summary>
        public IEnumerable<int> ClassRestrictions { get; set; }

        /// <summary>
        /// The classifier configuration.
        /// </summary>
        public ClassifierConfiguration ClassifierConfiguration { get; set; }

        /// <summary>
        /// Returns true if the class is trainable according to the current configuration,
        /// i.e. is not restricted by class restrictions.
        /// </summary>
        /// <param name="classId">The class ID to check.</param>
        /// <returns>True if the class ID can be trained.</returns>
        public bool ShouldTrainClass(int classId)
        {
            // Null and empty restrictions both mean every class is trainable. Count() enumerates
            // the whole sequence once, and Contains enumerates it again.
            if ((ClassRestrictions?.Count() ?? 0) == 0)
            {
                return true;
            }
            return ClassRestrictions.Contains(classId);
        }

        /// <summary>
        /// Validates the current object.
        /// </summary>
        /// <param name="validationContext">Validation context.</param>
        /// <returns>
        /// The validation check results.
        /// </returns>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Nothing is checked yet, so validation of this type succeeds only through its
            // attributes.
            yield break;
        }

        /// <summary>
        /// Returns a <see cref="string"/> that represents the current <see cref="TrainingPropertyConfiguration"/> object.
        /// </summary>
        /// <returns>A <see cref="string"/> object that represents the current object.</returns>
        public override string ToString()
        {
            // ValueListId is shown only for lookup data types. ClassifierConfiguration is wrapped
            // in braces and prints "{}" when it is null.
            return $"Id={Id}, " +
                   (DataType.IsLookupType() ? $"ValueListId={ValueListId}, " : "") +
                   $"DataType={DataType}, " +
                   $"ContentTypes={ContentTypes.ToCommaSeparatedString()}, " +
                   $"CandidatePatterns={CandidatePatterns.ToCommaSeparatedString()}, " +
                   $"ClassRestrictions={ClassRestrictions.ToCommaSeparatedString()}, " +
                   $"ClassifierConfiguration={{{ClassifierConfiguration?.ToString()}}}";
        }
    }
}
