/*
 * Carries everything needed to carry out one metadata write later as a serializable task
 * directive. It holds the object identity as strings, external repository version details, the
 * changed and current property values, and flags for promotion, overwrite and retries.
 */
using CyviRel.BatchProcessor.Helpers;
using SolviVio.AppTasks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.Helpers
{
	[DataContract]
	public class SetMetadataDirective : TaskDirective
	{
		[DataMember]
		public string ObjectIndexerId { get; set; }

		[DataMember]
		public string ObjVerString { get; set; }

		[DataMember]
		public string ObjIdString { get; set; }

		[DataMember]
		public string ExternalRepositoryName { get; set; }

		[DataMember]
		public string ExternalRepositoryObjectId { get; set; }

		[DataMember]
		public string VersionExExternalRepositoryVersionId { get; set; }

		[DataMember]
		public long VersionExExternalRepositoryVersionSortKey { get; set; }

		[DataMember]
		public string VersionExExternalRepositoryVersionSortKeyAsString { get; set; }

		[DataMember]
		public int VersionExType { get; set; }

		[DataMember]
		public int VersionExVersion { get; set; }

		[DataMember]
		public bool IsPromotion { get; set; }

		/// <summary>
		/// Property values are stored as DirectiveHelper.PropertyValueJA items so that the list can
		/// be serialized with the directive.
		/// </summary>
		[DataMember]
		public List<DirectiveHelper.PropertyValueJA> ChangedPropertyValues { get; set; }

		[DataMember]
		public List<DirectiveHelper.PropertyValueJA> CurrentPropertyValues { get; set; }

		/// <summary>
		/// Declared as a byte, so the retry count can range from 0 to 255.
		/// </summary>
		[DataMember]
		public byte CountOfRetry { get; set; }

		[DataMember]
		public bool IsOverwrite { get; set; }
	}
}
