/*
 * Version-level details for MIX: the object version, external ID and status, original object ID,
 * files, IDs of updated files and access control list. The constructor creates every part except
 * ExtId and ExtIdStatus, so the ExtId string starts null.
 */
using CyviRel.Common.Types.Attributes;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_ObjVerInfoForMIX")]
	public class ObjVerInfoForMIX
	{
		public ObjVerInfoForMIX()
		{
			ObjVer = new ObjVer();
			OriginalObjID = new ObjID();
			Files = new ObjectFileCollection();
			FileIDsUpdated = new FileIdCollection();
			Acl = new AccessControlList();
		}

		[DataMember(Name = "objectVersion")]
		public ObjVer ObjVer { get; set; }

		[DataMember(Name = "externalIdStatus")]
		[NativeMember(Name = "ExtIDStatus")]
		public ExtIdStatus ExtIdStatus { get; set; }

		[DataMember(Name = "externalId")]
		[NativeMember(Name = "ExtID")]
		public string ExtId { get; set; }

		[DataMember(Name = "originalObjectId")]
		public ObjID OriginalObjID { get; set; }

		[DataMember(Name = "files")]
		public ObjectFileCollection Files { get; set; }

		[DataMember(Name = "updatedFiles")]
		public FileIdCollection FileIDsUpdated { get; set; }

		[DataMember(Name = "acl")]
		[NativeMember(Name = "ACL")]
		public AccessControlList Acl { get; set; }
	}
}
