/*
 * Describes one configured document class for saving emails, together with its optional and
 * mandatory property definitions. It is a data-contract entry that only vault administrators can
 * change in the configuration editor.
 */
using SolviVio.Common;
using SolviVio.Configuration;
using MFilesAPI;
using CyviRel.NewOutlook.VaultApplication.Configuration.EmailPropertyMappings;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Configuration.EmailClasses
{
    [UsesNewOutlookResourceManager]
    [JsonConfEditor(NameMember = "class", HelpText = "$$EmailClassSettings_HelpText")]
    [DataContract]
    public class EmailClassSettings
    {
        /// <summary>
        /// Because EmitDefaultValue is false, the member is left out of serialized output when
        /// null, and AllowEmpty lets the class stay unset.
        /// </summary>
        [DataMember(Name = "class", EmitDefaultValue = false, Order = 1)]
        [MFClass(ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, AllowEmpty = true)]
        [JsonConfEditor(
            Label = "$$Class_Label",
            HelpText = "$$Class_HelpText",
            IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null. That empty list is still emitted, because
        /// EmitDefaultValue omits only null.
        /// </summary>
        [DataMember(Name = "properties", EmitDefaultValue = false, Order = 2)]
        [MFPropertyDef(ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, AllowEmpty = true)]
        [JsonConfEditor(
            Label = "$$OptionalProperties_Label",
            HelpText = "$$OptionalProperties_HelpText",
            IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public List<MFIdentifier> OptionalProperties { get; set; } = new List<MFIdentifier>();

        /// <summary>
        /// This member shares Order 2 with "properties", so the data-contract serializer orders the
        /// two alphabetically and writes this one first.
        /// </summary>
        [DataMember(Name = "mandatoryproperties", EmitDefaultValue = false, Order = 2)]
        [MFPropertyDef(ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, AllowEmpty = true)]
        [JsonConfEditor(
            Label = "$$MandatoryProperties_Lable",
            HelpText = "$$MandatoryProperties_HelpText",
            IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public List<MFIdentifier> MandatoryProperties { get; set; } = new List<MFIdentifier>();
    }
}
