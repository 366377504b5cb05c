using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SolviVio.Configuration.Domain.Client
{
	using SolviVio.Configuration.Interfaces.Domain;

	using CommandContainer = SolviVio.Configuration.Interfaces.Domain.CommandContainer;

	/// <summary>
	/// Converts a JSON object into the correct <see cref="ICommandLocation"/> implementation.
	/// </summary>
	public class CommandLocationJsonConverter
		: Newtonsoft.Json.JsonConverter
    {
		/// <summary>
		/// Converter for dermining which <see cref="CommandContainer"/> applies to each <see cref="ICommandLocation"/> implementation.
		/// </summary>
		public static IReadOnlyDictionary<CommandContainer, Type> ContainerTypeMap
            = new Dictionary<CommandContainer, Type>()
            {
                { CommandContainer.DomainButtonBar, typeof(ButtonBarCommandLocation) },
                { CommandContainer.DomainContextMenu, typeof(DomainMenuCommandLocation) },
                { CommandContainer.ConfigurationContextMenu, typeof(ConfigurationMenuCommandLocation) },
            };

		/// <inheritdoc />
		public override bool CanConvert(Type objectType) => typeof(ICommandLocation) == objectType || typeof(AbstractMenuCommandLocation) == objectType;

		/// <inheritdoc />
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			// Null, nothing to do.
			if (reader.TokenType == JsonToken.Null || reader.TokenType == JsonToken.Undefined)
				return null;

			// Read the initial object.
			var jObject = JObject.Load(reader);

			// Get the constainer enum value, since we know what type it is at this point we can skip some evaulation logic.
			var containerValue = jObject["container"];
			// A missing, null or undefined "container" property is rejected before any lookup is
			// tried.
			if (containerValue == null || containerValue.Type == JTokenType.Null || containerValue.Type == JTokenType.Undefined)
				throw new JsonException("CommandContainer not specified.");
			// The container may be given as an enum name or as its integer value.
			CommandContainer container;
			// An unmapped value makes the dictionary lookup below throw a KeyNotFoundException.
			if (containerValue.Type == JTokenType.String)
				container = (CommandContainer)Enum.Parse(typeof(CommandContainer), containerValue.Value<string>());
			else if (containerValue.Type == JTokenType.Integer)
				container = (CommandContainer)containerValue.Value<int>();
			else
				throw new JsonException("Invalid CommandContainer value.");

			// Get the constainer type that maps to the enum value.
			var type = ContainerTypeMap[container];

			// Create the object
			return jObject.ToObject(type, serializer);
		}

		/// <inheritdoc />
		public override bool CanWrite => false;

		/// <inheritdoc />
		public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
		{
			// CanWrite is false, so the serializer never calls this method.
			throw new NotSupportedException();
		}
	}
}
