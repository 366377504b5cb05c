using SolviVio.Configuration;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.Configuration
{
    /// <summary>
    /// Configurable value list
    /// </summary>
    public enum ConfigurableMFDataType
    {
        /// <summary>
        /// Use the value as is, not the name
        /// </summary>
        [DataMember(Name = "mfdtText")]
        [JsonConfEditor(Label = "Text")]
        Text = 1,
        /// <summary>
        /// Use the value as is, not the name
        /// </summary>
        [DataMember(Name = "mfdtInteger")]
        [JsonConfEditor(Label = "Number (integer)")]
        Integer,
        /// <summary>
        /// Use the value as is, not the name
        /// </summary>
        [DataMember(Name = "mfdtFloating")]
        [JsonConfEditor(Label = "Number (real)")]
        Floating,
        /// <summary>
        /// Use the value as is, not the name
        /// </summary>
        [DataMember(Name = "mfdtDate")]
        [JsonConfEditor(Label = "Date")]
        Date = 5,
        /// <summary>
        /// Use the value as is, not the name
        /// </summary>
        [DataMember(Name = "mfdtTime")]
        [JsonConfEditor(Label = "Time")]
        Time,
        /// <summary>
        /// Use the value as is, not the name
        /// </summary>
        [DataMember(Name = "mfdtTimestamp")]
        [JsonConfEditor(Label = "Timestamp")]
        Timestamp,
        /// <summary>
        /// Use the value as is, not the name
        /// </summary>
        [DataMember(Name = "mfdtBoolean", Order = 9)]
        [JsonConfEditor(Label = "Boolean (yes/no)")]
        Boolean,

        /// <summary>
        /// Single-select value list
        /// </summary>
        [DataMember(Name = "mfdtLookup")]
        [JsonConfEditor(Label = "Choose from list")]
        Lookup,

        /// <summary>
        /// Multi-select value list
        /// </summary>
        [DataMember(Name = "mfdtMultilineLookup")]
        [JsonConfEditor(Label = "Choose from list (multi-select)")]
        MultiSelectLookup,
        /// <summary>
        /// Indicates flexible.aka free format text 
        /// </summary>
        [DataMember(Name = "mfdtTextMultiLine")]
        [JsonConfEditor(Label = "Text (multi-line)")]
        MultiLineText = 13,
    }
}
