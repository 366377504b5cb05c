using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MFilesAPI;
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;

namespace CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos
{
    /// <summary>
    /// Sets the property and value information used for a filter on a look up property or value list, or a multi select value list property.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(PropertyAndValueMultiSelectLookup), UseNonPublicMembers = true)]
    [MFValueList(
        RefMember = nameof(TargetValueList),
        Required = false,
        AllowEmpty = true
    )]
    public class PropertyAndValueMultiSelectLookup : ILookupBasedPropertyAndValue, IPropertyAndValueDto<SolviVio.Configuration.MFIdentifier>
    {
        /// <summary>
        /// Property Definition
        /// </summary>
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = nameof(PropertyIdentifier), IsRequired = false, Order = 1)]
        [JsonConfEditor(
            Label = "Property",
            HelpText = "The property to filter with.",
            IsRequired = false
        )]
        [MFPropertyDef(Required = false, Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiSelectLookup })]
        public SolviVio.Configuration.MFIdentifier PropertyIdentifier { get; set; } = new SolviVio.Configuration.MFIdentifier();

        /// <summary>
        /// Value list
        /// </summary>
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(IsRequired = false, Order = 2)]
        [JsonConfEditor(
            Label = "Value List (Multi-Select)",
            IsRequired = false,
            HelpText = "The value list to filter with."
        )]
        public SolviVio.Configuration.MFIdentifier TargetValueList { get; set; } = new SolviVio.Configuration.MFIdentifier();

        /// <summary>
        /// Property value
        /// </summary>
        [DataMember(Name = "value", IsRequired = false, Order = 3)]
        [SolviVio.Configuration.MFValueListItem(AllowEmpty = true)]
        [JsonConfEditor(
            Label = "Property Value",
            HelpText = "The property value to filter with.",
            IsRequired = false
        )]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public SolviVio.Configuration.MFIdentifier Value { get; set; } = new SolviVio.Configuration.MFIdentifier();
    }
}
