/*
 * Reports a rule deletion as a success flag plus an error message text.
 */
namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class DeleteFolderRuleResponse
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
