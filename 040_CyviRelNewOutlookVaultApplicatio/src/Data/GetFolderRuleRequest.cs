/*
 * Asks for one folder rule by its GUID together with a user id, both marked as required.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class GetFolderRuleRequest
    {
        [DataMember(IsRequired = true)]
        public Guid RuleId { get; set; }

        [DataMember(IsRequired = true)]
        public string UserId { get; set; }
    }
}
