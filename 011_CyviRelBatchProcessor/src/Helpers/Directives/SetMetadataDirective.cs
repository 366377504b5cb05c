/*
 * Serializable task directive carrying a metadata update for one object version. It holds the
 * target ObjVer string, the external-repository identity and version details, the changed property
 * values, retry and overwrite flags, and the instance, batch and job IDs.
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
    public class SetMetadataDirective : TaskDirective
    {
        [XmlIgnore] public const string TaskType = "TaskType.SetMetadata";
        [DataMember] public string ObjVerString { get; set; }
        [DataMember] public string ExternalRepositoryName { get; set; }
        [DataMember] public string ExternalRepositoryObjectId { get; set; }
        [DataMember] public string VersionExExternalRepositoryVersionId { get; set; }
        /// <summary>
        /// The version sort key is carried both as a number and as a string, and each is set on its
        /// own; nothing here keeps the two in step.
        /// </summary>
        [DataMember] public long VersionExExternalRepositoryVersionSortKey { get; set; }
        [DataMember] public string VersionExExternalRepositoryVersionSortKeyAsString { get; set; }
        [DataMember] public int VersionExType { get; set; }
        [DataMember] public int VersionExVersion { get; set; }
        [DataMember] public bool IsPromotion { get; set; }
        /// <summary>
        /// This list has no initializer, so it is null until assigned.
        /// </summary>
        [DataMember] public List<PropertyValueJA> ChangedPropertyValues { get; set; }

        /// <summary>
        /// Being a byte, the retry count holds 0 to 255.
        /// </summary>
        [DataMember] public byte CountOfRetry { get; set; }
        [DataMember] public bool IsOverwrite { get; set; }

        [DataMember] public string InstanceId { get; set; }
        [DataMember] public string BatchId { get; set; }
        [DataMember] public string JobId { get; set; }
    }
}
