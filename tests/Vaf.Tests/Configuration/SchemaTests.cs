using System.Linq;
using System.Runtime.Serialization;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.Placeholders;
using Xunit;

namespace Vaf.Tests.Configuration
{
	/// <summary>
	/// One member per editor kind the schema covers: a labelled text, a bounded integer and a
	/// placeholder text.
	/// </summary>
	[DataContract]
	public class EditorSettings
	{
		[DataMember]
		[JsonConfEditor( Label = "Server address", HelpText = "Where to connect." )]
		public string Server { get; set; }

		[DataMember]
		[JsonConfIntegerEditor( Min = 1, Max = 10 )]
		public int Retries { get; set; }

		[DataMember]
		public PlaceholderText<NotificationPlaceholders> Subject { get; set; }
	}

	public class SchemaTests
	{
		[Fact]
		public void TheEditorSchemaDescribesTheConfigurationMembers()
		{
			// The schema is turned into JSON text and parsed back, so the assertions use the names
			// the editor reads, such as "label", "helpText" and "options".
			var json = JObject.Parse( SchemaGenerator.Generate( typeof( EditorSettings ) ).ToJson() );

			var members = json[ "editors" ][ typeof( EditorSettings ).FullName ][ "members" ];
			Assert.Equal( "Server address", (string)members[ "Server" ][ "label" ] );
			Assert.Equal( "Where to connect.", (string)members[ "Server" ][ "helpText" ] );
			Assert.Equal( 1, (int)members[ "Retries" ][ "options" ][ "min" ] );
			Assert.Equal( 10, (int)members[ "Retries" ][ "options" ][ "max" ] );

			// The placeholder text editor carries the commands its provider offers.
			var subjectType = (string)members[ "Subject" ][ "type" ];
			// The placeholder member points by its "type" to its own editor entry rather than
			// describing itself inline.
			var subjectEditor = json[ "editors" ][ subjectType ];
			Assert.Equal( "placeholderText", (string)subjectEditor[ "extend" ] );
			var commands = subjectEditor[ "customEnvironment" ][ "additional" ].Select( c => (string)c[ "command" ] ).ToList();
			Assert.Contains( "PROPERTY", commands );
			Assert.Contains( "OBJTYPE", commands );
		}

		[Fact]
		public void PlaceholderTextIsStoredAsPlainText()
		{
			var vault = new Vault();
			var storage = new ConfigurationStorageInVault();
			// The raw text holds Subject as a plain JSON string, which loading has to accept.
			storage.SaveConfigurationData( vault, "Sample.Mail", "{\"Server\":\"smtp\",\"Subject\":\"New %PROPERTY_0%\"}" );

			var loaded = storage.Load<EditorSettings>( vault, "Sample.Mail" );
			Assert.Equal( "New %PROPERTY_0%", (string)loaded.Subject );

			// Saving back must write a plain string again, unchanged as "New %PROPERTY_0%".
			storage.Save( vault, loaded, "Sample.Mail" );
			Assert.Equal( "New %PROPERTY_0%", (string)JObject.Parse( storage.ReadConfigurationData( vault, "Sample.Mail" ) )[ "Subject" ] );
		}
	}
}
