using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;
using MFilesAPI;

namespace CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos
{
    /// <summary>
    /// Sets the property and value information for a date filter.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(PropertyAndValueDate), UseNonPublicMembers = true)]
    public class PropertyAndValueDate : IPropertyAndValueDto<DateTime?>
    {
        /// <summary>
        /// The property
        /// </summary>
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "propertyDefinitionDate", EmitDefaultValue = false, Order = 1)]
        [JsonConfEditor(
            Label = "Property",
            HelpText = "The property to filter with.",
            IsRequired = false
        )]
        [MFPropertyDef(Required = false, ObjectType = typeof(DateTime), Datatypes = new MFDataType[] { MFDataType.MFDatatypeDate })]
        public SolviVio.Configuration.MFIdentifier PropertyIdentifier { get; set; } = null;

        /// <summary>
        /// The value.
        /// </summary>
        [DataMember(Name = "inputDate", IsRequired = false, Order = 2)]
        [JsonConfEditor(
            Label = "Property Value",
            HelpText = "The property value to filter with.",
            IsRequired = false,
            TypeEditor = "date"
        )]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public DateTime? Value { get; set; } = null;
    }
}
