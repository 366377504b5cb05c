/*
 * Claims flag enums whose JsonConverter is JsonConfFlagConverter and attaches a
 * FlagObjectToFlagsConverter for that enum. A JsonConverterAttribute on the member is checked
 * first and one on the enum type second. The converter is seeded with the member's value on a
 * freshly constructed instance of the declaring type, usually its initializer default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;

namespace SolviVio.Configuration.JsonMapping.Mappers
{
	public class FlagsObjectMapper : IJsonValueMapper
	{
		public bool CanMap(DataMemberInfo dm, JsonMappingAttribute mapAttr)
		{
			var attrs = dm.UnderlyingType.GetCustomAttributes(false);
			
			// isFlagEnum / attr.ConverterType == typeof(JsonConfFlagConverter)
			return dm.UnderlyingType.IsEnum && attrs.Any(a => a is System.FlagsAttribute) && 
				(
					dm.GetAttribute<JsonConverterAttribute>() ??
					(JsonConverterAttribute)attrs.FirstOrDefault(a => a is JsonConverterAttribute)
				)?.ConverterType == typeof(JsonConfFlagConverter);
		}

		public JsonValueMapping CreateMapping(DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping)
        {
            var initialValue = 0;

            // Construction or the int cast can throw, for example without a parameterless
            // constructor or with a non-int underlying type. Any exception is swallowed and the
            // seed stays 0.
            try
            {
                var iv = Activator.CreateInstance(dm.MemberInfo.DeclaringType);

                if (dm.MemberInfo.MemberType == MemberTypes.Property)
                    initialValue = (int)((PropertyInfo)dm.MemberInfo).GetValue(iv);
                else
                    initialValue = (int)((FieldInfo)dm.MemberInfo).GetValue(iv);
            }
            catch(Exception)
            { }

			// The seed is passed as the converter's constructor argument.
			var converter = Activator.CreateInstance(typeof(Converters.FlagObjectToFlagsConverter<>).MakeGenericType(dm.UnderlyingType), initialValue);
			mapping.Converter = (SolviVio.Configuration.JsonMapping.IJsonValueConverter)converter;
			return mapping;
		}
	}
}
