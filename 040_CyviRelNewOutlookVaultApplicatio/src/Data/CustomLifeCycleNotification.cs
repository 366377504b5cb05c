/*
 * Holds the fields of a Graph subscription lifecycle notification: the subscription id, its client
 * state, the resource and the lifecycle event type.
 */
using Microsoft.Graph.Models;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class CustomLifeCycleNotification
    {
        public string SubscriptionId { get; set; }
        public string ClientState { get; set; }
        public string Resource { get; set; }
        public LifecycleEventType LifecycleEvent { get; set; }
    }
}
