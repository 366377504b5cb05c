/*
 * Broadcast directive scoped to one instance ID. The three constants are the type tags for
 * registering task queues, unregistering them and cancelling the instance token.
 */
namespace CyviRel.BatchProcessor.Helpers.Directives
{
    using SolviVio.AppTasks;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [DataContract]
    public class InstanceDirective : BroadcastDirective
    {
        [XmlIgnore] public const string RegisterTaskQueuesType = "TaskType.RegisterTaskQueues";
        [XmlIgnore] public const string UnregisterTaskQueuesType = "TaskType.UnregisterTaskQueues";
        [XmlIgnore] public const string CancelInstanceTokenTaskType = "TaskType.CancelInstanceToken";

        [DataMember] public string InstanceId { get; set; }
    }
}
