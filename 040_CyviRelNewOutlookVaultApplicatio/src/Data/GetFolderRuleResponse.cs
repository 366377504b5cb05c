/*
 * Returns the rule definition found for a get-rule request.
 */
namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class GetFolderRuleResponse
    {
        public RuleDefinition RuleDefinition { get; set; }
    }
}
