/*
 * Pairs a stored subscription record with a lifecycle notification so that both travel together as
 * one object.
 */
using Microsoft.Graph.Models;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class TaskProcessorNotification
    {

        public NamedValueStorageSubscription NamedValueStorageSubscription { get; set; }
        public CustomLifeCycleNotification CustomLifeCycleNotification { get; set; }
    }
}
