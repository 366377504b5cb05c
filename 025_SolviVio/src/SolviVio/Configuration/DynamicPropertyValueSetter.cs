using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Static property value setter.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor( NameMember = "Property" )]
    public class DynamicPropertyValueSetter
    {
        /// <summary>
        /// The property (PropertyDef) to use.
        /// </summary>
        [DataMember(Order = 1)]
        [MFPropertyDef]
        public MFIdentifier Property { get; set; }

        /// <summary>
        /// The value specification.
        /// </summary>
        [DataMember( Order = 2, IsRequired = true )]
        [ValueSetter( AllowedModes = new[] { TypedValueSettingMode.Dynamic, TypedValueSettingMode.Static }, PropertyDefReferencePath = ".parent._children{.key == 'Property' }", Hidden = true, ShowWhen = ".parent._children{.key == 'Property' && .value != '' }" )]
        public TypedValueSetter Value { get; set; }
    }
}
