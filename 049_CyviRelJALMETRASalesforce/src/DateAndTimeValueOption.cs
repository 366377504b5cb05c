using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.JALMETRA.Salesforce
{
    /// <summary>
    /// How date and time field values are read from Salesforce; stored by name, as the editor's
    /// ShowWhen condition compares the name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DateAndTimeValueOption
    {
        Default,
        UseCustomTimeZone
    }
}
