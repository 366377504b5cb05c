using System;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Int value metadata generation.
    /// </summary>
    [Serializable]
    public class IntValueMetadataSuggestion
        : MetadataSuggestion
    {
        /// <summary>
        /// Integer value.
        /// </summary>
        public Int32 IntegerValue { get; private set; }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        private IntValueMetadataSuggestion() {}

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="integerValue">Int value.</param>
        /// <param name="confidence">Confidence.</param>
        public IntValueMetadataSuggestion( string type, Int32 integerValue, double confidence )
            : this( type, integerValue, confidence, false, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="integerValue">Int value.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        public IntValueMetadataSuggestion( string type, Int32 integerValue, double confidence, bool isTrustedByDefault )
            : this( type, integerValue, confidence, isTrustedByDefault, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="integerValue">Int value.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        /// <param name="reason">Reason.</param>
        public IntValueMetadataSuggestion( string type, Int32 integerValue, double confidence, bool isTrustedByDefault, string reason )
            : base( type, confidence, isTrustedByDefault, reason )
        {
            // Any Int32 is accepted; no range is enforced.
            this.IntegerValue = integerValue;
        }

        /// <summary>
        /// Value-based equals.
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns></returns>
        public override bool ValueEquals( MetadataSuggestion suggestion )
        {
            // Only suggestions of this exact subclass can be value-equal.
            var m = suggestion as IntValueMetadataSuggestion;
            if ( m == null )
            {
                return false;
            }
            if ( object.ReferenceEquals( this, m ) )
            {
                return true;
            }
            // Throws if this.Type is null; a null Type in the other suggestion gives false.
            return this.Type.Equals( m.Type ) && IntegerValue == m.IntegerValue;
        }

        /// <summary>
		/// Returns a hash code based on the type and value.
		/// </summary>
		/// <returns>Hash code.</returns>
		public override int GetValueHashCode()
        {
            // The value is added directly, so for a type hash of 0 the hash equals the value
            // itself; overflow wraps silently under unchecked arithmetic.
            return ( Type?.GetHashCode() ?? 0 ) * 127 + IntegerValue;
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
            return new IntValueMetadataSuggestion( type, IntegerValue, confidence, isTrustedByDefault, reason );
        }
    }
}
