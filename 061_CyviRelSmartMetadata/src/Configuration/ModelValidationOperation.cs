/*
 * Lists the comparisons that configuration can apply, each labelled for the configuration editor.
 * Values run from Equal as 0 to GreaterThanOrEqual as 4.
 */
using SolviVio.Configuration;

namespace CyviRel.SmartMetadata.Configuration
{
    public enum ModelValidationOperation
    {
        [JsonConfEditor(Label = "Equal to")]
        Equal,

        [JsonConfEditor(Label = "Less than")]
        LessThan,

        [JsonConfEditor(Label = "Less than or equal to")]
        LessThanOrEqual,
        
        [JsonConfEditor(Label = "Greater than")]
        GreaterThan,

        [JsonConfEditor(Label = "Greater than or equal to")]
        GreaterThanOrEqual
    }
}
