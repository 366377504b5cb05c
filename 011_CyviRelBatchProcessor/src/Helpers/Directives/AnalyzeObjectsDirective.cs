/*
 * Serializable task directive carrying one instance ID and a list of object strings to analyze
 * within a single task.
 */
namespace CyviRel.BatchProcessor.Helpers.Directives
{
    using SolviVio.AppTasks;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class AnalyzeObjectsDirective : TaskDirective
    {
        public const string TaskType = "TaskType.TaskTypeAnalyzeObjects";

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public List<string> ObjectsToAnalyze { get; set; } = new List<string>();
    }
}
