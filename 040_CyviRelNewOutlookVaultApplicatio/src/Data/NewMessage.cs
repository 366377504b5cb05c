/*
 * Names one mail message by id together with a user id and a rule id, all as strings.
 */
namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class NewMessage
    {
        public string MessageId { get; set; }
        public string UserId { get; set; }
        public string RuleId { get; set; }
    }
}
