using System;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Date time value metadata generation.
    /// </summary>
    [Serializable]
    public class DateTimeValueMetadataSuggestion
        : MetadataSuggestion
    {
        /// <summary>
        /// Date and time in the Universal Coordinated Time.
        /// </summary>
        public DateTime DateTimeValue { get; private set; }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        private DateTimeValueMetadataSuggestion() {}

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="dateTimeValue">Date and time, UTC.</param>
        /// <param name="confidence">Confidence.</param>
        public DateTimeValueMetadataSuggestion( string type, DateTime dateTimeValue, double confidence )
            : this( type, dateTimeValue, confidence, false, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="dateTimeValue">Date and time, UTC.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        public DateTimeValueMetadataSuggestion( string type, DateTime dateTimeValue, double confidence, bool isTrustedByDefault )
            : this( type, dateTimeValue, confidence, isTrustedByDefault, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="dateTimeValue">Date and time, UTC.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        /// <param name="reason">Reason.</param>
        public DateTimeValueMetadataSuggestion( string type, DateTime dateTimeValue, double confidence, bool isTrustedByDefault, string reason )
            : base( type, confidence, isTrustedByDefault, reason )
        {
            // Local and Unspecified kinds are both rejected, so callers must convert to UTC or
            // call DateTime.SpecifyKind before constructing.
            if ( dateTimeValue.Kind != DateTimeKind.Utc )
            {
                throw new ArgumentException( "DateTime kind of a DateTimeValueMetadataSuggestion is not in UTC." );
            }
            else
            {
                this.DateTimeValue = dateTimeValue;
            }
        }

        /// <summary>
        /// Value-based equals.
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns></returns>
        public override bool ValueEquals( MetadataSuggestion suggestion )
        {
            // Only suggestions of this exact subclass can be value-equal.
            var typed = suggestion as DateTimeValueMetadataSuggestion;
            if ( typed == null )
            {
                return false;
            }
            if ( object.ReferenceEquals( this, typed ) )
            {
                return true;
            }
            // Throws if this.Type is null; the other Type may be null, and then the result is
            // false.
            if ( this.Type.Equals( typed.Type ) )
            {
                // DateTime.Equals compares ticks only, but the constructor allows only UTC values,
                // so the kinds always agree.
                return this.DateTimeValue.Equals( typed.DateTimeValue );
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
            return ( Type?.GetHashCode() ?? 0 ) * 127 + DateTimeValue.GetHashCode();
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
            // Goes through the validating constructor again, which passes because the stored value
            // is always UTC.
            return new DateTimeValueMetadataSuggestion( type, this.DateTimeValue, confidence, isTrustedByDefault, reason );
        }
    }
}
