/*
 * Native-mapped list of property values attached through a named native method.
 */
using CyviRel.Common.Types.Attributes;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyviRel.Common.Types
{
	[NativeType("CMF_PropertyValueArray", ArrayAttachMethod = "AttachPropertyValues")]
	public class PropertyValueCollection : Collection<PropertyValue>
	{
		public PropertyValueCollection()
		{
		}

#pragma warning disable CA1720
		/// <summary>
		/// Copies the sequence with ToList, so later changes to the source do not show here; a null
		/// sequence throws.
		/// </summary>
		public PropertyValueCollection(IEnumerable<PropertyValue> values)
			: base(values.ToList())
		{
		}
#pragma warning restore CA1720
	}
}
