/*
 * Serializable task directive naming a custom extension method to run for one instance. TaskType
 * is the constant type tag for this directive.
 */
namespace CyviRel.BatchProcessor.Helpers.Directives
{
    using CyviRel.BatchProcessor.Models;
    using SolviVio.AppTasks;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [DataContract]
    public class ExecuteCustomExtensionMethodDirective : TaskDirective
    {
        [XmlIgnore]
        public const string TaskType = "TaskType.ExecuteCustomExtensionMethod";

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public string ExtensionMethod { get; set; }
    }
}
