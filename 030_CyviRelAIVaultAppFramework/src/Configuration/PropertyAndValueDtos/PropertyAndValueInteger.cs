using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;
using MFilesAPI;
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;

namespace CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos
{
    /// <summary>
    /// Sets the property and value information for an integer filter.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(PropertyAndValueInteger), UseNonPublicMembers = true)]
    public class PropertyAndValueInteger : IPropertyAndValueDto<int?>
    {
        /// <summary>
        /// The property to filter with.
        /// </summary>
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "propertyDefinitionInt", EmitDefaultValue = false, Order = 1)]
        [JsonConfEditor(
            Label = "Property",
            HelpText = "The property to filter with.",
            IsRequired = false
        )]
        [MFPropertyDef(Required = false, ObjectType = typeof(int), Datatypes = new MFDataType[] { MFDataType.MFDatatypeInteger })]
        public SolviVio.Configuration.MFIdentifier PropertyIdentifier { get; set; } = default;

        /// <summary>
        /// The value of the property.
        /// </summary>
        [DataMember(Name = "inputInteger", IsRequired = false, Order = 2)]
        [JsonConfEditor(
            Label = "Property Value",
            HelpText = "The property value to filter with.",
            IsRequired = false,
            TypeEditor = "number"
        )]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public int? Value { get; set; } = default;
    }
}
