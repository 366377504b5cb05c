using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;
using MFilesAPI;

namespace CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos
{
    /// <summary>
    /// Sets the property and value information for a time stamp filter.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(PropertyAndValueTimestamp), UseNonPublicMembers = true)]
    public class PropertyAndValueTimestamp : IPropertyAndValueDto<DateTime?>
    {
        /// <summary>
        /// The property
        /// </summary>
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(
            Label = "Property",
            HelpText = "The property to filter with.",
            IsRequired = false
        )]
        [DataMember(Name = "propertyDefinitionTimestamp", EmitDefaultValue = false, Order = 1)]
        [MFPropertyDef(Required = false, ObjectType = typeof(DateTime), Datatypes = new MFDataType[] { MFDataType.MFDatatypeTimestamp })]
        public SolviVio.Configuration.MFIdentifier PropertyIdentifier { get; set; } = null;

        /// <summary>
        /// The value
        /// </summary>
        [DataMember(Name = "inputTimestamp", IsRequired = false, Order = 2)]
        [JsonConfEditor(
            Label = "Property Value",
            HelpText = "The property value to filter with.",
            IsRequired = false,
            TypeEditor = "timestamp"
        )]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public DateTime? Value { get; set; } = null;
    }
}
