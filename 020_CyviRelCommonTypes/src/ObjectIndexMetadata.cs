using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_ObjectIndexMetadata")]
	public class ObjectIndexMetadata
	{
		/// <summary>
		/// VersionForIX starts Uninitialized, so its Value is null until a timestamp type is set.
		/// </summary>
		public ObjectIndexMetadata()
		{
			this.VersionForIX = new LogicalTimestamp();
		}

		/// <summary>
		/// The relative relevance score of the repository object
		/// for the advanced search.
		/// </summary>
		[DataMember(Name = "relativeRelevanceScore")]
		public float RelativeRelevanceScore { get; set; }

		/// <summary>
		/// Override to control object last modified date/time for indexing
		/// purposes.
		/// Default: Latest of <see cref="ObjVer.Version"/> last modified date and
		/// <see cref="FileVer.LastModified">file last modified date</see> of all files of the object.
		/// </summary>
		[DataMember(Name = "lastModifiedForIndexing")]
		[NativeMember(Name = "LastModifiedForIndexing", Type = "FILETIME")]
		public DateTime LastModifiedForIndexing { get; set; }

		/// <summary>
		/// The logical timestamp of the latest update.
		/// </summary>
		[DataMember(Name = "logicalTimestamp")]
		public LogicalTimestamp VersionForIX { get; set; }
	}
}
