/*
 * Lets Newtonsoft.Json read properties declared as IConfigurationDomainCommand by always building
 * a ConfigurationDomainCommand and filling it from the JSON. CanWrite is false, so the serializer
 * writes these values by its default rules.
 */
using Newtonsoft.Json;
using System;

namespace SolviVio.Configuration.Domain.Client
{
    /// <summary>
    /// Converts a JSON object into the correct <see cref="Interfaces.Domain.IConfigurationDomainCommand"/> implementation.
    /// </summary>
    public class DomainCommandJsonConverter
		: Newtonsoft.Json.JsonConverter
    {
		/// <inheritdoc />
		public override bool CanConvert(Type objectType) => typeof(Interfaces.Domain.IConfigurationDomainCommand) == objectType;

		/// <inheritdoc />
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Null, nothing to do.
			if (reader.TokenType == JsonToken.Null || reader.TokenType == JsonToken.Undefined)
				return null;

			var newObject = new Interfaces.Domain.ConfigurationDomainCommand();
			// Populate fills the new instance's members straight from the live reader, so no
			// JObject is buffered and the reader ends after this object.
			serializer.Populate(reader, newObject);
			return newObject;
		}

		/// <inheritdoc />
		public override bool CanWrite => false;

		/// <inheritdoc />
		public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
