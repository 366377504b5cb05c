/*
 * Collapses a JSON object of flag entries into one TFlags integer through JsonConfFlagConverter,
 * seeded with InitialValue. The untouched source is first recorded through the helper under
 * "-OriginalValue", and the inverse converter checks that key to restore it. Null, undefined or
 * integer targets are skipped, and non-object sources produce undefined.
 */
using Newtonsoft.Json.Linq;
using System;

namespace SolviVio.Configuration.JsonMapping.Converters
{
	internal class FlagObjectToFlagsConverter<TFlags> : IJsonValueConverter
	{
		public int InitialValue { get; set; }

		public FlagObjectToFlagsConverter(int initialValue = default(int))
		{
			InitialValue = initialValue;
		}

		public void ConvertValue(JToken sourceValue, JToken targetValue)
		{
			// Target value must not be null, undefined or an integer (a value).
			if (targetValue == null || targetValue.Type == JTokenType.Undefined || targetValue.Type == JTokenType.Integer)
				return;

			JToken given = null;

			// Try to map the source.
			if (sourceValue.Type == JTokenType.Object)
			{
				var conv = new JsonConfFlagConverter();
				given = new JValue(conv.ConvertFlagObject(typeof(TFlags), (JObject)sourceValue, this.InitialValue));
			}

			var helper = new JObjectHelper();
			helper.SetOriginalValue(targetValue, sourceValue, "-OriginalValue");

			if (given == null)
				given = JValue.CreateUndefined();
			helper.ReplaceValue(targetValue, given);
		}

		public IJsonValueConverter Invert()
		{
			// The inverse receives the same InitialValue, so both directions use one seed.
			return new FlagsToFlagObjectConverter<TFlags>(InitialValue);
		}
    }
}
