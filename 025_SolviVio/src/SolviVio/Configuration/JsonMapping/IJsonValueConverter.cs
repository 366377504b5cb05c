/*
 * Converts a source JSON token into a target token. Invert returns the converter for the opposite
 * direction.
 */
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration.JsonMapping
{
	public interface IJsonValueConverter
	{
		void ConvertValue(JToken sourceValue, JToken targetValue);

		IJsonValueConverter Invert();
	}
}
