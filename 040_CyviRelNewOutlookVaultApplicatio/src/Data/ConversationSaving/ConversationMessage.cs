namespace CyviRel.NewOutlook.VaultApplication.Data.ConversationSaving
{
    /// <summary>
    /// What the conversation saving task works on: one user's saved conversation.
    /// </summary>
    public class ConversationMessage
    {
        public string UserId { get; set; }

        public string ConversationGuid { get; set; }
    }
}
