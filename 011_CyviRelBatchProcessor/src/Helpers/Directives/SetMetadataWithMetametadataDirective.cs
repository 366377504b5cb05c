/*
 * Serializable task directive that matches SetMetadataDirective field for field. The one
 * difference is that its changed values are PropertyValueWithMetadataJA items, so each value
 * carries its own metadata along with it.
 */
namespace CyviRel.BatchProcessor.Helpers.Directives
{
    using SolviVio.AppTasks;
    using NLog;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using static CyviRel.BatchProcessor.Helpers.DirectiveHelper;

    [DataContract]
    public class SetMetadataWithMetametadataDirective : TaskDirective
    {
        [XmlIgnore] public const string TaskType = "TaskType.SetMetadataWithMetametadata";
        [DataMember] public string ObjVerString { get; set; }
        [DataMember] public string ExternalRepositoryName { get; set; }
        [DataMember] public string ExternalRepositoryObjectId { get; set; }
        [DataMember] public string VersionExExternalRepositoryVersionId { get; set; }
        [DataMember] public long VersionExExternalRepositoryVersionSortKey { get; set; }
        [DataMember] public string VersionExExternalRepositoryVersionSortKeyAsString { get; set; }
        [DataMember] public int VersionExType { get; set; }
        [DataMember] public int VersionExVersion { get; set; }
        [DataMember] public bool IsPromotion { get; set; }
        /// <summary>
        /// This list has no initializer, so it is null until assigned.
        /// </summary>
        [DataMember] public List<PropertyValueWithMetadataJA> ChangedPropertyValues { get; set; }

        [DataMember] public byte CountOfRetry { get; set; }
        [DataMember] public bool IsOverwrite { get; set; }

        [DataMember] public string InstanceId { get; set; }
        [DataMember] public string BatchId { get; set; }
        [DataMember] public string JobId { get; set; }
    }
}
