/*
 * Lists which parts of an object's data a request asks for, as three booleans mapped to native
 * bits 0x1, 0x2 and 0x4. Flags left false are omitted when serialized.
 */
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("OBJECTDATAREQUESTFLAGS", IsEnum = true)]
	public class ObjectDataRequestFlags
	{
		#region Public data

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x1, Name = "OBJECTINFO")]
		public bool ObjectInfoRequested { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x2, Name = "PROPERTIES")]
		public bool PropertyValuesRequested { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x4, Name = "ACL")]
		public bool AclRequested { get; set; }

		#endregion Public data
	}
}
