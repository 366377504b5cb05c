/*
 * Broadcast directive with two type tags, one to request node status and one to report it. It
 * carries a NodeStatus that starts as a new instance.
 */
namespace CyviRel.BatchProcessor.Helpers.Directives
{
    using CyviRel.BatchProcessor.Models;
    using SolviVio.AppTasks;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [DataContract]
    public class StatusBroadcastDirective : BroadcastDirective
    {
        [XmlIgnore] public const string StatusRequestTaskType = "TaskType.StatusRequest";
        [XmlIgnore] public const string StatusReportTaskType = "TaskType.StatusReport";
        [DataMember] public NodeStatus NodeStatus { get; set; } = new NodeStatus();
    }
}
