/*
 * Serializable task directive asking for analysis of one object version, named by an instance ID
 * and an object-version string.
 */
namespace CyviRel.BatchProcessor.Helpers.Directives
{
    using SolviVio.AppTasks;
    using System.Runtime.Serialization;

    [DataContract]
    public class AnalyzeObjectDirective : TaskDirective
    {
        public const string TaskType = "TaskType.TaskTypeAnalyzeObject";

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public string ObjVerString { get; set; }
    }
}
