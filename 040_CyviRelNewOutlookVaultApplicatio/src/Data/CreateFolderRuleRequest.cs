/*
 * Carries the input for creating a folder rule: the folder to watch, the rule settings and a
 * client state string, each marked as a required data member.
 */
using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class CreateFolderRuleRequest
    {
        [DataMember(IsRequired = true)]
        public FolderDefinition FolderDefinition { get; set; }

        [DataMember(IsRequired = true)]
        public RuleDefinition RuleDefinition { get; set; }

        [DataMember(IsRequired = true)]
        public string ClientState { get; set; }
    }
}
