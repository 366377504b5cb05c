using CyviRel.Extensibility.IntelligenceServices;
using OaBoolExpParser;
using System;

namespace MfOaBoolExpParser
{
    /// <summary>
    /// A resolved function argument: the text of a quoted literal, a contextual variable (no value)
    /// or the metadata suggestion a variable is bound to in the current combination.
    /// </summary>
    public class LiteralSpecialOrMdsValue
    {
        public LiteralSpecialOrMdsValueType Type { get; set; }

        public String StringLiteralValue { get; set; }

        public MetadataSuggestion MetadataSuggestionValue { get; set; }

        public LiteralSpecialOrMdsValue(LiteralSpecialOrMdsValueType type, String stringLiteralValue, MetadataSuggestion metadataSuggestionValue)
        {
            this.Type = type;
            this.StringLiteralValue = stringLiteralValue;
            this.MetadataSuggestionValue = metadataSuggestionValue;
        }
    }
}
