using CyviRel.Common.Types.Attributes;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Contains a value of a specific property on a specific object version.
	/// </summary>
	[DataContract]
	[NativeType("CMF_PropertyValue")]
	public class PropertyValue
	{
		#region Constructors
		/// <summary>
		/// Starts with an empty TypedValue so ToString, Equals and GetHashCode can read Value
		/// without a null check.
		/// </summary>
		public PropertyValue()
		{
			this.Value = new CyviRel.Common.Types.TypedValue();
		}

		/// <summary>
		/// The value is stored as given. A null value makes ToString, Equals and GetHashCode throw.
		/// </summary>
		public PropertyValue(int propertyDef, TypedValue value)
		{
			this.PropertyDef = propertyDef;
			this.Value = value;
		}
		#endregion

		/// <summary>
		/// Property definition ID; identifies a property.
		/// </summary>
        [DataMember]
		public int PropertyDef { get; set; }

		/// <summary>
		/// Value of the property .
		/// </summary>
		[DataMember]
		public TypedValue Value { get; set; }

		#region Object handling methods
		/// <summary>
		/// Example output: "[PropertyValue 100, Text:abc]". The format relies on TypedValue's
		/// display text.
		/// </summary>
		public override string ToString()
		{
			return string.Format("[PropertyValue {0}, {1}:{2}]",
				PropertyDef, Value.DataType, Value.GetDisplayValue());
		}

		/// <summary>
		/// Equal when the property definition and the value both match. The value comparison is
		/// left to TypedValue.
		/// </summary>
		public override bool Equals(object obj)
		{
			var that = obj as PropertyValue;

			if (that == null)
				return false;

			return this.PropertyDef == that.PropertyDef
				&& this.Value.Equals(that.Value);
		}

		public override int GetHashCode()
		{
			return (unchecked(17 * 17) + this.PropertyDef) * 17 + Value.GetHashCode();
		}

		/// <summary>
		/// Matches only on the definition id, so a set built with this comparer keeps at most one
		/// value per property. Null entries are not supported.
		/// </summary>
		private class PropertyDefComparer : IEqualityComparer<PropertyValue>
		{
			public bool Equals(PropertyValue x, PropertyValue y)
			{
				return x.PropertyDef == y.PropertyDef;
			}

			public int GetHashCode(PropertyValue obj)
			{
				return obj.PropertyDef.GetHashCode();
			}
		}

		/// <summary>
		/// An <see cref="IEqualityComparer{PropertyValue}"/> which compares only the <see cref="PropertyValue.PropertyDef"/>.
		/// </summary>
		public static IEqualityComparer<PropertyValue> PropertyDefEqualityComparer { get; } = new PropertyDefComparer();
		#endregion
	}
}
