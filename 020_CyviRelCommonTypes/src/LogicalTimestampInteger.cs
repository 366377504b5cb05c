/*
 * Groups six LogicalTimestampIntegerSlot counters into one integer timestamp and treats them as a
 * value. The copy constructor and the six-slot constructor clone every slot. IsBaseline requires
 * every slot to hold zeros, and Equals and GetHashCode combine all six slots in the same fixed
 * order. The params constructor fills the slots from a positional array indexed by
 * LogicalTimestampIntegerSlotType values and stores each number through SetWithoutPriority.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_LogicalTimestampInteger")]
	public class LogicalTimestampInteger
	{
		#region Constructors
		public LogicalTimestampInteger()
		{
		}

		/// <summary>
		/// This is a deep copy: each slot is cloned, so changing a slot on the copy leaves the
		/// source untouched. A null slot in source throws in the slot copy constructor.
		/// </summary>
		public LogicalTimestampInteger(LogicalTimestampInteger source)
		{
			this.Modifications = new LogicalTimestampIntegerSlot(source.Modifications);
			this.ModificationsLiFo = new LogicalTimestampIntegerSlot(source.ModificationsLiFo);
			this.ModificationsQuickIndex = new LogicalTimestampIntegerSlot(source.ModificationsQuickIndex);
			this.AclModifications = new LogicalTimestampIntegerSlot(source.AclModifications);
			this.Destructions = new LogicalTimestampIntegerSlot(source.Destructions);
			this.DestructionsQuickIndex = new LogicalTimestampIntegerSlot(source.DestructionsQuickIndex);
		}

		/// <summary>
		/// Each argument is cloned rather than referenced, so callers can reuse their slot objects
		/// afterwards.
		/// </summary>
		public LogicalTimestampInteger(LogicalTimestampIntegerSlot modifications, LogicalTimestampIntegerSlot modificationsLiFo, LogicalTimestampIntegerSlot modificationsQuickIndex, LogicalTimestampIntegerSlot aclModifications, LogicalTimestampIntegerSlot destructions, LogicalTimestampIntegerSlot destructionsQuickIndex)
		{
			this.Modifications = new LogicalTimestampIntegerSlot(modifications);
			this.ModificationsLiFo = new LogicalTimestampIntegerSlot(modificationsLiFo);
			this.ModificationsQuickIndex = new LogicalTimestampIntegerSlot(modificationsQuickIndex);
			this.AclModifications = new LogicalTimestampIntegerSlot(aclModifications);
			this.Destructions = new LogicalTimestampIntegerSlot(destructions);
			this.DestructionsQuickIndex = new LogicalTimestampIntegerSlot(destructionsQuickIndex);
		}

		/// <summary>
		/// Each slot type's numeric enum value indexes into values. Positions past the end become 0
		/// and extra entries are ignored. For example, values {5, 7} give 5 to the slot whose enum
		/// value is 0, 7 to the one with value 1, and 0 to the rest. Every slot ends in mode All
		/// with both halves equal.
		/// </summary>
		public LogicalTimestampInteger(params long[] values)
		{
			this.Modifications = new LogicalTimestampIntegerSlot();
			this.ModificationsLiFo = new LogicalTimestampIntegerSlot();
			this.ModificationsQuickIndex = new LogicalTimestampIntegerSlot();
			this.AclModifications = new LogicalTimestampIntegerSlot();
			this.Destructions = new LogicalTimestampIntegerSlot();
			this.DestructionsQuickIndex = new LogicalTimestampIntegerSlot();

			foreach (LogicalTimestampIntegerSlotType slotType in Enum.GetValues(typeof(LogicalTimestampIntegerSlotType)))
			{
				var value = 0L;
				// Count() here is the LINQ count over the array, so it equals its length.
				if (((int)slotType) < values.Count())
				{
					value = values[(int)slotType];
				}
				// Enum members without a case below change no slot.
				switch (slotType)
				{
					case LogicalTimestampIntegerSlotType.Modifications:
						this.Modifications.SetWithoutPriority(value);
						break;

					case LogicalTimestampIntegerSlotType.ModificationsLiFo:
						this.ModificationsLiFo.SetWithoutPriority(value);
						break;

					case LogicalTimestampIntegerSlotType.ModificationsQuickIndex:
						this.ModificationsQuickIndex.SetWithoutPriority(value);
						break;

					case LogicalTimestampIntegerSlotType.AclModifications:
						this.AclModifications.SetWithoutPriority(value);
						break;

					case LogicalTimestampIntegerSlotType.Destructions:
						this.Destructions.SetWithoutPriority(value);
						break;

					case LogicalTimestampIntegerSlotType.DestructionsQuickIndex:
						this.DestructionsQuickIndex.SetWithoutPriority(value);
						break;
				}
			}
		}
		#endregion Constructors


		/// <summary>
		/// These initializers give a new instance a zeroed slot, so IsBaseline, Equals and
		/// GetHashCode find no null slot after the parameterless constructor.
		/// </summary>
		[DataMember]
		public LogicalTimestampIntegerSlot Modifications { get; set; } = new LogicalTimestampIntegerSlot();

		[DataMember]
		public LogicalTimestampIntegerSlot ModificationsLiFo { get; set; } = new LogicalTimestampIntegerSlot();

		[DataMember]
		public LogicalTimestampIntegerSlot ModificationsQuickIndex { get; set; } = new LogicalTimestampIntegerSlot();

		[DataMember]
		public LogicalTimestampIntegerSlot AclModifications { get; set; } = new LogicalTimestampIntegerSlot();

		[DataMember]
		public LogicalTimestampIntegerSlot Destructions { get; set; } = new LogicalTimestampIntegerSlot();

		[DataMember]
		public LogicalTimestampIntegerSlot DestructionsQuickIndex { get; set; } = new LogicalTimestampIntegerSlot();

		#region Public members

		/// <summary>
		/// Stops at the first non-zero slot. Mode is not checked, so a slot with zero values counts
		/// as baseline whatever its mode.
		/// </summary>
		public bool IsBaseline()
		{
			return this.Modifications.IsBaseline() &&
				   this.ModificationsLiFo.IsBaseline() &&
				   this.ModificationsQuickIndex.IsBaseline() &&
				   this.AclModifications.IsBaseline() &&
				   this.Destructions.IsBaseline() &&
				   this.DestructionsQuickIndex.IsBaseline();
		}

		#endregion Public members

		#region Object overrides
		/// <summary>
		/// Compares slot by slot with slot Equals, which also compares Mode. Two timestamps that
		/// are both baseline can therefore still be unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as LogicalTimestampInteger;
			if (other == null)
				return false;
			if (System.Object.ReferenceEquals(this, other))
				return true;

			if (!this.Modifications.Equals(other.Modifications))
				return false;

			if (!this.ModificationsLiFo.Equals(other.ModificationsLiFo))
				return false;

			if (!this.ModificationsQuickIndex.Equals(other.ModificationsQuickIndex))
				return false;

			if (!this.AclModifications.Equals(other.AclModifications))
				return false;

			if (!this.Destructions.Equals(other.Destructions))
				return false;

			if (!this.DestructionsQuickIndex.Equals(other.DestructionsQuickIndex))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			// unchecked lets the multiply-and-add chain wrap on overflow instead of throwing in
			// checked builds. The slot order matches Equals.
			return unchecked((((((((17 * 23) +
				this.Modifications.GetHashCode()) * 23 +
				this.ModificationsLiFo.GetHashCode()) * 23 +
				this.ModificationsQuickIndex.GetHashCode()) * 23 +
				this.AclModifications.GetHashCode()) * 23 +
				this.Destructions.GetHashCode()) * 23 +
				this.DestructionsQuickIndex.GetHashCode()));
		}
		#endregion Object overrides
	}
}
