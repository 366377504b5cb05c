using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CyviRel.ServerBackends.Common.Utils;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Configuration
{
    /// <summary>
    /// Configuration for the server component.
    /// </summary>
    public class MetadataPredictorConfiguration
    {
        /// <summary>
        /// Enabled / disabled flag.
        /// </summary>
        [Required]
        public bool Enabled { get; set; }

        /// <summary>
        /// Indexing settings for properties.
        /// </summary>
        [Required]
        public IEnumerable<TrainingPropertyConfiguration> Properties { get; set; }

        /// <summary>
        /// Interval for checking if quick retraining is needed (if the implementation supports it).
        /// </summary>
        public int? QuickRetrainIntervalMinutes { get; set; }

        /// <summary>
        /// Interval for checking if normal re-training is needed
        /// (if document count / training ratio change exceeds a given threshold).
        /// </summary>
        public int? NormalRetrainIntervalMinutes { get; set; }

        /// <summary>
        /// Interval for checking if forced re-training is needed (if document count changes).
        /// </summary>
        public int? ForceRetrainIntervalMinutes { get; set; }

        /// <summary>
        /// The growth threshold after which normal retraining is triggered.
        /// </summary>
        public double? GrowthThreshold { get; set; }

        /// <summary>
        /// Indicates the threshold used in predictor confidence indication (if the implementation supports it).
        /// </summary>
        public double? ConfidenceThreshold { get; set; }

        /// <summary>
        /// Mapping strategy for date parsing.
        /// </summary>
        public DefaultDayMonthOrder DefaultDateFormat { get; set; }

        /// <summary>
        /// Tells the model that the used strategy should favor recall, precision or balanced scores.
        /// </summary>
        public OptimizationStrategy Strategy { get; set; }

        /// <summary>
        /// Defines the ID of the class property (if the implementation supports it).
        /// </summary>
        public int ClassPropertyId { get; set; } = 100;

        /// <summary>
        /// Defines the value list ID for classes (if the implementation supports it).
        /// </summary>
        public int ClassValueListId { get; set; } = 1;

        /// <summary>
        /// Configuration for the default classifier.
        /// </summary>
        public ClassifierConfiguration DefaultClassifierConfiguration { get; set; } =
            new ClassifierConfiguration();

        /// <summary>
        /// Returns a list of <see cref="TrainingPropertyConfiguration"/> objects based on a list of
        /// value list IDs.
        /// </summary>
        /// <param name="valueListIds">The value list IDS to select.</param>
        /// <returns>The list of <see cref="TrainingPropertyConfiguration"/> objects.</returns>
        /// <exception cref="ArgumentNullException"> if the argument is null.</exception>
        public IEnumerable<TrainingPropertyConfiguration> GetPropertiesByValueListIds(
            IEnumerable<int> valueListIds)
        {
            // Properties is not null-checked. If it is unset, the Where call throws
            // ArgumentNullException from LINQ.
            if (valueListIds == null)
            {
                throw new ArgumentNullException();
            }
            // Properties with no value list are always excluded. The result is lazy, so it
            // reflects valueListIds and Properties as they are at enumeration time.
            return Properties.Where(x => x.ValueListId.HasValue && valueListIds.Contains(x.ValueListId.Value));
        }

        /// <summary>
        /// Day and month order used in date parsing.
        /// </summary>
        public enum DefaultDayMonthOrder
        {
            /// <summary>
            /// Use recognizer default mappings.
            /// </summary>
            Undefined,

            /// <summary>
            /// The day-before-month mapping.
            /// </summary>
            DayBeforeMonth,

            /// <summary>
            /// The month-before-day mapping.
            /// </summary>
            MonthBeforeDay,
        }

        /// <summary>
        /// Optimization strategy for the classifier.
        /// </summary>
        public enum OptimizationStrategy
        {
            /// <summary>
            /// Optimizes balance between recall and precision. This is the default.
            /// </summary>
            Balanced,

            /// <summary>
            /// One should choose this if he/she is looking for an increase in precision.
            /// </summary>
            Precision,

            /// <summary>
            /// One should choose this if he/she is looking for an increase in recall.
            /// </summary>
            Recall
        }
    }
}
