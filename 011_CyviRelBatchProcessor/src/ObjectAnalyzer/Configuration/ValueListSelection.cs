/*
 * Selects a value list and some of its items as MFIdentifier references. The class-level
 * MFValueList attribute names the serialized key "valueList" as its reference member, not the
 * property name ValueList. Both members start non-null, and the item list starts empty.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    [MFValueList(RefMember = "valueList", Required = false, AllowEmpty = true)]
    public class ValueListSelection
    {
        [DataMember(Name = "valueList", IsRequired = false)]
        [MFValueList(AllowEmpty = true)]
        [JsonConfEditor(Label = "Value List", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MFIdentifier ValueList { get; set; } = new MFIdentifier();

        [DataMember(Name = "valueListItems", IsRequired = false)]
        [MFValueListItem(AllowEmpty = true)]
        [JsonConfEditor(Label = "Values", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public List<MFIdentifier> ValueListItems { get; set; } = new List<MFIdentifier>();
    }
}
