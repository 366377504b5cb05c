using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Metadata suggestion base class.
    /// </summary>
    [Serializable]
    public abstract class MetadataSuggestion
    {
        /// <summary>
        /// Compares by value only through ValueEquals and GetValueHashCode, for use with Distinct,
        /// dictionaries or sets of suggestions.
        /// </summary>
        private class SuggestionValueComparerImplementation : IEqualityComparer<MetadataSuggestion>
        {
            public bool Equals(MetadataSuggestion x, MetadataSuggestion y)
            {
                // Null never equals anything, not even another null; y is passed on and each
                // override decides how to treat it.
                if (x == null)
                    return false;
                // Equality is decided by x's override, so the result depends on which argument
                // comes first if subclasses disagree.
                return x.ValueEquals(y);
            }

            /// <summary>
            /// A null obj throws here.
            /// </summary>
            public int GetHashCode(MetadataSuggestion obj)
            {
                // Mixing in the runtime type keeps different suggestion subclasses with equal
                // value hashes apart. For example type hash 10 and value hash 3 give 10 * 127 + 3
                // = 1273.
                return obj.GetType().GetHashCode() * 127 + obj.GetValueHashCode();
            }
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        protected MetadataSuggestion()
        {
        }

        /// <summary>
        /// Constructor for basic style metadata suggestions.
        /// </summary>
        /// <param name="type">Type of property the suggestion is for</param>
        /// <param name="confidence">Confidence value between 0.0 and 1.0 (inclusive). 
        /// The definition range is pre-defined depending on the MetadataRequestType,
        /// e.g. for SelectedTerms the range varies from 0.0 (not related at all)
        /// to 1.0 (perfect match, should be used carefully).</param>
        /// <param name="isTrustedByDefault">A suggestion that is trusted by default. If considerSuggestionsTrustedByDefaultForInstantAssignments is enabled, these can be automatically assigned to a document.</param>
        /// <param name="reason">Reason for the match</param>
        protected MetadataSuggestion(string type, double confidence, bool isTrustedByDefault, string reason) : this()
        {
            // Values are stored without a range check; confidence outside 0.0 to 1.0 is accepted.
            this.Type = type;
            this.Confidence = confidence;
            this.IsTrustedByDefault = isTrustedByDefault;
            this.Reason = reason;
        }

        /// <summary>
        /// Defines a suggestion comparer that compares suggestions by their values.
        /// </summary>
        public static IEqualityComparer<MetadataSuggestion> SuggestionValueComparer { get; } = new SuggestionValueComparerImplementation();

        /// <summary>
        /// Type of property the suggestion is for
        /// </summary>
        public string Type { get; private set; }

        /// <summary>
        /// A suggestion that is trusted by default. If considerSuggestionsTrustedByDefaultForInstantAssignments is enabled, these can be automatically assigned to a document.
        /// </summary>
        public bool IsTrustedByDefault { get; private set; }

        /// <summary>
        /// Confidence value between 0.0 and 1.0 (inclusive). 
        /// The definition range is pre-defined depending on the MetadataRequestType,
        /// e.g. for SelectedTerms the range varies from 0.0 (not related at all)
        /// to 1.0 (perfect match, should be used carefully).
        /// </summary>
        public double Confidence { get; private set; }

        /// <summary>
        /// Explanation for the suggested area results
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// Optional annotation(s) for the suggestion.
        /// </summary>
        public ICollection<Annotation> Annotations { get; set; }

        /// <summary>
        /// Optional custom data for the suggestion.
        /// </summary>
        public Dictionary<string, string> CustomData { get; set; }

        /// <summary>
        /// Checks whether this suggestion is the same as the provided suggestion for an MFilesAPI.TypedValues object.
        /// For example: a string "Helsinki" is value equals to "Helsinki" but the confidence value is different.
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns>Returns true if the suggestion is value equal to the parameter</returns>
        public abstract bool ValueEquals(MetadataSuggestion suggestion);

        /// <summary>
        /// Should return a hashcode calculated exclusively based on the value. See also <see cref="ValueEquals"/>
        /// 
        /// This in combination with the <see cref="ValueEquals"/> method are both used to understand if two suggestions share the same value with eachother.
        /// 
        /// The SuggestionValueComparer uses these methods to perform this comparison.
        /// </summary>
        /// <returns></returns>
        public abstract int GetValueHashCode();

        /// <summary>
        /// Deep copy the suggestion.
        /// </summary>
        /// <returns></returns>
        public virtual MetadataSuggestion DeepCopy()
        {
            // The copy goes through Rebrand with the current values, so a subclass copy includes
            // only what its Rebrand carries over; Annotations and CustomData are dropped for
            // VaultReferenceMetadataSuggestion.
            return this.Rebrand(this.Type, this.Confidence, this.IsTrustedByDefault, this.Reason);
        }

        /// <summary>
        /// Create a copy of this suggestion with a different set of properties.
        /// </summary>
        /// <param name="type">Type of property the suggestion is for</param>
        /// <param name="confidence">Confidence value between 0.0 and 1.0 (inclusive). 
        /// The definition range is pre-defined depending on the MetadataRequestType,
        /// e.g. for SelectedTerms the range varies from 0.0 (not related at all)
        /// to 1.0 (perfect match, should be used carefully).</param>
        /// <param name="isTrustedByDefault">A suggestion that is trusted by default. If considerSuggestionsTrustedByDefaultForInstantAssignments is enabled, these can be automatically assigned to a document.</param>
        /// <param name="reason">Reason for the match</param>
        /// <returns>Copy with the given properties.</returns>
        public abstract MetadataSuggestion Rebrand(string type, double confidence, bool isTrustedByDefault, string reason);
    }
}
