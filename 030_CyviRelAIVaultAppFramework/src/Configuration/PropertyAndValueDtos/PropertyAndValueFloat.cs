using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;
using MFilesAPI;
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;

namespace CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos
{
    /// <summary>
    /// Sets the property and value information for a float filter.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(PropertyAndValueFloat), UseNonPublicMembers = true)]
    public class PropertyAndValueFloat : IPropertyAndValueDto<float?>
    {
        /// <summary>
        /// The property to filter with.
        /// </summary>
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "propertyDefinitionReal", EmitDefaultValue = false, Order = 1)]
        [JsonConfEditor(
            Label = "Property",
            HelpText = "The property to filter with.",
            IsRequired = false
        )]
        [MFPropertyDef(Required = false, ObjectType = typeof(float), Datatypes = new MFDataType[] { MFDataType.MFDatatypeFloating })]
        public SolviVio.Configuration.MFIdentifier PropertyIdentifier { get; set; } = default;

        /// <summary>
        /// The value of the property.
        /// </summary>
        [DataMember(Name = "inputFloat", IsRequired = false, Order = 2)]
        [JsonConfEditor(
            Label = "Property Value",
            HelpText = "The property value to filter with.",
            IsRequired = false,
            TypeEditor = "float"
        )]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public float? Value { get; set; } = default;
    }
}
