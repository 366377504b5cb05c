/*
 * Data contract describing an object for MIX: its ID, whether it is destroyed, relevance score,
 * checked-out and latest checked-in versions, logical timestamp, checkout user and host, flags and
 * last modification time for indexing. The constructor creates the ID, both versions and the
 * timestamp, so these start non-null.
 */
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_ObjIDInfoForMIX")]
	public class ObjIDInfoForMIX
	{
		public ObjIDInfoForMIX()
		{
			ObjID = new ObjID();
			CheckedOutVersion = new ObjVerVersion();
			LatestCheckedInVersion = new ObjVerVersion();
			VersionForMIX = new LogicalTimestamp();
		}

		[DataMember(Name = "objectId")]
		public ObjID ObjID { get; set; }

		[DataMember(Name = "isDestroyed")]
		public bool Destroyed { get; set; }

		[DataMember(Name = "relativeRelevanceScore")]
		public float RelativeRelevanceScore { get; set; }

		[DataMember(Name = "checkedOutVersion")]
		public ObjVerVersion CheckedOutVersion { get; set; }

		[DataMember(Name = "latestCheckedInVersion")]
		public ObjVerVersion LatestCheckedInVersion { get; set; }

		[DataMember(Name = "logicalTimestamp")]
		public LogicalTimestamp VersionForMIX { get; set; }

		[DataMember(Name = "checkedOutToUser")]
		public int CheckedOutTo { get; set; }

		[DataMember(Name = "checkedOutToHostname")]
		[NativeMember(Type = "CMF_String")]
		public string CheckedOutToHostName { get; set; }

		/// <summary>
		/// The constructor does not create ObjectFlags, so it stays null until set.
		/// </summary>
		[DataMember(Name = "objectFlags")]
		[NativeMember(Name = "objflags", Prefix = "")]
		public ItemFlags ObjectFlags { get; set; }

		[DataMember(Name = "lastModifiedForIndexing")]
		[NativeMember(Type = "FILETIME", Name = "LastModifiedForIndexing")]
		public System.DateTime LastModifiedForIndexing { get; set; }
	}
}
