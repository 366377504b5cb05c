/*
 * Represents a native bit-flag enumeration as a class of boolean properties, each tied by
 * NativeEnumValue to a native name and its own bit. The bits are distinct powers of two from 0x1
 * to 0x4000, so any set of true properties gives one bitmask. For example, CanBeDeleted (0x8) plus
 * CanBeRenamed (0x40) gives 0x48. EmitDefaultValue = false leaves every false flag out of the
 * serialized data, so a missing member means false.
 */
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("OBJECTCAPABILITYFLAG", IsEnum = true)]
	public class ObjectCapabilityFlags
	{
		#region Public data

		/// <summary>
		/// Each flag must keep a bit that no other property uses, or two flags would share one mask
		/// position.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("CAN_HAVE_HISTORY", 0x1)]
		public bool CanHaveHistory { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("CAN_HAVE_RELATIONSHIPS", 0x2)]
		public bool CanHaveRelationships { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("EDITABLE_OLD_VERSION_DETAILS", 0x4)]
		public bool EditableOldVersionDetails { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("CAN_BE_DELETED", 0x8)]
		public bool CanBeDeleted { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("CAN_BE_DESTROYED", 0x10)]
		public bool CanBeDestroyed { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("CAN_BE_UNDELETED", 0x20)]
		public bool CanBeUndeleted { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("CAN_BE_RENAMED", 0x40)]
		public bool CanBeRenamed { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("EDITABLE_METADATA", 0x80)]
		public bool EditableMetadata { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("EDITABLE_ASSIGNMENTS", 0x100)]
		public bool EditableAssignments { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("EDITABLE_WORKFLOWS", 0x200)]
		public bool EditableWorkflows { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("EDITABLE_FILES", 0x400)]
		public bool EditableFiles { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("EDITABLE_VERSION_COMMENTS", 0x800)]
		public bool EditableVersionComments { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("SINGLEFILE_MULTIFILE_CONVERSION", 0x1000)]
		public bool SingleFileMultiFileConversion { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("ADD_AND_REMOVE_FILES", 0x2000)]
		public bool AddAndRemoveFiles { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("CAN_CHANGE_FILE_TYPE", 0x4000)]
		public bool CanChangeFileType { get; set; }

		#endregion Public data
	}
}
