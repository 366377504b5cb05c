using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;
using MFilesAPI;

namespace CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos
{
    /// <summary>
    /// Sets the property and value information for a boolean filter.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(PropertyAndValueBoolean), UseNonPublicMembers = true)]
    public class PropertyAndValueBoolean : IPropertyAndValueDto<bool?>
    {
        /// <summary>
        /// Property definition
        /// </summary>
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "propertyDefinitionBoolean", EmitDefaultValue = false, Order = 1)]
        [JsonConfEditor(
            Label = "Property",
            HelpText = "The property to filter with.",
            IsRequired = false
        )]
        [MFPropertyDef(Required = false, ObjectType = typeof(bool), Datatypes = new MFDataType[] { MFDataType.MFDatatypeBoolean })]
        public SolviVio.Configuration.MFIdentifier PropertyIdentifier { get; set; } = null;

        /// <summary>
        /// Property value
        /// </summary>
        [DataMember(Name = "inputBoolean", IsRequired = false, Order = 2)]
        [JsonConfEditor(
            Label = "Property Value",
            HelpText = "The property value to filter with.",
            IsRequired = false,
            TypeEditor = "bool"
        )]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool? Value { get; set; }
    }
}
