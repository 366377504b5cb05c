using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Advanced settings for the matching engine.
    /// </summary>
    /// <remarks>Change the default settings only if you are sure you need to.</remarks>
    public abstract class MetadataSuggestionAdvancedDeclaration
        : MarshalByRefObject
    {
        /// <summary>
        /// Minimum confidence value for a suggestion to be returned.
        /// </summary>
        public abstract double MinConfidence { get; }

        /// <summary>
        /// Minimum confidence for a value that is not yet seen.
        /// </summary>
        /// <remarks>Only effective if automatic value creation is set for this type of value.</remarks>
        public abstract double MinConfidenceForNewValues { get; }

        /// <summary>
        /// Minimum length of the shortest value in characters.
        /// </summary>
        /// <remarks>Words shorter than this length are not considered to be match words.</remarks>
        public abstract uint MinLength { get; }

        /// <summary>
        /// Values to ignore.
        /// </summary>
        /// <remarks>Set this to a list of values that are never returned to the caller. For example
        /// if we knew that we never want to return matches to "orange" (the color!) no matter what, we would
        /// add "orange" to this list.</remarks>
        public abstract IEnumerable<string> IgnoredValues { get; }

        /// <summary>
        /// Penalty applied to contained values if the value does not start with the match (as defined by contained values).
        /// </summary>
        public abstract double StartsWithPenalty { get; }

        /// <summary>
        /// Penalty applied to each extra word.
        /// </summary>
        public abstract double ExtraWordPenalty { get; }

        /// <summary>
        /// Whether or not to penalize for extra characters if matched value consists for fewer words than matches provided by the indexers.
        /// </summary>
        /// <remarks>When this is <c>false</c>, the length of a match is not taken into account.
        /// When this is <c>false</c>, longer matches are preferred by returning them as more precise confidence items.</remarks>
        public abstract bool PenaltyOnExtraCharacters { get; }

        /// <summary>
        /// Minimum number of characters to skip the match to at most one matching keyword per word.
        /// </summary>
        /// <remarks>Words that have at least this many characters in common will be considered partial matches only and a confidence penalty will be applied.</remarks>
        public abstract uint PartialMatchIgnoreThreshold { get; }

        /// <summary>
        /// Allows intelligence service to create new classifications (attributes) without having predefined values for them.
        /// </summary>
        public abstract bool AllowNewValuesByTextBasedMatchingWithoutPremappedValues { get; }

        /// <summary>
        /// Whether or not to allow intelligence service to fallback matching to simple text based if an attribute has no pre-selected values.
        /// </summary>
        /// <remarks>This allows intelligence service to create a matching engine on the fly. The settings provided as parameters in this class are used when performing the matching.</remarks>
        public abstract bool AllowTextBasedMatchingAsFallback { get; }

        /// <summary>
        /// Whether or not to generate new pre-defined values (attribute values in enumerations) when there are not matches an classification.
        /// </summary>
        /// <remarks>This allows intelligence service to create a matching engine on the fly. The settings provided as parameters in this class are used when performing the matching.</remarks>
        public abstract bool AllowNewValuesByTextBasedMatchingAsFallback { get; }
    }
}
