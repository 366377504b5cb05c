/*
 * Replaces the target with the name of the TObject member whose value equals an integer source.
 * Non-integer sources leave the target unchanged.
 */
using Newtonsoft.Json.Linq;
using System;

namespace SolviVio.Configuration.JsonMapping.Converters
{
	public class EnumValueToNameConverter<TObject> : IJsonValueConverter
	{
		public void ConvertValue(JToken sourceValue, JToken targetValue)
		{
			if (sourceValue.Type == JTokenType.Integer)
			{
				var value = sourceValue.Value<int>();

				try
				{
					// GetName returns null for a value with no named member, such as 99 on an enum
					// without it, so nothing is written.
					string name = System.Enum.GetName(typeof(TObject), value);
					if (!string.IsNullOrWhiteSpace(name))
					{
						var helper = new JObjectHelper();
						helper.ReplaceValue(targetValue, new JValue(name));
					}
				}
				catch (Exception) { } // failed convert
			}
		}

		public IJsonValueConverter Invert()
		{
			return new EnumNameToValueConverter<TObject>();
		}
	}
}
