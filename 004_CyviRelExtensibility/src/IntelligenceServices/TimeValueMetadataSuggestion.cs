using System;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Time value metadata generation.
    /// </summary>
    [Serializable]
    public class TimeValueMetadataSuggestion
        : MetadataSuggestion
    {
        /// <summary>
        /// Hour (0-23).
        /// </summary>
        public ushort Hour { get; private set; }

        /// <summary>
        /// Minute (0-59).
        /// </summary>
        public ushort Minute { get; private set; }

        /// <summary>
        /// Second (0-59).
        /// </summary>
        public ushort Second { get; private set; }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        private TimeValueMetadataSuggestion() {}

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="hour">Hour 0-23.</param>
        /// <param name="minute">Minute 0-59.</param>
        /// <param name="second">Second 0-59.</param>
        /// <param name="confidence">Confidence.</param>
        public TimeValueMetadataSuggestion( string type, ushort hour, ushort minute, ushort second, double confidence )
            : this( type, hour, minute, second, confidence, false, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="hour">Hour 0-23.</param>
        /// <param name="minute">Minute 0-59.</param>
        /// <param name="second">Second 0-59.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        public TimeValueMetadataSuggestion( string type, ushort hour, ushort minute, ushort second, double confidence, bool isTrustedByDefault )
            : this( type, hour, minute, second, confidence, isTrustedByDefault, "" )
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="hour">Hour 0-23.</param>
        /// <param name="minute">Minute 0-59.</param>
        /// <param name="second">Second 0-59.</param>
        /// <param name="confidence">Confidence.</param>
        /// <param name="isTrustedByDefault">Set to true when the default behavior in the user-interface is to trust changes done by this indexer (=automatically perform them).</param>
        /// <param name="reason">Reason.</param>
        public TimeValueMetadataSuggestion( string type, ushort hour, ushort minute, ushort second, double confidence, bool isTrustedByDefault, string reason )
            : base( type, confidence, isTrustedByDefault, reason )
        {
            // The parameters are unsigned, so only the upper bounds need checking; a leap second
            // of 60 is rejected.
            if ( hour > 23 || minute > 59 || second > 59 )
            {
                // Produces a message such as "24:0:0 is not a valid time." for hour 24.
                throw new ArgumentException( String.Format( "{0}:{1}:{2} is not a valid time.", hour, minute, second ) );
            }

            this.Hour = hour;
            this.Minute = minute;
            this.Second = second;
        }

        /// <summary>
        /// Value-based equals.
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns></returns>
        public override bool ValueEquals( MetadataSuggestion suggestion )
        {
            // Only suggestions of this exact subclass can be value-equal.
            var typed = suggestion as TimeValueMetadataSuggestion;
            if ( typed == null )
            {
                return false;
            }
            if ( object.ReferenceEquals( this, typed ) )
            {
                return true;
            }
            // Throws if this.Type is null; otherwise the type and all three time parts must match.
            return ( this.Type.Equals( typed.Type ) ) &&
                ( this.Hour == typed.Hour ) &&
                ( this.Minute == typed.Minute ) &&
                ( this.Second == typed.Second );
        }

        /// <summary>
        /// Returns a hash code based on the type and value.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetValueHashCode()
        {
            // Uses base 127 mixing; with a type hash of 0, 1:2:3 gives ((1*127)+2)*127+3 = 16386.
            return ( ( ( ( Type?.GetHashCode() ?? 0 ) * 127 + Hour ) * 127 + Minute ) * 127 + Second );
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
            // The time parts pass validation again and always succeed.
            return new TimeValueMetadataSuggestion( type, Hour, Minute, Second, confidence, isTrustedByDefault, reason );
        }
    }
}
