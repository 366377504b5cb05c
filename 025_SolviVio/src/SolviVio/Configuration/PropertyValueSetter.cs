using System;
using System.Runtime.Serialization;

using SolviVio.Configuration.JsonEditor.ResourceHandling;

namespace SolviVio.Configuration
{
    /// <summary>
    /// A property value setter container.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(Property))]
    public class PropertyValueSetter
    {
        /// <summary>
        /// The property to set.
        /// </summary>
        [MFPropertyDef]
        [DataMember(Order = 1)]
        public MFIdentifier Property { get; set; }

        /// <summary>
        /// Value to set to the property.
        /// </summary>
        [ValueSetter
        (
            AllowedModes =  new TypedValueSettingMode[]
            {
                TypedValueSettingMode.Static,
                TypedValueSettingMode.SetToNULL
            },
            PropertyDefReferencePath = ".parent._children{.key == 'Property' }",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'Property' && .value != '' }"
        )]
        [DataMember(Order = 2, IsRequired = true)]
        public TypedValueSetter Value { get; set; }
    }
}
