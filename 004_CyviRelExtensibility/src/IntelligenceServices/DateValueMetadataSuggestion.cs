using System;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Date value metadata generation.
    /// </summary>
    [Serializable]
    public class DateValueMetadataSuggestion
        : MetadataSuggestion
    {
        /// <summary>
        /// Year (1-n).
        /// </summary>
        public ushort Year { get; private set; }

        /// <summary>
        /// Month (1-12).
        /// </summary>
        public ushort Month { get; private set; }

        /// <summary>
        /// Day (1-31).
        /// </summary>
        public ushort Day { get; private set; }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        private DateValueMetadataSuggestion() {}

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="year">Year.</param>
        /// <param name="month">Month 1-12.</param>
        /// <param name="day">Day 1-31.</param>
        /// <param name="confidence">Confidence.</param>
        public DateValueMetadataSuggestion( string type, ushort year, ushort month, ushort day, double confidence )
            : this( type, year, month, day, confidence, false, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="year">Year.</param>
        /// <param name="month">Month 1-12.</param>
        /// <param name="day">Day 1-31.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        public DateValueMetadataSuggestion( string type, ushort year, ushort month, ushort day, double confidence, bool isTrustedByDefault )
            : this( type, year, month, day, confidence, isTrustedByDefault, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="year">Year.</param>
        /// <param name="month">Month 1-12.</param>
        /// <param name="day">Day 1-31.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        /// <param name="reason">Reason.</param>
        public DateValueMetadataSuggestion( string type, ushort year, ushort month, ushort day, double confidence, bool isTrustedByDefault, string reason )
            : base( type, confidence, isTrustedByDefault, reason )
        {
            // Only the ranges are checked, so impossible dates such as 2-31 are accepted; any
            // year, including 0, is allowed.
            if ( month < 1 || month > 12 || day < 1 || day > 31 )
            {
                // Produces a message such as "2020-13-1 is not a valid date." for month 13.
                throw new ArgumentException( String.Format( "{0}-{1}-{2} is not a valid date.", year, month, day ) );
            }

            this.Year = year;
            this.Month = month;
            this.Day = day;
        }

        /// <summary>
        /// Value-based equals.
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns></returns>
        public override bool ValueEquals( MetadataSuggestion suggestion )
        {
            // Only suggestions of this exact subclass can be value-equal.
            var typed = suggestion as DateValueMetadataSuggestion;
            if ( typed == null )
            {
                return false;
            }
            if ( object.ReferenceEquals( this, typed ) )
            {
                return true;
            }
            // Throws if this.Type is null; otherwise equality needs the type and all three date
            // parts to match.
            return ( this.Type.Equals( typed.Type ) ) &&
                ( this.Year == typed.Year ) &&
                ( this.Month == typed.Month ) &&
                ( this.Day == typed.Day );
        }

        /// <summary>
        /// Returns a hash code based on the type and value.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetValueHashCode()
        {
            // Uses Horner-style mixing with base 127 and may overflow silently under unchecked
            // arithmetic; with a type hash of 0, 2020-1-2 gives ((2020*127)+1)*127+2.
            return ( ( ( ( Type?.GetHashCode() ?? 0 ) * 127 + Year ) * 127 + Month ) * 127 + Day );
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
            // Year, month and day pass validation again, which cannot fail for values that are
            // already stored.
            return new DateValueMetadataSuggestion( type, Year, Month, Day, confidence, isTrustedByDefault, reason );
        }
    }
}
