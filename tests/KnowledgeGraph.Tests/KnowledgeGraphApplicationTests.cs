using System;
using System.IO;
using System.Linq;
using BackendServers.Indexer;
using CyviRel.Host.Extensibility;
using CyviRel.KnowledgeGraph;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KnowledgeGraph.Tests
{
	/// <summary>
	/// The knowledge graph application (054) as the server runs it: loaded, configured through its
	/// admin extension method, and handed saved and destroyed documents by the server's indexing.
	/// </summary>
	public class KnowledgeGraphApplicationTests : IDisposable
	{
		const string Key = "indexer-key";
		/// <summary>
		/// Each instance gets its own temporary root for document files and the app folder, so
		/// tests do not share files.
		/// </summary>
		readonly string root = Path.Combine( Path.GetTempPath(), "kg-tests-" + Guid.NewGuid().ToString( "N" ) );
		readonly Vault vault = HostVault.Create();
		readonly IndexerServer server = new IndexerServer( Key );
		readonly HostOperationContext operation;
		readonly KnowledgeGraphService service;

		// The feature flags are read from the registry; the run keeps its own (Mono reads the path
		// when the registry is first used, and none of these tests set a flag for good).
		static KnowledgeGraphApplicationTests() => Environment.SetEnvironmentVariable( "MONO_REGISTRY_PATH",
			Path.Combine( Path.GetTempPath(), "kg-tests-registry-" + Guid.NewGuid().ToString( "N" ) ) );

		public KnowledgeGraphApplicationTests()
		{
			this.operation = new HostOperationContext( this.vault );
			var app = new KnowledgeGraphApplication();
			// The app folder lies under the temporary root, so Dispose removes it along with the
			// documents.
			app.Initialize( this.operation, new HostApplicationContext( this.vault, Guid.NewGuid(), "KnowledgeGraph", null, Path.Combine( this.root, "Vaults", "Sample", "Apps" ) ) );
			// The application registers exactly one service, and Single fails if that changes.
			this.service = (KnowledgeGraphService)app.Services.Single();
		}

		public void Dispose()
		{
			this.server.Dispose();
			// The root is created only when a document is first written, so a test without
			// documents leaves nothing to delete.
			if( Directory.Exists( this.root ) )
				Directory.Delete( this.root, true );
		}

		/// <summary>
		/// Saves the configuration the way the admin UI does, as JSON wrapped in a "text" property.
		/// A null keyVault is stored as a JSON null.
		/// </summary>
		void Configure( string apiKey, JObject keyVault = null )
		{
			var configuration = new JObject
			{
				{ "externalKeyVaultConfig", keyVault },
				{ "enabled", true },
				{ "apiKey", apiKey },
				{ "endpoint", new Uri( this.server.Endpoint ).GetLeftPart( UriPartial.Authority ) },
				{ "port", this.server.Grpc.Port },
				{ "httpTimeout", 30 }
			};
			this.service.ExecuteExtensionMethod( this.operation, this.service.GetServiceConfigurationId(), "SaveConfiguration", new JObject { { "text", configuration.ToString() } }.ToString() );
		}

		ObjectVersionAndProperties CreateDocument( string title, string text )
		{
			// The document's text file is what the indexer must send as the file text.
			Directory.CreateDirectory( this.root );
			var path = Path.Combine( this.root, title + ".txt" );
			File.WriteAllText( path, text );
			var files = new SourceObjectFiles();
			files.Add( -1, new SourceObjectFile { SourceFilePath = path, Title = title, Extension = "txt" } );
			var name = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle };
			name.Value.SetValue( MFDataType.MFDatatypeText, title );
			var props = new PropertyValues();
			props.Add( -1, name );
			return this.vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, files, true, true );
		}

		[Fact]
		public void SavedDocumentsReachTheIndexWithTheirFileTextAndDeletedAndDestroyedOnesLeaveIt()
		{
			Configure( Key );
			var contract = CreateDocument( "contract", "Signed contract with ACME" );
			var batch = new ObjectVersionAndPropertiesOfMultipleObjects();
			batch.Add( -1, contract );
			batch.Add( -1, CreateDocument( "invoice", "Invoice 2026-12" ) );

			var indexer = Assert.Single( this.service.ObjectIndexers.Cast<CyviRel.Extensibility.ObjectIndexer.IObjectIndexer>() );
			indexer.IndexObjects( this.operation, batch );
			// Index keys are "0/" plus the object id, the same "type/id" form the client tests
			// use.
			Assert.Equal( new[] { "Signed contract with ACME" }, this.server.Objects[ "0/" + contract.ObjVer.ID ].Texts );
			Assert.Equal( 2, this.server.Objects.Count );

			// A version the server reports as deleted is taken out of the index rather than indexed.
			var invoice = batch[ 2 ];
			var deleted = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDeleted };
			deleted.Value.SetValue( MFDataType.MFDatatypeTimestamp, DateTime.UtcNow );
			invoice.Properties.Add( -1, deleted );
			var deletions = new ObjectVersionAndPropertiesOfMultipleObjects();
			deletions.Add( -1, invoice );
			indexer.IndexObjects( this.operation, deletions );
			Assert.False( this.server.Objects.ContainsKey( "0/" + invoice.ObjVer.ID ) );

			var destroyed = new ObjIDs();
			destroyed.Add( -1, contract.ObjVer.ObjID );
			// Destroying the contract by its ObjID removes the last entry from the index.
			indexer.IndexDestroyedObjects( this.operation, destroyed );
			Assert.Empty( this.server.Objects );
		}

		[Fact]
		public void WithTheFeatureFlagsSetDocumentsGoOverGrpcAndTheCustomerKeyIsConfigured()
		{
			var flags = Microsoft.Win32.Registry.LocalMachine.CreateSubKey( $@"Software\Motive\M-Files\{this.vault.GetServerVersionOfVault().Display}\Server\FeatureFlags" );
			try
			{
				flags.SetValue( "_BinaryExecutionMode", "PROD" );
				flags.SetValue( "V39168_Knowledge_Graph_gRPC", "PROD" );
				flags.SetValue( "V69710_CustomerKeyVaultInKnowledgeGraph", "PROD" );
				flags.Flush();
				// This shows the flags were written under MONO_REGISTRY_PATH and not to a registry
				// other runs share.
				Assert.True( Directory.Exists( Path.Combine( Environment.GetEnvironmentVariable( "MONO_REGISTRY_PATH" ), "LocalMachine" ) ) );
				this.server.KeyServer.AddKey( "customer-key", "tenant", "kv-client", "kv-secret" );
				Configure( Key, new JObject { { "enabled", true }, { "name", "customer-key" }, { "clientId", "kv-client" }, { "clientSecret", "kv-secret" }, { "clientTenantId", "tenant" } } );
				var batch = new ObjectVersionAndPropertiesOfMultipleObjects();
				var contract = CreateDocument( "contract", "Signed contract with ACME" );
				batch.Add( -1, contract );

				var indexer = Assert.Single( this.service.ObjectIndexers.Cast<CyviRel.Extensibility.ObjectIndexer.IObjectIndexer>() );
				indexer.IndexObjects( this.operation, batch );

				Assert.Equal( new[] { "Signed contract with ACME" }, this.server.Objects[ "0/" + contract.ObjVer.ID ].Texts );
				// The server records no logins for this run.
				Assert.Empty( this.server.Logins );
				// The customer key can be configured after IndexObjects has returned, so the test
				// polls for up to 100 × 100 ms = 10 s.
				for( var i = 0; i < 100 && this.server.KeyServer.Configured == null; i++ )
					System.Threading.Thread.Sleep( 100 );
				Assert.Equal( "customer-key", this.server.KeyServer.Configured?.Name );
			}
			finally
			{
				flags.Close();
				// The flags are removed again so later tests in the run see none of them.
				Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree( @"Software\Motive" );
				Directory.Delete( Environment.GetEnvironmentVariable( "MONO_REGISTRY_PATH" ), true );
			}
		}

		[Fact]
		public void APausedIndexerIsNotHandedToTheServerUntilItContinues()
		{
			Configure( Key );
			var indexer = Assert.Single( this.service.ObjectIndexers.Cast<CyviRel.Extensibility.ObjectIndexer.IObjectIndexer>() );

			// While paused, the indexer is absent from ObjectIndexers, so the server hands it
			// nothing to index.
			this.service.ExecuteExtensionMethod( this.operation, indexer.Id, "ActionPauseCmd", "{}" );
			Assert.Empty( this.service.ObjectIndexers.Cast<CyviRel.Extensibility.ObjectIndexer.IObjectIndexer>() );

			this.service.ExecuteExtensionMethod( this.operation, indexer.Id, "ActionPlayCmd", "{}" );
			Assert.Single( this.service.ObjectIndexers.Cast<CyviRel.Extensibility.ObjectIndexer.IObjectIndexer>() );
		}

		[Fact]
		public void WithAWrongApiKeyNothingIsIndexedAndTheDashboardSaysWhy()
		{
			Configure( "wrong-key" );
			var batch = new ObjectVersionAndPropertiesOfMultipleObjects();
			batch.Add( -1, CreateDocument( "contract", "Signed contract with ACME" ) );

			var indexer = Assert.Single( this.service.ObjectIndexers.Cast<CyviRel.Extensibility.ObjectIndexer.IObjectIndexer>() );
			indexer.IndexObjects( this.operation, batch );

			// A wrong key stores nothing, and the dashboard gives the reason and counts the one
			// failed object.
			Assert.Empty( this.server.Objects );
			var dashboard = this.service.ExecuteExtensionMethod( this.operation, this.service.GetServiceConfigurationId(), "GetDashboard", "{}" );
			Assert.Contains( "Invalid API key", dashboard );
			Assert.Contains( "<span>1</span> failed", dashboard );
		}
	}
}
