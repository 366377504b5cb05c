using Newtonsoft.Json.Linq;
using System;

namespace SolviVio.Configuration.JsonMapping.Converters
{
	/// <summary>
	/// Converts the given flags to the flags they represent ignoring the initial value.
	/// </summary>
	internal class FlagsToFlagObjectConverter<TFlags> : IJsonValueConverter
	{
		public int InitialValue { get; set; }

		public FlagsToFlagObjectConverter(int initialValue = default(int))
		{
			InitialValue = initialValue;
		}

		/// <summary>
		/// Restores an object stored by the forward converter when one exists. Otherwise the
		/// integer is expanded through JsonConfFlagConverter.
		/// </summary>
		public void ConvertValue(JToken sourceValue, JToken targetValue)
		{
			var helper = new JObjectHelper();

			JToken originalValue = null;
			if (helper.TryFindOriginalValue(sourceValue, out originalValue, "-OriginalValue") &&
				originalValue.Type != JTokenType.Undefined)
			{
				helper.ReplaceValue(targetValue, originalValue);
				return;
			}

			JToken given = null;

			// Try to convert the source to a flags value object.
			if (sourceValue.Type == JTokenType.Integer)
			{
				var flags = sourceValue.Value<int>();
				var jcnv = new JsonConfFlagConverter();
				given = jcnv.ConvertFlags(typeof(TFlags), flags);
			}

			// Sources that are not integers turn the target into undefined.
			if (given == null)
				given = JValue.CreateUndefined();
			helper.ReplaceValue(targetValue, given);
		}

		public IJsonValueConverter Invert()
		{
			return new FlagObjectToFlagsConverter<TFlags>(InitialValue);
		}
	}
}
