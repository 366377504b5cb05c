/*
 * Data-contract task directive carrying an instance identifier and an empty-objects-set
 * notification flag that defaults to false.
 */
using SolviVio.AppTasks;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.Helpers
{
    [DataContract]
    public class InstanceDirective : TaskDirective
    {
        [DataMember] public string InstanceId { get; set; }
        [DataMember] public bool NotifyEmptyObjectsSet { get; set; } = false;
    }
}
