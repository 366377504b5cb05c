using System;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Double value metadata generation.
    /// </summary>
    [Serializable]
    public class DoubleValueMetadataSuggestion
        : MetadataSuggestion
    {
        /// <summary>
        /// Double value.
        /// </summary>
        public double DoubleValue { get; private set; }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        private DoubleValueMetadataSuggestion() {}

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="doubleValue">Double value.</param>
        /// <param name="confidence">Confidence.</param>
        public DoubleValueMetadataSuggestion( string type, double doubleValue, double confidence )
            : this( type, doubleValue, confidence, false, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="doubleValue">Double value.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        public DoubleValueMetadataSuggestion( string type, double doubleValue, double confidence, bool isTrustedByDefault )
            : this( type, doubleValue, confidence, isTrustedByDefault, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="doubleValue">Double value.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        /// <param name="reason">Reason.</param>
        public DoubleValueMetadataSuggestion( string type, double doubleValue, double confidence, bool isTrustedByDefault, string reason )
            : base( type, confidence, isTrustedByDefault, reason )
        {
            // Any double is accepted, including NaN and infinities.
            this.DoubleValue = doubleValue;
        }

        /// <summary>
        /// Value-based equals.
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns></returns>
        public override bool ValueEquals( MetadataSuggestion suggestion )
        {
            // Only suggestions of this exact subclass can be value-equal.
            var typed = suggestion as DoubleValueMetadataSuggestion;
            if ( typed == null )
            {
                return false;
            }
            if ( object.ReferenceEquals( this, typed ) )
            {
                return true;
            }
            // Throws if this.Type is null.
            if ( this.Type.Equals( typed.Type ) )
            {
                // Double.Equals treats NaN as equal to NaN, unlike ==, so NaN suggestions with the
                // same type match.
                return this.DoubleValue.Equals( typed.DoubleValue );
            }
            return false;
        }

        /// <summary>
        /// Returns a hash code based on the type and value.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetValueHashCode()
        {
            // Confidence, trust and reason are left out, which matches ValueEquals.
            return ( Type?.GetHashCode() ?? 0 ) * 127 + DoubleValue.GetHashCode();
        }

        /// <summary>
        /// Rebranding allows you to reuse this metadata suggestion with new settings.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        /// <param name="reason">Reason.</param>
        public override MetadataSuggestion Rebrand( string type, double confidence, bool isTrustedByDefault, string reason )
        {
            // Keeps only the value; the type, confidence, trust flag and reason come from the
            // arguments.
            return new DoubleValueMetadataSuggestion( type, DoubleValue, confidence, isTrustedByDefault, reason );
        }
    }
}
