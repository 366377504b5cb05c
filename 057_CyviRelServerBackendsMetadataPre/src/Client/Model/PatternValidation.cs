using System;
using Newtonsoft.Json;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model
{
    /// <summary>
    /// Represents a validation run done for a single pattern.
    /// </summary>
    public class PatternValidation
    {
        /// <summary>
        /// The pattern that was validated.
        /// </summary>
        /// <value>The pattern that was validated.</value>
        public string Pattern { get; set; }

        /// <summary>
        /// The language ID.
        /// </summary>
        /// <value>The language ID.</value>
        public string LanguageId { get; set; }

        /// <summary>
        /// The class ID.
        /// </summary>
        /// <value>The class ID.</value>
        public int ClassId { get; set; }

        /// <summary>
        /// The class property ID.
        /// </summary>
        /// <value>The class property ID.</value>
        public int ClassPropertyId { get; set; } = 100;

        /// <summary>
        /// The time when the validation was last performed.
        /// </summary>
        /// <value>The time when the validation was last performed.</value>
        public DateTime LastValidated { get; set; }

        /// <summary>
        /// The number of files processed in validation.
        /// </summary>
        /// <value>The number of files processed in validation.</value>
        public int FilesValidated { get; set; }

        /// <summary>
        /// The number of files in the dataset that contain matches for the pattern.
        /// </summary>
        /// <value>The number of files in the dataset that contain matches for the pattern.</value>
        public int FilesContainingMatches { get; set; }

        /// <summary>
        /// The number of files in the dataset that contain an excessive number of matches for the pattern.
        /// An excessive number of matches is configurable from the system administrator UI.
        /// </summary>
        /// <value>The number of files in the dataset that contain an excessive number of matches for the pattern.</value>
        public int FilesContainingExcessiveMatches { get; set; }

        /// <summary>
        /// The total number of matches found in the dataset.
        /// </summary>
        /// <value>The total number of matches found in the dataset.</value>
        public int Matches { get; set; }

        /// <summary>
        /// The minimum match length.
        /// </summary>
        /// <value>The minimum match length.</value>
        public int MinMatchLength { get; set; }

        /// <summary>
        /// The maximum match length.
        /// </summary>
        /// <value>The maximum match length.</value>
        public int MaxMatchLength { get; set; }

        /// <summary>
        /// The mean match length.
        /// </summary>
        /// <value>The mean match length.</value>
        public double MeanMatchLength { get; set; }

        /// <summary>
        /// The median match length.
        /// </summary>
        /// <value>The median match length.</value>
        public double MedianMatchLength { get; set; }

        /// <summary>
        /// Indicates the coverage of the pattern in the content.
        /// The rate is a number between 0...1 and it tells the percentage of the content that can be covered by the pattern.
        /// E.g) if the pattern is always found inside the beginning of the files, the rate would be low (says, 0.05)
        /// </summary>
        /// <value>The content coverage rate.</value>
        public double ContentCoverageRate { get; set; }

        /// <summary>
        /// The pattern validation status
        /// </summary>
        /// <value>The validation status.</value>
        public ValidationStatusType ValidationStatus { get; set; }

        /// <summary>
        /// Whether a pattern is considered valid or not.
        /// </summary>
        /// <value>The validation status.</value>
        [JsonIgnore]
        public bool IsValid => ValidationStatus == ValidationStatusType.Valid;
    }
}
