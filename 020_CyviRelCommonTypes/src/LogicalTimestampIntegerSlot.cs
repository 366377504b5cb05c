/*
 * Stores one counter as a Mode plus two longs, UserOrAll and System. SetWithoutPriority writes one
 * number into both longs under mode All. IsBaseline looks only at the two longs, while Equals and
 * GetHashCode also include Mode.
 */
using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_LogicalTimestampIntegerSlot")]
	public class LogicalTimestampIntegerSlot
	{
		[DataMember]
		[NativeMember(FieldName = "eltipsmMode")]
		public LogicalTimestampIntegerPrioritySeparationMode Mode { get; set; }

		[DataMember]
		[NativeMember(FieldName = "liUserOrAll")]
		public long UserOrAll { get; set; }

		[DataMember]
		[NativeMember(FieldName = "liSystem")]
		public long System { get; set; }

		public void SetWithoutPriority(long value)
		{
			this.Mode = LogicalTimestampIntegerPrioritySeparationMode.All;
			// Both fields get the same number, for example SetWithoutPriority(9) leaves UserOrAll
			// = 9 and System = 9.
			this.UserOrAll = this.System = value;
		}

		#region Constructors
		public LogicalTimestampIntegerSlot()
		{
		}

		public LogicalTimestampIntegerSlot(LogicalTimestampIntegerSlot source)
		{
			this.Mode = source.Mode;
			this.UserOrAll = source.UserOrAll;
			this.System = source.System;
		}

		public LogicalTimestampIntegerSlot(LogicalTimestampIntegerPrioritySeparationMode mode, long userOrAll, long system)
		{
			this.Mode = mode;
			this.UserOrAll = userOrAll;
			this.System = system;
		}
		#endregion Constructors

		#region Public members

		public bool IsBaseline()
		{
			// Mode is ignored here, so any mode with both values zero is baseline.
			return this.UserOrAll == 0 && this.System == 0;
		}

		#endregion Public members


		#region Object overrides
		public override bool Equals(object obj)
		{
			var other = obj as LogicalTimestampIntegerSlot;
			if (other == null)
				return false;
			if (object.ReferenceEquals(this, other))
				return true;

			if (this.Mode != other.Mode)
				return false;

			if (this.UserOrAll != other.UserOrAll)
				return false;

			if (this.System != other.System)
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			// unchecked keeps the hash from throwing on overflow in checked builds.
			return unchecked(((((17 * 23) + this.Mode.GetHashCode()) * 23 + this.UserOrAll.GetHashCode()) * 23 + this.System.GetHashCode()));
		}
		#endregion Object overrides
	}
}
