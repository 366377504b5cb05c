/*
 * Holds one entry of an editor options list. The DataMember names set its lowercase JSON keys, and
 * HelpText is left out of the output when it is null.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    [Serializable]
    [DataContract]
    public class EnumOption
    {
        [DataMember(Name = "number")]
        public int Number { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember( Name = "hidden" )]
        public bool Hidden { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name="helpText", EmitDefaultValue = false )]
        public string HelpText { get; set; }
    }
}
