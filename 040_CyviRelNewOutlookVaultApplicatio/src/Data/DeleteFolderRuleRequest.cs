/*
 * Identifies a folder rule to delete by its GUID and folder. The Graph access token and the owner
 * email are optional members, so a request may leave them out.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class DeleteFolderRuleRequest
    {
        [DataMember(IsRequired = true)]
        public Guid RuleId { get; set; }

        [DataMember(IsRequired = true)]
        public FolderDefinition FolderDefinition { get; set; }

        [DataMember(IsRequired = false)]
        public string GraphAccessToken { get; set; }

        [DataMember(IsRequired = false)]
        public string OwnerEmail { get; set; }
    }
}
