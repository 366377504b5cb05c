using SolviVio.Configuration.Domain.ClientDirective;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.Domain.Client
{
	/// <summary>
	/// Converts a JSON object into the correct <see cref="IClientDirective"/> implementation.
	/// </summary>
	public class ClientDirectiveJsonConverter
		: Newtonsoft.Json.JsonConverter
	{

		/// <summary>
		/// Converter for dermining which <see cref="ClientDirectiveType"/> applies to each <see cref="IClientDirective"/> implementation.
		/// </summary>
		public static IReadOnlyDictionary<ClientDirectiveType, Type> ClientDirectiveTypeMap
			= new Dictionary<ClientDirectiveType, Type>()
			{
				{ ClientDirectiveType.ShowMessage, typeof(ShowMessage) },
				{ ClientDirectiveType.AddDomain, typeof(AddDomain) },
				{ ClientDirectiveType.RemoveDomain, typeof(RemoveDomain) },
				{ ClientDirectiveType.ReloadDomain, typeof(ReloadDomain) },
				{ ClientDirectiveType.AuthenticateUser, typeof(AuthenticateUser) },
				{ ClientDirectiveType.RevalidateDomain, typeof(RevalidateDomain) },
				{ ClientDirectiveType.RefreshDashboard, typeof(RefreshDashboard) },
				{ ClientDirectiveType.LoadConfiguration, typeof(LoadConfiguration) },
				{ ClientDirectiveType.UpdateStatusSummary, typeof(UpdateStatusSummary) },
				{ ClientDirectiveType.UpdateCommands, typeof(UpdateCommands) },
				{ ClientDirectiveType.UpdateDashboardContent, typeof(UpdateDashboardContent) },
				{ ClientDirectiveType.UpdateDomain, typeof(UpdateDomain) },
				{ ClientDirectiveType.ShowModalDashboard, typeof(ShowModalDashboard) },
				{ ClientDirectiveType.RefreshMetadataCache, typeof(RefreshMetadataCache) },
				{ ClientDirectiveType.PromptDownloadFile, typeof(PromptDownloadFile) },
				{ ClientDirectiveType.PromptUploadFile, typeof(PromptUploadFile) },
			};

		/// <inheritdoc />
		public override bool CanConvert(Type objectType) => typeof(IClientDirective) == objectType;

		/// <inheritdoc />
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Null, nothing to do.
			if (reader.TokenType == JsonToken.Null || reader.TokenType == JsonToken.Undefined)
				return null;

			// Read the initial object.
			var jObject = JObject.Load(reader);

			// Get the ClientDirectiveType corresponding to the object we need to create.
			var typeValue = jObject["type"];
			// A missing, null or undefined "type" property is rejected before any lookup is tried.
			if (typeValue == null || typeValue.Type == JTokenType.Null || typeValue.Type == JTokenType.Undefined)
				throw new JsonException("ClientDirectiveType not specified.");
			// The type may be given as an enum name or as its integer value.
			ClientDirectiveType clientDirectiveType;
			// Enum.Parse throws for an unknown name, and for an integer value the map lookup below
			// throws a KeyNotFoundException when the value is not mapped.
			if (typeValue.Type == JTokenType.String)
				clientDirectiveType = (ClientDirectiveType)Enum.Parse(typeof(ClientDirectiveType), typeValue.Value<string>());
			else if (typeValue.Type == JTokenType.Integer)
				clientDirectiveType = (ClientDirectiveType)typeValue.Value<int>();
			else
				throw new JsonException("Invalid ClientDirectiveType value.");
			// The instance is created from the map, so every new ClientDirectiveType needs an
			// entry there or reading it fails here.
			var clientDirective = Activator.CreateInstance(ClientDirectiveTypeMap[clientDirectiveType]);

			// Because we have re-loaded the content from the reader, we'll need to recreate it and restore past it.
			serializer.Populate(jObject.CreateReader(), clientDirective);

			// Return the result.
			return clientDirective;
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
