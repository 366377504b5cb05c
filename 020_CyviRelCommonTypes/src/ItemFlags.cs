/*
 * Holds native item flags as separate booleans, each tied to a native enum bit by its
 * NativeEnumValue attribute; flags left false are omitted from serialized data. Equality compares
 * the packed bit mask that GetHashCode builds.
 */
using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[Serializable]
	[NativeType("ITEMFLAGS", IsEnum = true)]
	public class ItemFlags
	{
		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x00000001U)]
		public bool IsStub { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x00000002U)]
		public bool IsDeleted { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x00000004U)]
		public bool IsAccessedByValid { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x00000008U)]
		public bool HasSharedFiles { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x00000010U)]
		public bool IsConflict { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x00000040U)]
		public bool IsNormal { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x00000080U)]
		public bool IsView { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue(0x00000100U)] 
		public bool HasExternalData { get; set; } = false;

		public override int GetHashCode()
		{
			// The mask uses its own consecutive bits 0x01 to 0x80, one per flag, so it is not the
			// native value; each flag has a distinct bit, so the sum never carries. For example,
			// IsStub and IsView set give 0x01 + 0x40 = 0x41.
			int objectFlagsMask =
				(int)(
				(IsStub ? 0x00000001 : 0)
				+ (IsDeleted ? 0x00000002 : 0)
				+ (IsAccessedByValid ? 0x00000004 : 0)
				+ (HasSharedFiles ? 0x00000008 : 0)
				+ (IsConflict ? 0x00000010 : 0)
				+ (IsNormal ? 0x00000020 : 0)
				+ (IsView ? 0x00000040 : 0)
				+ (HasExternalData ? 0x00000080 : 0)
				);

			return objectFlagsMask;
		}

		public override bool Equals(object obj)
		{
			if (obj == this)
				return true;

			var flags = obj as ItemFlags;
			if (flags == null)
				return false;

			// Equal masks mean every flag matches, because each flag owns a separate bit.
			return GetHashCode() == flags.GetHashCode();
		}
	}
}
