/*
 * Reads source settings by looking at the "sourceType" string and building one of four concrete
 * source classes. The same JSON can be requested as a Source itself, as a MethodSourceDefinition,
 * or as another SourceDefinition type, and the built source is wrapped to match. Null tokens give
 * null, while non-objects and missing or unknown types throw.
 */
using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace SolviVio.Configuration.Domain.Client
{
    /// <summary>
    /// Converts a JSON file to the correct <see cref="SolviVio.Configuration.Interfaces.Domain.Source"/>-implementing type
    /// </summary>
    public class SourceJsonConverter
		: JsonConverter
	{
		/// <inheritdoc />
		public override bool CanWrite => false;

		/// <inheritdoc />
		public override bool CanConvert(Type objectType)
		=>
			typeof(SolviVio.Configuration.Interfaces.Domain.Source).IsAssignableFrom(objectType)
			|| typeof(SolviVio.Configuration.Interfaces.Domain.SourceDefinition).IsAssignableFrom(objectType)
			|| typeof(SolviVio.Configuration.Interfaces.Domain.MethodSourceDefinition).IsAssignableFrom(objectType);

		/// <inheritdoc />
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null || reader.TokenType == JsonToken.Undefined)
				return null;

			if (reader.TokenType != JsonToken.StartObject)
				throw new Exception(string.Format("Unexpected Json Token {0}", reader.TokenType));

			// Loading the whole object lets "sourceType" be read before a class is chosen,
			// wherever it appears in the object.
			var jsonObject = JObject.Load(reader);
			var sourceType = jsonObject.Value<string>("sourceType");

			if (sourceType != null)
			{
				// For a Source the fields sit on the object itself; for a definition they sit in a
				// nested "source" object, e.g. {"sourceType":"NamedValueKey","source":{...}}.
				var sourceValue = typeof(SolviVio.Configuration.Interfaces.Domain.Source).IsAssignableFrom(objectType)
					? jsonObject
					: jsonObject.Value<JObject>("source");

				SolviVio.Configuration.Interfaces.Domain.Source source;

				// ToObject is called without the serializer passed in, so a default serializer
				// reads the nested object.
				if (sourceType == "VaultExtensionMethod")
					source = sourceValue.ToObject<VaultExtensionMethodSource>();
				else if (sourceType == "ExtendedVaultExtensionMethod")
					source = sourceValue.ToObject<ExtendedVaultExtensionMethodSource>();
				else if (sourceType == "NamedValueKey")
					source = sourceValue.ToObject<NamedValueKeySource>();
				else if (sourceType == "NamedValueNamespace")
					source = sourceValue.ToObject<NamedValueNamespaceSource>();
				else
					throw new JsonException($"Unkown source type: {sourceType}");

				// For a MethodSourceDefinition the built source must implement IMethodSource, or
				// the cast throws InvalidCastException.
				if (typeof(SolviVio.Configuration.Interfaces.Domain.Source).IsAssignableFrom(objectType))
					return source;
				else if(typeof(SolviVio.Configuration.Interfaces.Domain.MethodSourceDefinition) == objectType)
					return new SolviVio.Configuration.Interfaces.Domain.MethodSourceDefinition((IMethodSource)source);
				return new SolviVio.Configuration.Interfaces.Domain.SourceDefinition(source);
			}

			throw new JsonException($"Source type not defined.");
		}

		/// <inheritdoc />
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
