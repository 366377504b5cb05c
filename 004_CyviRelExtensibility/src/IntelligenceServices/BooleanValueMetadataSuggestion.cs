using System;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Bool value metadata generation.
    /// </summary>
    [Serializable]
    public class BooleanValueMetadataSuggestion
        : MetadataSuggestion
    {
        /// <summary>
        /// Boolean value.
        /// </summary>
        public bool BooleanValue { get; private set; }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        private BooleanValueMetadataSuggestion() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="booleanValue">Boolean value.</param>
        /// <param name="confidence">Confidence.</param>
        public BooleanValueMetadataSuggestion( string type, bool booleanValue, double confidence )
            : this( type, booleanValue, confidence, false, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="booleanValue">Boolean value.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        public BooleanValueMetadataSuggestion( string type, bool booleanValue, double confidence, bool isTrustedByDefault )
            : this( type, booleanValue, confidence, isTrustedByDefault, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="booleanValue">Boolean value.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        /// <param name="reason">Reason.</param>
        public BooleanValueMetadataSuggestion( string type, bool booleanValue, double confidence, bool isTrustedByDefault, string reason )
            : base( type, confidence, isTrustedByDefault, reason )
        {
            this.BooleanValue = booleanValue;
        }

        /// <summary>
        /// Value-based equals.
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns></returns>
        public override bool ValueEquals( MetadataSuggestion suggestion )
        {
            // A suggestion of any other subclass is never value-equal, even if the type and value
            // match.
            var m = suggestion as BooleanValueMetadataSuggestion;
            if ( m == null )
            {
                return false;
            }
            if ( object.ReferenceEquals( this, m ) )
            {
                return true;
            }
            // Throws if this.Type is null, although GetValueHashCode tolerates a null Type.
            if ( this.Type.Equals( m.Type ) )
            {
                return this.BooleanValue.Equals( m.BooleanValue );
            }
            return false;
        }

        /// <summary>
		/// Returns a hash code based on the type and value.
		/// </summary>
		/// <returns>Hash code.</returns>
		public override int GetValueHashCode()
        {
            // Combines the type and the value with multiplier 127, which is consistent with
            // ValueEquals comparing only those two; confidence, trust and reason are left out.
            return ( Type?.GetHashCode() ?? 0 ) * 127 + BooleanValue.GetHashCode();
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
            // Keeps only the value; every other setting comes from the arguments.
            return new BooleanValueMetadataSuggestion( type, BooleanValue, confidence, isTrustedByDefault, reason );
        }
    }
}
