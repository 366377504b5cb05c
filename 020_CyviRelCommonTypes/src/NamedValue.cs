using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// A string name that can refer to a metadatacard or other similar property.
	/// </summary>
	/// <remarks>
	/// The name will be a string containing only alphabet characters and underscores.
	/// </remarks>
	[Serializable]
	[DataContract]
	[NativeType("CMF_NamedValue")]
	public class NamedValue
	{
		/// <summary>
		/// Initializes the property.
		/// </summary>
		public NamedValue()
		{
		}

		/// <summary>
		/// Initializes the property.
		/// </summary>
		public NamedValue(string name, TypedValue value)
		{
			this.Name = name;
			// The value is copied, so the caller's TypedValue can change without affecting this
			// instance.
			this.Value = new TypedValue(value);
		}

		/// <summary>
		/// Indicates the name that refers to a property.
		/// </summary>
		[DataMember(Name = "name")]
		[NativeMember(Name = "Name")]
		public string Name { get; set; }

		/// <summary>
		/// Provides the value for the property.
		/// </summary>
		/// <remarks>
		/// The value can refer to a property value in the repository that is being queried, a predefined
		/// value, or some other type of value in the repository that has a name (such as a user group name).
		/// </remarks>
		[DataMember(Name = "value")]
		[NativeMember(Name = "Value")]
		public TypedValue Value { get; set; } = new TypedValue();

		public override bool Equals(object obj)
		{
			// This compares references, so an object always equals itself.
			if (this == obj)
				return true;
			var other = obj as NamedValue;
			if (other == null)
				return false;

			if (this.Name != other.Name || !EqualityHelper.Equals(this.Value, other.Value))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			// A null Name or Value adds 0, so instances with nulls can still be hashed.
			return (unchecked((17 * 23) + (this.Name?.GetHashCode() ?? 0))) * 23
				 + (this.Value?.GetHashCode() ?? 0);
		}
	}

	[Serializable]
	[CollectionDataContract]
	[NativeType("CMF_NamedValueArray", ArrayItemsName = "NamedValues")]
	public class NamedValueCollection : Collection<NamedValue>
	{
		public NamedValueCollection()
		{
		}
	}
}
