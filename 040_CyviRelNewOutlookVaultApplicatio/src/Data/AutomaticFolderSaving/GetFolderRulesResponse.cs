using System.Collections.Generic;

namespace CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving
{
    /// <summary>
    /// Get Folder Rules Response 
    /// </summary>
    public class GetFolderRulesResponse
    {
        /// <summary>
        /// List of RuleDefinitions
        /// </summary>
        public List<RuleDefinitionWithRuleId> RuleDefinitions { get; set; }
    }
}
