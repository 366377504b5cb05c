/*
 * Request data contract for automatic metadata: which object type and version to describe, its
 * current property values, custom data, upload sessions, and which services to ask.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_AutomaticMetadataRequest")]
	public class AutomaticMetadataRequest
	{
		[DataMember]
		public int ObjectType { get; set; }

		[DataMember]
		[NativeMember(Type = "CMF_String")]
		public string CustomData { get; set; }

		/// <summary>
		/// Collections start empty rather than null, so callers can add items without first
		/// creating the list.
		/// </summary>
		[DataMember]
		[NativeMember(Name = "UploadSessionIDs")]
		public List<int> UploadSessionIds { get; set; } = new List<int>();

		[DataMember]
		public ObjVer ObjVer { get; set; } = new ObjVer();

		[DataMember]
		public PropertyValueCollection PropertyValues { get; set; } = new PropertyValueCollection();

		[DataMember]
		[NativeMember(Name = "MetadataProviders")]
		public List<string> IntelligenceServices { get; set; } = new List<string>();

	}
}
