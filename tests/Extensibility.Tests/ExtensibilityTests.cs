using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.Framework.Utilities;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Configuration;
using Xunit;

namespace Extensibility.Tests
{
	/// <summary>
	/// The extensibility framework as the server drives it: an application is loaded with the
	/// server's contexts and its services answer the admin configuration extension methods.
	/// </summary>
	public class ExtensibilityTests : IDisposable
	{
		private readonly string root = Path.Combine( Path.GetTempPath(), "ext-tests-" + Guid.NewGuid().ToString( "N" ) );
		private readonly Vault vault = HostVault.Create();
		private HostApplicationContext context;

		private IOperationContext Operation => new HostOperationContext( this.vault );

		public void Dispose()
		{
			if( Directory.Exists( this.root ) )
				Directory.Delete( this.root, true );
		}

		private T Load<T>( string licence = null ) where T : IApplication, new()
		{
			var app = new T();
			this.context = new HostApplicationContext( this.vault, Guid.NewGuid(), typeof( T ).Name, licence, this.root );
			app.Initialize( this.Operation, this.context );
			return app;
		}

		private static string Call( IService service, IOperationContext operation, string method, string instance, object input = null ) =>
			( (IExtensionMethodTarget)service ).ExecuteExtensionMethod( operation, instance, method, JsonConvert.SerializeObject( input ?? new { } ) );

		private static string Text( object configuration ) => JsonConvert.SerializeObject( new { text = JsonConvert.SerializeObject( configuration ) } );

		private static string Call( IService service, IOperationContext operation, string method, string instance, string rawInput ) =>
			( (IExtensionMethodTarget)service ).ExecuteExtensionMethod( operation, instance, method, rawInput );

		[Fact]
		public void ConfigurationIsStoredAndReadPerInstanceInNamedValueStorage()
		{
			var app = Load<SampleApplication>();
			var service = app.Services.OfType<SampleService>().Single();
			var folder = Directory.CreateDirectory( Path.Combine( this.root, "watched" ) ).FullName;
			Call( service, this.Operation, "AddConfiguration", "first" );
			Call( service, this.Operation, "AddConfiguration", "second" );

			Call( service, this.Operation, "SaveConfiguration", "first", Text( new { enabled = true, displayName = "First", folder } ) );

			// The server's named-value storage holds each instance under the application's and the service's namespace.
			var ns = this.context.Guid.ToString( "N" ) + "." + service.Guid.ToString( "N" );
			var first = this.vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFConfigurationValue, ns + ".first" );
			var second = this.vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFConfigurationValue, ns + ".second" );
			Assert.Contains( "First", (string)first[ "active" ] );
			Assert.DoesNotContain( "First", (string)second[ "active" ] );

			var loaded = app.ConfigurationManager.LoadConfiguration<SampleConfiguration>( this.Operation, service, "first" );
			Assert.Equal( folder, loaded.Folder );
			Assert.True( loaded.Enabled );
			Assert.Equal( folder, (string)JObject.Parse( Call( service, this.Operation, "GetConfiguration", "first" ) )[ "folder" ] );
		}

		[Fact]
		public void AConfigurationThatFailsValidationIsNotSaved()
		{
			var app = Load<SampleApplication>();
			var service = app.Services.OfType<SampleService>().Single();
			Call( service, this.Operation, "AddConfiguration", "main" );

			var missing = Path.Combine( this.root, "missing" );
			var findings = Call( service, this.Operation, "ValidateConfiguration", "main", Text( new { displayName = "Main", folder = missing } ) );
			Assert.Contains( "The folder does not exist", findings );
			Assert.ThrowsAny<Exception>( () => Call( service, this.Operation, "SaveConfiguration", "main", Text( new { displayName = "Main", folder = missing } ) ) );

			Assert.Equal( "", app.ConfigurationManager.LoadConfiguration<SampleConfiguration>( this.Operation, service, "main" ).Folder );
		}

		[Fact]
		public void InstancesAreAddedAndRemoved()
		{
			var app = Load<SampleApplication>();
			var service = app.Services.OfType<SampleService>().Single();

			Call( service, this.Operation, "AddConfiguration", "one" );
			Call( service, this.Operation, "AddConfiguration", "two" );
			Assert.Equal( new[] { "one", "two" }, app.ConfigurationManager.GetAvailableConfigurations( this.Operation, service ).OrderBy( i => i ) );
			Assert.Throws<ArgumentException>( () => Call( service, this.Operation, "AddConfiguration", "one" ) );

			// The commands sent back with the removal no longer offer to remove the removed instance.
			var commands = JObject.Parse( Call( service, this.Operation, "RemoveConfiguration", "one" ) ).SelectTokens( "directives[?(@.type=='UpdateCommands')].commands[*].id" ).Select( t => (string)t ).ToList();
			Assert.Contains( "RemoveConfiguration_two", commands );
			Assert.DoesNotContain( "RemoveConfiguration_one", commands );

			Assert.Equal( new[] { "two" }, app.ConfigurationManager.GetAvailableConfigurations( this.Operation, service ) );
			Assert.Equal( new[] { "two" }, service.GetConfigurationInstanceIds( this.Operation, true ) );
		}

		[Fact]
		public void AdminCommandsAreDispatchedToTheirHandlers()
		{
			var app = Load<SampleApplication>();
			var service = app.Services.OfType<SampleService>().Single();
			Call( service, this.Operation, "AddConfiguration", "main" );

			var commands = JArray.Parse( Call( service, this.Operation, "GetCommands", "" ) ).Select( c => (string)c[ "id" ] ).ToList();
			Assert.Contains( "AddConfiguration", commands );

			Assert.Contains( "folder", Call( service, this.Operation, "GetSchema", "main" ) );
			Assert.Contains( "\"type\":\"LoadConfiguration\"", Call( service, this.Operation, "LoadDefaultConfiguration", "main" ) );
			Assert.NotEmpty( Call( service, this.Operation, "GetStatusSummary", "main" ) );
			Assert.Throws<NotImplementedException>( () => Call( service, this.Operation, "NoSuchMethod", "main" ) );
		}

		[Fact]
		public void ValidationFindingsAreCachedByContent()
		{
			Load<SampleApplication>();
			var cache = new ValidationFindingCache<ExternalObjectTypeConfiguration>();
			var runs = 0;
			Func<List<ValidationFinding>> validator = () => { runs++; return new List<ValidationFinding>(); };
			var config = new ExternalObjectTypeConfiguration();

			cache.GetFindings( this.Operation, "a", "{\"x\":1}", config, validator );
			cache.GetFindings( this.Operation, "b", "{\"x\":1}", config, validator );
			Assert.Equal( 1, runs );

			cache.GetFindings( this.Operation, "a", "{\"x\":2}", config, validator );
			Assert.Equal( 2, runs );

			// A change of the metadata structure makes cached findings stale.
			this.vault.ObjectTypeOperations.AddObjectTypeAdmin( new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Customer", RealObjectType = true } } );
			cache.GetFindings( this.Operation, "a", "{\"x\":2}", config, validator );
			Assert.Equal( 3, runs );
		}

		[Fact]
		public void ConnectorAuthenticationIsKeptPerSpecialUser()
		{
			var app = Load<SampleApplication>();
			var connector = app.Services.OfType<SampleConnectorService>().Single();
			Call( connector, this.Operation, "AddConfiguration", "repo" );
			Call( connector, this.Operation, "SaveConfiguration", "repo", Text( new { declaration = new { enabled = true, displayName = "Repo", authenticationType = "CommonAccount" }, customConfiguration = new { folder = this.root } } ) );

			// Each special user is asked to sign in with what the connection supports for its reason.
			var indexer = JObject.Parse( Call( connector, this.Operation, "AuthenticateIndexer", "repo" ) ).SelectToken( "directives[0].authenticationOptions[0]" );
			Assert.Equal( "indexer", (string)indexer[ "accountIdentifier" ] );
			Assert.Equal( "Sample OAuth", (string)indexer[ "name" ] );
			var common = JObject.Parse( Call( connector, this.Operation, "AuthenticateCommon", "repo" ) ).SelectToken( "directives[0].authenticationOptions[0]" );
			Assert.Equal( "common", (string)common[ "accountIdentifier" ] );
			Assert.Equal( "Sample sign-in", (string)common[ "name" ] );

			// The server keeps what the common user signed in with; the dashboard tells the users apart.
			this.context.Authentications[ Tuple.Create( "repo", ExtensionAuthenticationSpecialUserType.CommonAccount ) ] =
				new AuthenticationData( "Sample sign-in", new AuthenticationProperties( new Dictionary<string, string> { { "username", "svc" } } ) );
			var dashboard = Call( connector, this.Operation, "GetDashboard", "repo" );
			Assert.Contains( "The common user is <span class=\"status-ok\">authenticated", dashboard );
			Assert.Contains( "The indexer user is <span class=\"status-error\">not authenticated", dashboard );
			Assert.Contains( "This connection is <span class=\"status-ok\">active</span>.", dashboard );
			// An indexer that is not signed in is a warning in the status list.
			var list = Call( connector, this.Operation, "GetDashboard", "" );
			Assert.Contains( "ui-icon-warning", list );
			Assert.DoesNotContain( "ui-icon-ok", list );
		}

		[Fact]
		public void AnExternalObjectTypeConnectionReadsAndWritesItsItems()
		{
			var app = Load<SampleDataSourceApplication>();
			var service = app.Services.OfType<SampleObjectTypeService>().Single();
			var list = this.vault.ValueListOperations.AddValueListAdmin( new ObjTypeAdmin
			{
				ObjectType = new ObjType { NameSingular = "Customer", RealObjectType = false, External = true },
				ConnectionString = "Service=" + service.Guid.ToString( "B" )
			} );
			var configuration = new
			{
				declaration = new { enabled = true, displayName = "Customers", valueList = list.ObjectType.ID },
				columnMapping = new[] { new { sourceColumnName = "Id", valueListMappingType = 2, insert = false, update = false }, new { sourceColumnName = "Name", valueListMappingType = 4, insert = true, update = true } }
			};
			Call( service, this.Operation, "AddConfiguration", "customers", Text( configuration ) );
			Call( service, this.Operation, "SaveConfiguration", "customers", Text( configuration ) );

			// A value list is mapped by its value-list mapping type; the object type's mapping type is hidden.
			var schema = JObject.Parse( Call( service, this.Operation, "GetSchema", "customers" ) );
			Assert.NotEqual( true, (bool?)schema.SelectTokens( "$..valueListMappingType" ).OfType<JObject>().Single( m => m[ "type" ] != null )[ "hidden" ] );
			Assert.Equal( true, (bool?)schema.SelectTokens( "$..objectTypeMappingType" ).OfType<JObject>().Single( m => m[ "type" ] != null )[ "hidden" ] );

			// Saving writes the column mappings to the vault's object type.
			list = this.vault.ObjectTypeOperations.GetObjectTypeAdmin( list.ObjectType.ID );
			Assert.Equal( new[] { "Id", "Name" }, list.ColumnMappings.Select( m => m.SourceField ) );
			Assert.Equal( new[] { false, true }, list.ColumnMappings.Select( m => m.PartOfInsert ) );

			using( var connection = service.OpenConnection( this.Operation, list.ObjectType.ID, list.ConnectionString ) )
			{
				connection.SetColumnsToRetrieve( new[] { 0, 1 } );
				connection.PrepareForDataRetrieval();
				var id = connection.InsertItem( new List<CyviRel.Extensibility.ExternalObjectTypes.ColumnValue> { new CyviRel.Extensibility.ExternalObjectTypes.ColumnValue { Definition = connection.GetAvailableColumns()[ 1 ], Value = "Gamma Oy" } } );
				var rows = connection.GetFirstItems( 10, out var more ).Select( i => string.Join( "|", i.GetValues( new[] { 0, 1 } ) ) ).ToList();
				Assert.Contains( id + "|Gamma Oy", rows );
				Assert.False( more );
			}
		}

		[Fact]
		public void TheLoggingDashboardRefreshesThroughItsUpdateCommand()
		{
			var app = Load<SampleApplication>();
			var service = app.Services.OfType<SampleService>().Single();
			var logging = this.context.Guid.ToString( "N" ) + ".Diagnostics.Logging";

			// The dashboard names the command it calls to refresh itself.
			Assert.Contains( "RefreshAll", Call( service, this.Operation, "GetDashboard", logging ) );
			Assert.NotEmpty( JObject.Parse( Call( service, this.Operation, "RefreshAll", logging ) )[ "directives" ] );
		}

		[Fact]
		public void AnExclusionRuleStillLogsItsMinimumLevel()
		{
			var configuration = new NLogLoggingConfiguration { Enabled = true, Advanced = new NLogLoggingConfiguration.AdvancedConfiguration() };
			configuration.Advanced.LoggingExclusions.Add( new NLogLoggingExclusionRule { LoggerName = "Noisy.*", MinimumLogLevelOverride = SolviVio.Configuration.Logging.LogLevel.Warn } );
			try
			{
				new NLogLogManager().UpdateConfiguration( configuration );

				// A target behind the exclusion rules receives what they let through.
				var memory = new NLog.Targets.MemoryTarget( "seen" ) { Layout = "${level}|${message}" };
				var config = NLog.LogManager.Configuration;
				config.AddRuleForAllLevels( memory, "Noisy.*" );
				NLog.LogManager.Configuration = config;

				var logger = NLog.LogManager.GetLogger( "Noisy.Component" );
				logger.Info( "chatter" );
				logger.Warn( "a warning" );
				logger.Error( "an error" );
				Assert.Equal( new[] { "Warn|a warning", "Error|an error" }, memory.Logs );
			}
			finally
			{
				NLog.LogManager.Configuration = null;
			}
		}

		[Fact]
		public void TheEmbeddedTerminologyFormsAThesaurus()
		{
			var terminology = new TerminologyResourceFileJson( new Dictionary<string, string>
				{ { TerminologyResourceFileJson.ConfigurationSettings.FileName, "CyviRel.Extensibility.Framework.Terminologies.DefaultTerminology.json" } } );
			var thesaurus = terminology.Thesaurus;

			Assert.Equal( "Default terminology", thesaurus.DisplayName );
			Assert.Equal( new[] { "Invoice" }, thesaurus.GetSubTerms( "urn:term:document" ).Select( t => t.DisplayName ) );
			Assert.Equal( new[] { "Document" }, thesaurus.GetSuperTerms( "urn:term:invoice" ).Select( t => t.DisplayName ) );
			Assert.Equal( new[] { "Bill" }, thesaurus.GetSynonymTerms( "urn:term:invoice" ).Select( t => t.DisplayName ) );
			// Synonyms go both ways.
			Assert.Equal( new[] { "Invoice" }, thesaurus.GetSynonymTerms( "urn:term:bill" ).Select( t => t.DisplayName ) );
		}

		[Fact]
		public void TheLogDownloadZipsTheSelectedLogFilesAndRefusesOthers()
		{
			var app = Load<SampleApplication>();
			var service = app.Services.OfType<SampleService>().Single();
			File.WriteAllText( Path.Combine( this.context.LogPath, "app.log" ), "started" );
			File.WriteAllText( Path.Combine( this.context.LogPath, "other.log" ), "other" );
			File.WriteAllText( Path.Combine( this.context.LogPath, "settings.txt" ), "settings" );
			// A folder beside the log root whose name begins with the root's name.
			var sibling = Directory.CreateDirectory( Path.Combine( this.context.LogPathRoot, this.context.Guid.ToString( "D" ).ToUpper() + "-private" ) );
			File.WriteAllText( Path.Combine( sibling.FullName, "secret.log" ), "secret" );
			// The dashboard's paths are relative to Applogs/<application>/: <server>/<n>/<file>.
			var folders = this.context.LogPath.Split( new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries ).Reverse().Take( 2 ).Reverse();
			var relative = string.Join( "/", folders ) + "/";
			var logs = this.context.Guid.ToString( "N" ) + ".Diagnostics.Logging";

			var dashboard = Call( service, this.Operation, "__ShowSelectLogDownloadDashboard", logs );
			Assert.Contains( relative + "other.log", dashboard );
			Assert.DoesNotContain( "settings.txt", dashboard );

			var download = JObject.Parse( Call( service, this.Operation, "__DownloadSelectedLogs", logs, new { files = new[] { relative + "app.log" } } ) );
			using( var zip = new System.IO.Compression.ZipArchive( new MemoryStream( Convert.FromBase64String( (string)download[ "directives" ][ 0 ][ "content" ] ) ) ) )
			{
				Assert.Equal( new[] { relative + "app.log" }, zip.Entries.Select( e => e.FullName ) );
				using( var reader = new StreamReader( zip.Entries[ 0 ].Open() ) )
					Assert.Equal( "started", reader.ReadToEnd() );
			}
			Assert.Throws<FileNotFoundException>( () => Call( service, this.Operation, "__DownloadSelectedLogs", logs, new { files = new[] { "../" + sibling.Name + "/secret.log" } } ) );
			Assert.Throws<FileNotFoundException>( () => Call( service, this.Operation, "__DownloadSelectedLogs", logs, new { files = new[] { relative + "settings.txt" } } ) );
		}

		[Fact]
		public void TheLoggingConfigurationIsSavedThroughTheDiagnostics()
		{
			var app = Load<SampleApplication>();
			var service = app.Services.OfType<SampleService>().Single();
			var logging = this.context.Guid.ToString( "N" ) + ".Diagnostics.Logging";

			Call( service, this.Operation, "SaveConfiguration", logging, Text( new { Enabled = true } ) );
			// A save without "text" is refused and leaves the settings as they are.
			Assert.Throws<KeyNotFoundException>( () => Call( service, this.Operation, "SaveConfiguration", logging, new { txt = "{\"Enabled\":false}" } ) );

			Assert.True( (bool)JObject.Parse( Call( service, this.Operation, "GetConfiguration", logging ) )[ "Enabled" ] );
		}

		[Theory]
		[InlineData( null, MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled )]
		[InlineData( "", MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled )]
		[InlineData( "{\"LicenseStatus\":2,\"IsValid\":true,\"Application\":\"00000000-0000-0000-0000-000000000000\"}", MFApplicationLicenseStatus.MFApplicationLicenseStatusInvalid )]
		public void ALicensedApplicationRunsNoServicesWithoutAValidLicence( string licence, MFApplicationLicenseStatus expected )
		{
			var app = Load<SampleLicensedApplication>( licence );

			Assert.Empty( app.Services );
			Assert.Equal( expected, app.GetApplicationLicenseStatus() );
			// The same application without a licence check runs its services.
			Assert.NotEmpty( Load<SampleApplication>().Services );
		}
	}
}
