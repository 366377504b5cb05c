/*
 * Replaces the target with the integer value of a TObject member named by a string source,
 * matching the name case-insensitively. Non-string sources leave the target unchanged, and so do
 * names that fail to parse, because the exception is caught.
 */
using Newtonsoft.Json.Linq;
using System;

namespace SolviVio.Configuration.JsonMapping.Converters
{
	public class EnumNameToValueConverter<TObject> : IJsonValueConverter
	{
		public void ConvertValue(JToken sourceValue, JToken targetValue)
		{
			if (sourceValue.Type == JTokenType.String)
			{
				var name = sourceValue.Value<string>();

				try
				{
					int value = (int)Enum.Parse(typeof(TObject), name, true);
					if (!string.IsNullOrWhiteSpace(name))
					{
						var helper = new JObjectHelper();
						helper.ReplaceValue(targetValue, new JValue(value));
					}
				}
				catch (Exception) { } // failed convert
			}
		}

		public IJsonValueConverter Invert()
		{
			return new EnumValueToNameConverter<TObject>();
		}
	}
}
