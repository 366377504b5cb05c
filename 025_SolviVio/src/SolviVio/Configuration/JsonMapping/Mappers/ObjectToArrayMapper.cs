/*
 * Claims members carrying MapObjectToArrayAttribute whose Target is empty or equals the mapping
 * attribute's Target. It attaches an ObjectToArrayConverter closed over the member's underlying
 * type.
 */
using System;

namespace SolviVio.Configuration.JsonMapping.Mappers
{
	public class ObjectToArrayMapper : IJsonValueMapper
	{
		public bool CanMap(DataMemberInfo dm, JsonMappingAttribute mapAttr)
		{
			var attr = dm.GetAttribute<MapObjectToArrayAttribute>();

			if (attr != null)
				if (string.IsNullOrEmpty(attr.Target) || attr.Target == mapAttr.Target)
						return true;

			return false;
		}

		public JsonValueMapping CreateMapping(DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping)
		{
			var converter = Activator.CreateInstance(
				typeof(Converters.ObjectToArrayConverter<>).MakeGenericType(dm.UnderlyingType)
			);

			mapping.Converter = (IJsonValueConverter)converter;
			return mapping;
		}
	}
}
