using System.Runtime.Serialization;
using CyviRel.NewOutlook.VaultApplication.JsonTypes;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    /// <summary>
    /// What a saving rule sends: the class and the property values to save the emails with.
    /// </summary>
    public class BaseRuleDefinition
    {
        [DataMember(IsRequired = true)]
        public PropertyValue[] PropertyValues { get; set; }

        [DataMember(IsRequired = true)]
        public int EmailClassId { get; set; }

        [DataMember(IsRequired = false)]
        public bool SaveAttachments { get; set; } = false;
    }
}
