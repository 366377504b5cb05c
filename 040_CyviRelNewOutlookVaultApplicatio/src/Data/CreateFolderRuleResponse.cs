/*
 * Result of creating a folder rule, giving the new rule's GUID together with its rule definition.
 */
using System;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class CreateFolderRuleResponse
    {
        public Guid RuleId { get; set; }
        public RuleDefinition RuleDefinition { get; set; }
    }    
}
