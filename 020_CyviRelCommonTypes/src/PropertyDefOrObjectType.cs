/*
 * Refers either to a property definition or to an object type by ID; IsPropertyDef says which kind
 * Id holds.
 */
using CyviRel.Common.Types.Attributes;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types
{
	[NativeType("CMF_PropertyDefOrObjectType")]
	public class PropertyDefOrObjectType
	{
#pragma warning disable CA1720
		[NativeMember(FieldName = "bPropertyDef")]
		public bool IsPropertyDef { get; set; }

		[NativeMember(FieldName = "lID")]
		public int Id { get; set; }
#pragma warning restore CA1720
	}

	/// <summary>
	/// The list constructor wraps the given list instead of copying it.
	/// </summary>
	public class PropertyDefOrObjectTypeCollection : Collection<PropertyDefOrObjectType>
	{
		public PropertyDefOrObjectTypeCollection()
		{
		}

		public PropertyDefOrObjectTypeCollection(IList<PropertyDefOrObjectType> propertyDefOrObjectTypes)
			: base(propertyDefOrObjectTypes)
		{
		}
	}
}
