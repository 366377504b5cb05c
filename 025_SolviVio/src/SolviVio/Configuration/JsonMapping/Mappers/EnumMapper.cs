/*
 * Claims members whose underlying type is an enum without FlagsAttribute, and gives their mapping
 * an EnumNameToValueConverter closed over that enum type. Flag enums fail CanMap here.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;

namespace SolviVio.Configuration.JsonMapping.Mappers
{
	public class EnumMapper : IJsonValueMapper
	{
		public bool CanMap(DataMemberInfo dm, JsonMappingAttribute mapAttr)
		{
			if (dm.UnderlyingType.IsEnum)
                return !dm.UnderlyingType.GetCustomAttributes(false).Any(a => a is System.FlagsAttribute);

            return false;
		}

		public JsonValueMapping CreateMapping(DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping)
		{
			// The enum type is known only through reflection, so the generic converter is built
			// with MakeGenericType and Activator.
			var converter = Activator.CreateInstance(typeof(Converters.EnumNameToValueConverter<>).MakeGenericType(dm.UnderlyingType));
			mapping.Converter = (SolviVio.Configuration.JsonMapping.IJsonValueConverter)converter;
			return mapping;
		}
	}
}
