using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;
using MFilesAPI;

namespace CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos
{
    /// <summary>
    /// Sets the property and value for an text filter
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(PropertyAndValueText), UseNonPublicMembers = true)]
    public class PropertyAndValueText : IPropertyAndValueDto<string>
    {
        /// <summary>
        /// The property
        /// </summary>
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "propertyDefinitionText", EmitDefaultValue = false, Order = 1)]
        [JsonConfEditor(
            Label = "Property",
            HelpText = "The property to filter with.",
            IsRequired = false
        )]
        [MFPropertyDef(Required = false, ObjectType = typeof(string), Datatypes = new MFDataType[] { MFDataType.MFDatatypeText })]
        public SolviVio.Configuration.MFIdentifier PropertyIdentifier { get; set; } = null;

        /// <summary>
        /// The value.
        /// </summary>
        [DataMember(Name = "inputText", IsRequired = false, Order = 2)]
        [JsonConfEditor(
            Label = "Property Value",
            HelpText = "The property value to filter with.",
            IsRequired = false,
            TypeEditor = "string"
        )]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string Value { get; set; }
    }
}
