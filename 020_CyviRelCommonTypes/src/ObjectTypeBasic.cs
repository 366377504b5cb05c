/*
 * Basic definition of an object type mapped to its native type: ID, names, ownership, default
 * property, access control lists, GUID and flags. ObjectTypeFlags stores the native flag word as
 * booleans, each tied to a named native bit by NativeEnumValue.
 */
using System;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[NativeType("CMF_ObjectTypeBasic")]
	public class ObjectTypeBasic
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public string ValueListName { get; set; }
		public bool RealObjectType { get; set; }
		public bool Hierarchical { get; set; }
		public bool HasOwner { get; set; }
		public int Owner { get; set; }
		public int OwnerPropertyDef { get; set; }
		public int DefaultPropertyDef { get; set; }

		/// <summary>
		/// Marked as a pointer and not initialized, so it may be null, unlike AccessControlList,
		/// which is created up front and cannot be replaced.
		/// </summary>
		[NativeMember(Name = "ACLForNewObjects", IsPointer = true)]
		public AccessControlList AccessControlListForNewObjects { get; set; }

		[NativeMember(Name = "ACL")]
		public AccessControlList AccessControlList { get; } = new AccessControlList();

		[NativeMember(FieldName = "guid")]
		public Guid Guid { get; set; }

		[NativeMember(FieldName = "ulFlags")]
		public ObjectTypeFlags ObjectTypeFlags { get; set; } = new ObjectTypeFlags();
	}

	/// <summary>
	/// Each property maps to one bit, so for example CanHaveFiles and AllowAdding together stand
	/// for 0x00000003 on the native side.
	/// </summary>
	[NativeType("OBJTYPEFLAGS", IsEnum = true)]
	public class ObjectTypeFlags
	{
		[NativeEnumValue("CAN_HAVE_FILES", 0x00000001U)]
		public bool CanHaveFiles { get; set; }

		[NativeEnumValue("ALLOW_ADDING", 0x00000002U)]
		public bool AllowAdding { get; set; }

		[NativeEnumValue("EXTERNAL", 0x00000004U)]
		public bool IsExternal { get; set; }

		[NativeEnumValue("SHOW_CREATION_COMMAND_IN_TASK_PANE", 0x00000008U)]
		public bool ShowCreationCommandInTaskPane { get; set; }

		[NativeEnumValue("EXTERNAL_CONN_DISABLED", 0x00000010U)]
		public bool ExternalConnectionDisabled { get; set; }

		[NativeEnumValue("TRANSLATABLE", 0x00000020U)]
		public bool IsTranslatable { get; set; }

		[NativeEnumValue("SEPARATE_PROPERTY_STORAGE", 0x00000040U)]
		public bool SeparatePropertyStorage { get; set; }

		[NativeEnumValue("DISALLOW_AS_GROUPING_LEVEL", 0x00000080U)]
		public bool DisallowAsGroupingLevel { get; set; }
	}
}
