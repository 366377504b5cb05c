/*
 * Returns a rule's GUID and its rule definition in answer to an update request.
 */
using System;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class UpdateFolderRuleResponse
    {
        public Guid RuleId { get; set; }
       public RuleDefinition RuleDefinition { get; set; }
    }
}
