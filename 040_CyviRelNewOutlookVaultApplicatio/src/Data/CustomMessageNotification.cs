/*
 * Holds the subscription id, client state and resource string of a Graph message change
 * notification.
 */
namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class CustomMessageNotification
    {
        public string SubscriptionId { get; set; }
        public string ClientState { get; set; }
        public string Resource { get; set; }
    }
}
