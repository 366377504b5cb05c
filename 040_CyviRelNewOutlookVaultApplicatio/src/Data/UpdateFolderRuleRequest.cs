/*
 * Carries an update to a folder rule: the rule's GUID, its folder and the replacement rule
 * definition, all marked as required. The Graph access token and the owner email are optional
 * members.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class UpdateFolderRuleRequest
    {
        [DataMember(IsRequired = true)]
        public Guid RuleId { get; set; }

        [DataMember(IsRequired = true)]
        public FolderDefinition FolderDefinition { get; set; }

        [DataMember(IsRequired = false)]
        public string GraphAccessToken { get; set; }

        [DataMember(IsRequired = false)]
        public string OwnerEmail { get; set; }

        [DataMember(IsRequired = true)]
        public RuleDefinition RuleDefinition { get; set; }

  
    }
}
