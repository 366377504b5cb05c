/*
 * Pairs an object ID with one of its file versions; the parameterless constructor creates empty
 * parts, while the other stores the given instances as they are.
 */
using CyviRel.Common.Types.Attributes;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_ObjFileVer")]
	public class ObjFileVer
	{
		[DataMember(Name = "objid")]
		[NativeMember(Name = "ObjID")]
		public ObjID ObjId { get; set; } = new ObjID();

		[DataMember(Name = "filever")]
		[NativeMember(Name = "FileVer")]
		public FileVer FileVer { get; set; } = new FileVer();

		public ObjFileVer()
		{
		}

		public ObjFileVer(ObjID objid, FileVer filever)
		{
			ObjId = objid;
			FileVer = filever;
		}
	}
}
