using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BackendServers.Classifier;
using BackendServers.Predictor;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.ExternalConnectors.SmartClassifier;
using CyviRel.ServerBackends.ClassifierClient;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard;
using CyviRel.ExternalConnectors.SmartClassifier.Interactive;
using CyviRel.Host.Classifier;
using CyviRel.Host.Extensibility;
using CyviRel.Host.SmartMetadata;
using CyviRel.SmartMetadata;
using CyviRel.SmartMetadata.Dashboard.Model;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Classifier.Tests
{
	/// <summary>
	/// A vault with labelled documents, the smart classifier application behind its licence check and
	/// the classifier stand-in on 127.0.0.1; the training job runs once for the tests that classify.
	/// </summary>
	public sealed class TrainedVault : IDisposable
	{
		public const string ApiKey = "classifier-test-key";
		public const string Term = "Classification";

		/// <summary>The server names configurations it adds with a GUID.</summary>
		public const string TrainerInstance = "5a8f3c217b4e4d199c2a1e6f0b7d3a54";

		/// <summary>
		/// Each fixture gets its own folder, so runs never share source files; Dispose removes it.
		/// </summary>
		private readonly string root = Path.Combine( Path.GetTempPath(), "classifier-tests-" + Guid.NewGuid().ToString( "N" ) );

		public Vault Vault { get; } = HostVault.Create();
		public ClassifierServer Server { get; } = new ClassifierServer( ApiKey, "/classifier" );
		public HostApplicationContext Context { get; }
		public Application Application { get; } = new Application();
		public IOperationContext Operation => new HostOperationContext( this.Vault );
		public int Invoice { get; }
		public int Contract { get; }

		public TrainedVault()
		{
			Directory.CreateDirectory( this.root );
			// Status and suggestions are looked up under "en-US", so the session culture must
			// match.
			this.Vault.SessionInfo.ClientCulture = "en-US";
			this.Context = new HostApplicationContext( this.Vault, Guid.NewGuid(), "SmartClassifier", null, this.root );
			// Without a licence, Initialize creates no services and may throw; the exception is
			// ignored so that the services can be created directly below.
			Record.Exception( () => this.Application.Initialize( this.Operation, this.Context ) );
			// Behind the licence check: the services its Initialize creates once the licence passes.
			typeof( Application ).GetMethod( "CreateServices", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( this.Application, new object[] { this.Operation } );
			// Each class gets 25 documents whose texts differ only by a trailing number.
			this.Invoice = this.Documents( "Invoice", "Invoice number total amount due payment bank account reference" );
			this.Contract = this.Documents( "Contract", "This agreement between the parties sets the terms signed termination clause" );
		}

		public T Service<T>() => this.Application.Services.OfType<T>().Single();

		public string Method( IExtensionMethodTarget service, string instance, string method, object input ) =>
			service.ExecuteExtensionMethod( this.Operation, instance, method, JsonConvert.SerializeObject( input ) );

		/// <summary>Saves 25 one-file documents of a new class, as users would, and returns the class.</summary>
		private int Documents( string className, string text )
		{
			var classId = this.Vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin { Name = className } ).ID;
			for( var i = 1; i <= 25; i++ )
			{
				var path = Path.Combine( this.root, className + i + ".txt" );
				File.WriteAllText( path, text + " " + i );
				var props = new PropertyValues();
				props.Add( -1, Value( MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, classId ) );
				props.Add( -1, Value( MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFDataType.MFDatatypeText, className + " " + i ) );
				props.Add( -1, Value( MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, true ) );
				props.Add( -1, Value( MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged, MFDataType.MFDatatypeTimestamp, DateTime.Now ) );
				var files = new SourceObjectFiles();
				files.Add( -1, new SourceObjectFile { SourceFilePath = path, Title = className + " " + i, Extension = "txt" } );
				this.Vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, files, true, true );
			}
			return classId;
		}

		private static PropertyValue Value( MFBuiltInPropertyDef propertyDef, MFDataType type, object value )
		{
			var pv = new PropertyValue { PropertyDef = (int)propertyDef };
			pv.Value.SetValue( type, value );
			return pv;
		}

		/// <summary>The training job: an admin adds and saves a configuration, the server hands the documents to the indexer.</summary>
		public ModelStatus Train( string excludedClasses = "" )
		{
			var service = this.Service<ClassifierMultiIndexerService>();
			// The configuration must exist before SaveConfiguration can give it its text.
			this.Method( service, TrainerInstance, "AddConfiguration", new { } );
			var text = JsonConvert.SerializeObject( new Dictionary<string, object>
			{
				{ "enabled", true }, { "displayName", Term }, { "property", 100 }, { "endpoint", this.Server.Endpoint },
				{ "port", this.Server.Port }, { "apiKey", ApiKey }, { "classesToBeExcluded", excludedClasses }
			} );
			this.Method( service, TrainerInstance, "SaveConfiguration", new { text } );
			var batch = new ObjectVersionAndPropertiesOfMultipleObjects();
			// Every object in the vault, from both classes, goes to each indexer in one batch.
			foreach( ObjectVersion found in this.Vault.ObjectSearchOperations.SearchForObjectsByConditions( new SearchConditions(), MFSearchFlags.MFSearchFlagNone, false ) )
				batch.Add( -1, this.Vault.ObjectOperations.GetObjectVersionAndProperties( found.ObjVer ) );
			foreach( IObjectIndexer indexer in service.ObjectIndexers )
				indexer.IndexObjects( this.Operation, batch );
			// Training finishes asynchronously, so this polls every 100 ms for up to 60 s; a
			// status still null at the deadline is returned and fails the caller's assertions.
			var until = DateTime.UtcNow.AddSeconds( 60 );
			var status = this.Server.GetStatus( "en-US", Term );
			while( status == null && DateTime.UtcNow < until )
			{
				System.Threading.Thread.Sleep( 100 );
				status = this.Server.GetStatus( "en-US", Term );
			}
			return status;
		}

		public void Dispose()
		{
			this.Server.Dispose();
			try { Directory.Delete( this.root, true ); } catch( IOException ) { }
		}
	}

	public class SmartClassifierTests : IClassFixture<TrainedVault>
	{
		private readonly TrainedVault vault;
		/// <summary>
		/// xUnit builds a new test class for each test while the fixture is shared, so this static
		/// field makes Train run only once.
		/// </summary>
		private static ModelStatus trained;

		public SmartClassifierTests( TrainedVault vault )
		{
			this.vault = vault;
			// The lock keeps two constructors from both seeing null and training twice.
			lock( typeof( SmartClassifierTests ) )
				trained = trained ?? vault.Train();
		}

		/// <summary>
		/// Each call saves the "main" configuration again, so the most recent call decides how
		/// every later provider behaves. The 0.85 default matches the embedded default threshold.
		/// </summary>
		private IIntelligenceProvider Provider( double threshold = 0.85, string ignored = "" )
		{
			var service = this.vault.Service<IntelligenceService>();
			var text = JsonConvert.SerializeObject( new
			{
				declaration = new { enabled = true, suggestions = new[] { new { term = TrainedVault.Term, property = 100 } } },
				customConfiguration = new { endPoint = this.vault.Server.Endpoint, port = this.vault.Server.Port, apiKey = TrainedVault.ApiKey, suggestionThreshold = threshold, categoriesNotRecommended = ignored }
			} );
			this.vault.Method( service, "main", "SaveConfiguration", new { text } );
			return service.CreateProvider( this.vault.Operation, "main" );
		}

		private List<int> SuggestedClasses( IIntelligenceProvider provider, string text )
		{
			var path = Path.Combine( Path.GetTempPath(), "classifier-" + Guid.NewGuid().ToString( "N" ) + ".txt" );
			File.WriteAllText( path, text );
			try
			{
				// Only vault-reference suggestions count here, and their IDs are class IDs.
				return provider.ExtractMetadata( this.vault.Operation, new HostTextFilesRequest( path ) ).Suggestions
					.OfType<VaultReferenceMetadataSuggestion>().Select( s => s.ObjId.ID ).ToList();
			}
			finally
			{
				// The file is removed even when extraction throws.
				File.Delete( path );
			}
		}

		[Fact]
		public void TheTrainingJobTeachesTheClassifierEachClassOfTheVaultUnderItsSerializedLabel()
		{
			Assert.NotNull( trained );
			// The label is ";;;MF;1;" followed by the class ID, so class 101 becomes
			// ";;;MF;1;101". Both sides are sorted so that order plays no part.
			Assert.Equal( new[] { ";;;MF;1;" + this.vault.Invoice, ";;;MF;1;" + this.vault.Contract }.OrderBy( l => l ),
				trained.Classes.Select( c => c.ClassLabel ).OrderBy( l => l ) );
		}

		[Fact]
		public void ANewDocumentGetsItsClassSuggested()
		{
			var provider = this.Provider();

			Assert.Equal( new[] { this.vault.Invoice }, this.SuggestedClasses( provider, "Invoice 2045: the total amount due for payment to our bank account, reference 7781." ) );
			Assert.Equal( new[] { this.vault.Contract }, this.SuggestedClasses( provider, "This agreement between the parties sets the terms; signed, with a termination clause." ) );
		}

		[Fact]
		public void AFileWithoutTextDoesNotKeepTheNextFilesOfTheDocumentFromBeingClassified()
		{
			var provider = this.Provider();
			var empty = Path.Combine( Path.GetTempPath(), "classifier-" + Guid.NewGuid().ToString( "N" ) + ".txt" );
			var invoice = Path.Combine( Path.GetTempPath(), "classifier-" + Guid.NewGuid().ToString( "N" ) + ".txt" );
			File.WriteAllText( empty, "" );
			File.WriteAllText( invoice, "Invoice 2045: the total amount due for payment to our bank account, reference 7781." );
			try
			{
				// The empty file comes first, and the invoice file after it must still be
				// classified.
				var result = provider.ExtractMetadata( this.vault.Operation, new HostTextFilesRequest( empty, invoice ) );
				Assert.Equal( new[] { this.vault.Invoice }, result.Suggestions.OfType<VaultReferenceMetadataSuggestion>().Select( s => s.ObjId.ID ) );
			}
			finally
			{
				File.Delete( empty );
				File.Delete( invoice );
			}
		}

		[Fact]
		public void IgnoredClassesAndSuggestionsBelowTheThresholdAreLeftOut()
		{
			const string contract = "This agreement between the parties sets the terms; signed, with a termination clause.";

			// Naming the class in the ignore list removes its suggestion.
			Assert.Empty( this.SuggestedClasses( this.Provider( ignored: "Contract" ), contract ) );
			// A list with empty entries and other class names still lets Contract through.
			Assert.Equal( new[] { this.vault.Contract }, this.SuggestedClasses( this.Provider( ignored: "Draft;;Invoice;" ), contract ) );
			const string unknown = "Weather forecast: sunny with light winds.";
			// Unrelated text scores below the 0.85 default, but at least one class passes at 0.4.
			Assert.Empty( this.SuggestedClasses( this.Provider(), unknown ) );
			Assert.NotEmpty( this.SuggestedClasses( this.Provider( threshold: 0.4 ), unknown ) );
		}

		[Fact]
		public void AProviderThatIsNotEnabledRefusesToSuggest()
		{
			var service = this.vault.Service<IntelligenceService>();
			// The configuration is saved with enabled false. A provider is still created for it,
			// but extraction must throw ApplicationException.
			var text = JsonConvert.SerializeObject( new { declaration = new { enabled = false }, customConfiguration = new { endPoint = this.vault.Server.Endpoint } } );
			this.vault.Method( service, "off", "SaveConfiguration", new { text } );

			var provider = service.CreateProvider( this.vault.Operation, "off" );

			Assert.Throws<ApplicationException>( () => this.SuggestedClasses( provider, "Invoice total due" ) );
		}

		[Fact]
		public void TheAdminDashboardsShowTheInstancesTheTrainedClassesAndTheActiveProvider()
		{
			// Saves "main" so that the service dashboard has an active provider to show.
			this.Provider();
			var indexer = this.vault.Service<ClassifierMultiIndexerService>();

			// A null instance gives the summary over all instances, and an instance ID gives that
			// instance's page.
			var summary = indexer.GetDashboardContent( this.vault.Operation, null );
			var instance = indexer.GetDashboardContent( this.vault.Operation, TrainedVault.TrainerInstance );
			var service = this.vault.Service<IntelligenceService>().GetDashboardContent( this.vault.Operation, "main" );

			Assert.Contains( TrainedVault.Term, summary );
			Assert.Contains( "Invoice", instance );
			Assert.Contains( "Contract", instance );
			Assert.Contains( "classification suggestions", service );
		}

		[Fact]
		public void OtherApplicationsGetTheClassificationServiceAsAnExtension()
		{
			this.Provider();
			var service = this.vault.Service<IntelligenceService>();
			var type = typeof( IMetadataExtractorComponent ).Name;

			// Single requires exactly one extension of this type.
			var info = service.GetExtensionInfos( type ).Single();
			var extension = (IMetadataExtractorComponent)service.GetExtension( type, info.InstanceId, info.InstanceId );
			var path = Path.Combine( Path.GetTempPath(), "classifier-" + Guid.NewGuid().ToString( "N" ) + ".txt" );
			File.WriteAllText( path, "Invoice 2045: the total amount due for payment to our bank account, reference 7781." );
			var result = extension.ExtractMetadata( this.vault.Operation, new HostTextFilesRequest( path ), new OperationOptions() );
			File.Delete( path );

			Assert.Equal( "Document Classification Service", info.Description );
			Assert.Equal( this.vault.Invoice, result.Suggestions.OfType<VaultReferenceMetadataSuggestion>().Single().ObjId.ID );
			// A type the service does not provide yields no extension infos.
			Assert.Empty( service.GetExtensionInfos( "IDisposable" ) );
		}

		[Fact]
		public void TrainNowRetrainsTheModelOnTheAdminsCommand()
		{
			// This is the baseline; the loop waits up to 60 s for the training start time to
			// change.
			var before = this.vault.Server.GetStatus( "en-US", TrainedVault.Term ).TrainingStarted;

			this.vault.Method( this.vault.Service<ClassifierMultiIndexerService>(), TrainedVault.TrainerInstance, "TrainNow", new { } );

			var until = DateTime.UtcNow.AddSeconds( 60 );
			while( this.vault.Server.GetStatus( "en-US", TrainedVault.Term ).TrainingStarted == before && DateTime.UtcNow < until )
				System.Threading.Thread.Sleep( 100 );
			Assert.NotEqual( before, this.vault.Server.GetStatus( "en-US", TrainedVault.Term ).TrainingStarted );
		}

		[Fact]
		public void BothServicesStartFromTheirEmbeddedDefaultConfigurations()
		{
			var classifier = JObject.Parse( this.vault.Service<IntelligenceService>().GetDefaultConfigurationString( this.vault.Operation, null ) );
			var indexer = JObject.Parse( this.vault.Service<ClassifierMultiIndexerService>().GetDefaultConfigurationString( this.vault.Operation, null ) );

			// These values come from the embedded defaults, before any configuration is saved.
			Assert.Equal( 0.85, (double)classifier[ "customConfiguration" ][ "suggestionThreshold" ] );
			Assert.False( (bool)indexer[ "enabled" ] );
			Assert.Equal( TrainedVault.ApiKey, (string)indexer[ "apiKey" ] );
		}

		[Fact]
		public void TheGrpcTrainerTrainsAModel()
		{
			// A training configuration the framework resolved, for a trainer that speaks gRPC to the stand-in.
			const string instance = "0c2d7e4f9a1b4c3d8e5f6a7b8c9d0e1f";
			var service = this.vault.Service<ClassifierMultiIndexerService>();
			this.vault.Method( service, instance, "AddConfiguration", new { } );
			var text = JsonConvert.SerializeObject( new Dictionary<string, object>
			{
				{ "enabled", false }, { "displayName", "GrpcClassification" }, { "property", 100 }, { "endpoint", "127.0.0.1" },
				{ "port", this.vault.Server.Grpc.Port }, { "apiKey", TrainedVault.ApiKey }
			} );
			this.vault.Method( service, instance, "SaveConfiguration", new { text } );
			// The configuration is read back from the component after saving, in the form the
			// trainer takes.
			var configuration = service.Components.Single( c => c.InstanceId == instance ).Configuration;

			using( var trainer = new AutoTrainer( instance, configuration, this.vault.Application, new ClassifierIndexerServiceDashboardData( this.vault.Vault, instance ) ) )
			{
				trainer.RequestTraining( this.vault.Operation );

				var until = DateTime.UtcNow.AddSeconds( 60 );
				// The status is keyed by the display name, so it stays apart from the fixture's
				// model.
				while( this.vault.Server.GetStatus( "en-US", "GrpcClassification" ) == null && DateTime.UtcNow < until )
					System.Threading.Thread.Sleep( 100 );
				// The ?. makes a missing status fail as a mismatch instead of a
				// NullReferenceException. The model should hold both vault classes.
				Assert.Equal( 2, this.vault.Server.GetStatus( "en-US", "GrpcClassification" )?.Classes.Count );
			}
		}

		[Fact]
		public void ATrainerWhoseClientFailedToStartIsDisposedWithoutError()
		{
			// No class property: the trainer's health check fails to start its client at once.
			var configuration = new ClassifierMultiIndexerConfiguration { Enabled = true, Endpoint = this.vault.Server.Endpoint, ApiKey = TrainedVault.ApiKey };
			var trainer = new PropertyBasedAutoTrainer( "unstarted", configuration, this.vault.Application, new ClassifierIndexerServiceDashboardData( this.vault.Vault, "unstarted" ) );
			// The wait gives the failed start time to happen before Dispose, which must not throw.
			System.Threading.Thread.Sleep( 1000 );

			trainer.Dispose();
		}

		[Fact]
		public void SmartMetadataSuggestsTheClassifiersClassForAnUnclassifiedDocument()
		{
			// The classifier leaves invoices out until it is configured again below.
			this.Provider( ignored: "Invoice" );
			var vault = this.vault.Vault;
			var operation = new HostOperationContext( vault );
			// Property 1020 is the one the Supplier suggestion below targets.
			vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = 1020, Name = "Supplier", DataType = MFDataType.MFDatatypeText } } );
			using( var predictor = new PredictorServer( "predictor-key" ) )
			{
				// Smart metadata is installed beside the classifier, whose classification service is an installed extension.
				var context = new HostApplicationContext( vault, Guid.NewGuid(), "MetadataPredictorApplication", null, Path.Combine( Path.GetTempPath(), "classifier-sm-" + Guid.NewGuid().ToString( "N" ) ) );
				// Registering the classifier's service as an extension is what lets smart metadata
				// offer class suggestions.
				context.ExtensionServices.Add( this.vault.Service<IntelligenceService>() );
				var application = new MetadataPredictorApplication();
				application.Initialize( operation, context );
				var service = application.Services.OfType<MetadataPredictorIntelligenceService>().Single();
				var endpoint = new Uri( predictor.Endpoint );
				var configuration = new JObject
				{
					{ "declaration", new JObject { { "enabled", true }, { "suggestions", new JArray( new JObject { { "term", "Supplier" }, { "mode", "SpecificPropertyMode" }, { "property", 1020 } } ) } } },
					{ "customConfiguration", new JObject { { "endpoint", endpoint.GetLeftPart( UriPartial.Authority ) }, { "port", endpoint.Port }, { "apiKey", "predictor-key" }, { "classProperty", 100 } } }
				};
				service.ExecuteExtensionMethod( operation, "main", "SaveConfiguration", new JObject { { "text", configuration.ToString() } }.ToString() );
				var provider = (MetadataPredictorIntelligenceProvider)service.CreateProvider( operation, "main" );
				// This waits at most 300 × 100 ms = 30 s for the configuration request to end,
				// with either success or error.
				for( var i = 0; i < 300 && provider.DashboardData.ConfigState.Status != AsyncRequestState.AsyncRequestStatus.Success
					&& provider.DashboardData.ConfigState.Status != AsyncRequestState.AsyncRequestStatus.Error; i++ )
					System.Threading.Thread.Sleep( 100 );
				var props = new PropertyValues();
				var unclassified = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass };
				unclassified.Value.SetValue( MFDataType.MFDatatypeLookup, 0 );
				props.Add( -1, unclassified );
				var title = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle };
				title.Value.SetValue( MFDataType.MFDatatypeText, "Scanned letter" );
				props.Add( -1, title );
				var document = vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, null, true, true );

				const string invoice = "Invoice 2045: the total amount due for payment to our bank account, reference 7781.";
				// Invoices are still ignored here, so no class suggestion is expected.
				var before = provider.ExtractMetadata( operation, new HostTextMetadataRequest( document, invoice ) );
				// This clears the ignore list. ExtensionConfigurationSaved then lets the same
				// provider pick up the change.
				this.Provider();
				context.ExtensionConfigurationSaved();
				var result = provider.ExtractMetadata( operation, new HostTextMetadataRequest( document, invoice ) );

				Assert.DoesNotContain( before.Suggestions.OfType<VaultReferenceMetadataSuggestion>(), s => s.ObjId.Type == (int)MFBuiltInValueList.MFBuiltInValueListClasses );
				Assert.Contains( result.Suggestions.OfType<VaultReferenceMetadataSuggestion>(), s => s.ObjId.Type == (int)MFBuiltInValueList.MFBuiltInValueListClasses && s.ObjId.ID == this.vault.Invoice );
				// The suggestion leaves the stored document its class.
				Assert.NotNull( vault.ObjectOperations.GetObjectVersionAndProperties( document.ObjVer ).Properties.SearchForPropertyEx( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, true ) );
				// Uninitialize runs before the predictor server is disposed.
				application.Uninitialize( operation, context );
			}
		}
	}
}
