using System;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Text value metadata generation.
    /// </summary>
    [Serializable]
    public class TextValueMetadataSuggestion
        : MetadataSuggestion
    {
        /// <summary>
        /// Text value.
        /// </summary>
        public string DisplayValue { get; private set; }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        private TextValueMetadataSuggestion() {}

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="displayValue">Display value.</param>
        /// <param name="confidence">Confidence.</param>
        public TextValueMetadataSuggestion( string type, string displayValue, double confidence )
            : this( type, displayValue, confidence, false, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="displayValue">Display value.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        public TextValueMetadataSuggestion( string type, string displayValue, double confidence, bool isTrustedByDefault )
            : this( type, displayValue, confidence, isTrustedByDefault, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="displayValue">Display value.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        /// <param name="reason">Reason.</param>
        public TextValueMetadataSuggestion( string type, string displayValue, double confidence, bool isTrustedByDefault, string reason )
            : base( type, confidence, isTrustedByDefault, reason )
        {
            // Trims surrounding whitespace, so " a " and "a" become equal values; a null
            // displayValue throws here.
            this.DisplayValue = displayValue.Trim();
        }

        /// <summary>
        /// Value-based equals.
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns></returns>
        public override bool ValueEquals( MetadataSuggestion suggestion )
        {
            // Only suggestions of this exact subclass can be value-equal.
            var m = suggestion as TextValueMetadataSuggestion;
            if ( m == null )
            {
                return false;
            }
            if ( object.ReferenceEquals( this, m ) )
            {
                return true;
            }
            // Uses string == for Type, so unlike the other subclasses a null Type does not throw;
            // the value comparison is ordinal and case-sensitive.
            return ( Type == m.Type ) && this.DisplayValue.Equals( m.DisplayValue );
        }

        /// <summary>
		/// Returns a hash code based on the type and value.
		/// </summary>
		/// <returns>Hash code.</returns>
		public override int GetValueHashCode()
        {
            return ( Type?.GetHashCode() ?? 0 ) * 127 + ( DisplayValue?.GetHashCode() ?? 0 );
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
            // Passes the value that is already trimmed, so trimming it again changes nothing.
            return new TextValueMetadataSuggestion( type, DisplayValue, confidence, isTrustedByDefault, reason );
        }
    }
}
