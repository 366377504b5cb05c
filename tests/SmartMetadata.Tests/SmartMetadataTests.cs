using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BackendServers.Matcher;
using BackendServers.Predictor;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ExternalConnectors.Libs.ServerBackendsUtils;
using CyviRel.Host.Extensibility;
using CyviRel.Host.SmartMetadata;
using CyviRel.SmartMetadata;
using CyviRel.SmartMetadata.Dashboard.Model;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SmartMetadata.Tests
{
	public class SmartMetadataTests
	{
		const string ApiKey = "test-api-key";

		// The gRPC feature flag is read from the registry; the run keeps its own (Mono reads the path
		// when the registry is first used).
		static SmartMetadataTests() => Environment.SetEnvironmentVariable( "MONO_REGISTRY_PATH",
			Path.Combine( Path.GetTempPath(), "smartmetadata-tests-registry-" + Guid.NewGuid().ToString( "N" ) ) );

		static (MetadataPredictorApplication, HostApplicationContext) Load( Vault vault, Guid guid )
		{
			var root = Path.Combine( Path.GetTempPath(), "smartmetadata-tests", Guid.NewGuid().ToString( "N" ) );
			var context = new HostApplicationContext( vault, guid, "MetadataPredictorApplication", null, root );
			var application = new MetadataPredictorApplication();
			application.Initialize( new HostOperationContext( vault ), context );
			return (application, context);
		}

		static PropertyValue Value( int propertyDef, MFDataType type, object value )
		{
			var pv = new PropertyValue { PropertyDef = propertyDef };
			pv.Value.SetValue( type, value );
			return pv;
		}

		static MetadataPredictorIntelligenceProvider Configure( MetadataPredictorIntelligenceService service, HostOperationContext operation, PredictorServer predictor, string apiKey, bool enabled, MatcherServer matcher = null, bool grpc = false )
		{
			var endpoint = new Uri( predictor.Endpoint );
			// Over gRPC the endpoint is the service URI without the HTTP port; a fall back to HTTP would find no predictor there.
			var configuration = new JObject
			{
				{ "declaration", new JObject { { "enabled", enabled }, { "suggestions", new JArray( new JObject { { "term", "Supplier" }, { "mode", "SpecificPropertyMode" }, { "property", 1020 } } ) } } },
				{ "customConfiguration", new JObject { { "endpoint", grpc ? endpoint.Scheme + "://" + endpoint.Host : endpoint.GetLeftPart( UriPartial.Authority ) }, { "port", grpc ? predictor.Grpc.Port : endpoint.Port }, { "apiKey", apiKey }, { "classProperty", 100 } } }
			};
			if( matcher != null )
			{
				( (JArray)configuration[ "declaration" ][ "suggestions" ] ).Add( new JObject { { "term", "Customer" }, { "mode", "SpecificPropertyMode" }, { "property", 1021 } } );
				configuration[ "customConfiguration" ][ "valueListSyncConfig" ] = new JObject { { "matcherEndpoint", new Uri( matcher.Endpoint ).GetLeftPart( UriPartial.Authority ) } };
			}
			service.ExecuteExtensionMethod( operation, "main", "SaveConfiguration", new JObject { { "text", configuration.ToString() } }.ToString() );
			var provider = (MetadataPredictorIntelligenceProvider)service.CreateProvider( operation, "main" );
			for( var i = 0; enabled && i < 300 && provider.DashboardData.ConfigState.Status != AsyncRequestState.AsyncRequestStatus.Success
				&& provider.DashboardData.ConfigState.Status != AsyncRequestState.AsyncRequestStatus.Error; i++ )
				Thread.Sleep( 100 );
			return provider;
		}

		static ObjectVersionAndProperties Save( Vault vault )
		{
			var props = new PropertyValues();
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, 0 ) );
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFDataType.MFDatatypeText, "Order" ) );
			return vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, null, true, true );
		}

		static Vault VaultWithSupplier()
		{
			var vault = HostVault.Create();
			vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = 1020, Name = "Supplier", DataType = MFDataType.MFDatatypeText } } );
			return vault;
		}

		/// <summary>Adds the lookup property 1021 Customer on a new value list with the items.</summary>
		static ValueListItem[] AddCustomers( Vault vault, params string[] names )
		{
			var valueList = vault.ValueListOperations.AddValueListAdmin( new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Customer", NamePlural = "Customers", RealObjectType = false } } ).ObjectType.ID;
			vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = 1021, Name = "Customer", DataType = MFDataType.MFDatatypeLookup, BasedOnValueList = true, ValueList = valueList } } );
			return names.Select( name => vault.ValueListItemOperations.AddValueListItem( valueList, new ValueListItem { Name = name } ) ).ToArray();
		}

		[Fact]
		public void SavedDocumentGetsSuggestionFromTrainedModel()
		{
			using( var predictor = new PredictorServer( ApiKey ) )
			{
				predictor.Index( "Order of ACME Ltd for steel pipes", new Dictionary<int, string> { { 1020, "ACME" } } );
				predictor.Index( "ACME Ltd delivery of steel pipes", new Dictionary<int, string> { { 1020, "ACME" } } );
				predictor.Index( "Globex Corporation invoice for software licences", new Dictionary<int, string> { { 1020, "Globex" } } );
				predictor.Index( "Software support agreement with Globex Corporation", new Dictionary<int, string> { { 1020, "Globex" } } );
				var vault = VaultWithSupplier();
				var (application, context) = Load( vault, Guid.NewGuid() );
				var operation = new HostOperationContext( vault );
				var service = application.Services.OfType<MetadataPredictorIntelligenceService>().Single();
				var provider = Configure( service, operation, predictor, ApiKey, true );
				service.ExecuteExtensionMethod( operation, "main", "ActionTrainNowCmd__p1020_c0", "{}" );

				var result = provider.ExtractMetadata( operation, new HostTextMetadataRequest( Save( vault ), "new steel pipes from ACME" ) );

				var suggestion = Assert.Single( result.Suggestions );
				Assert.Equal( "ACME", ( (TextValueMetadataSuggestion)suggestion ).DisplayValue );
				application.Uninitialize( operation, context );
			}
		}

		[Fact]
		public void SavedDocumentGetsLookupSuggestionAsTheValueListItem()
		{
			using( var predictor = new PredictorServer( ApiKey ) )
			using( var matcher = new MatcherServer( ApiKey, "/matcher" ) )
			{
				var vault = VaultWithSupplier();
				var items = AddCustomers( vault, "Acme", "Globex" );
				// The backend labels a lookup property's objects with the item's id.
				predictor.Index( "Order of ACME Ltd for steel pipes", new Dictionary<int, string> { { 1021, items[ 0 ].ID.ToString() } } );
				predictor.Index( "Globex Corporation invoice for software licences", new Dictionary<int, string> { { 1021, items[ 1 ].ID.ToString() } } );
				var (application, context) = Load( vault, Guid.NewGuid() );
				var operation = new HostOperationContext( vault );
				var service = application.Services.OfType<MetadataPredictorIntelligenceService>().Single();
				var provider = Configure( service, operation, predictor, ApiKey, true, matcher );
				service.ExecuteExtensionMethod( operation, "main", "ActionTrainNowCmd__p1021_c0", "{}" );

				var result = provider.ExtractMetadata( operation, new HostTextMetadataRequest( Save( vault ), "software licences for Globex" ) );

				var suggestion = Assert.IsType<VaultReferenceMetadataSuggestion>( Assert.Single( result.Suggestions ) );
				Assert.Equal( items[ 1 ].ValueListID, suggestion.ObjId.Type );
				Assert.Equal( items[ 1 ].ID, suggestion.ObjId.ID );
				application.Uninitialize( operation, context );
			}
		}

		[Theory]
		[InlineData( false )]
		[InlineData( true )]
		public void AMultiSelectLookupIsSuggestedOverHttpAndGrpcAlike( bool grpc )
		{
			using( var predictor = new PredictorServer( ApiKey ) )
			using( var matcher = new MatcherServer( ApiKey, "/matcher" ) )
			{
				var vault = VaultWithSupplier();
				var items = AddCustomers( vault, "Acme", "Globex" );
				var customer = vault.PropertyDefOperations.GetPropertyDefAdmin( 1021 );
				customer.PropertyDef.DataType = MFDataType.MFDatatypeMultiSelectLookup;
				vault.PropertyDefOperations.UpdatePropertyDefAdmin( customer );
				predictor.Index( "Order of ACME Ltd for steel pipes", new Dictionary<int, string> { { 1020, "ACME" }, { 1021, items[ 0 ].ID.ToString() } } );
				predictor.Index( "Globex Corporation invoice for software licences", new Dictionary<int, string> { { 1020, "Globex" }, { 1021, items[ 1 ].ID.ToString() } } );
				var flags = Microsoft.Win32.Registry.LocalMachine.CreateSubKey( $@"Software\Motive\M-Files\{vault.GetServerVersionOfVault().Display}\Server\FeatureFlags" );
				flags.SetValue( "V39169_Smart_Metadata_gRPC", grpc ? "PROD" : "OFF" );
				flags.Flush();
				try
				{
					var (application, context) = Load( vault, Guid.NewGuid() );
					var operation = new HostOperationContext( vault );
					var service = application.Services.OfType<MetadataPredictorIntelligenceService>().Single();
					var provider = Configure( service, operation, predictor, ApiKey, true, matcher, grpc );
					service.ExecuteExtensionMethod( operation, "main", "ActionTrainNowCmd__p1020_c0", "{}" );
					service.ExecuteExtensionMethod( operation, "main", "ActionTrainNowCmd__p1021_c0", "{}" );

					var result = provider.ExtractMetadata( operation, new HostTextMetadataRequest( Save( vault ), "software licences for Globex" ) );

					Assert.Equal( "Globex", result.Suggestions.OfType<TextValueMetadataSuggestion>().Single().DisplayValue );
					Assert.Equal( items[ 1 ].ID, result.Suggestions.OfType<VaultReferenceMetadataSuggestion>().Single().ObjId.ID );
					Assert.Equal( 2, result.Suggestions.Count() );
					application.Uninitialize( operation, context );
				}
				finally
				{
					flags.Close();
					Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree( @"Software\Motive" );
				}
			}
		}

		[Fact]
		public void TheValueListSyncTaskTrainsTheMatcherWithTheItemsOfMappedLookupProperties()
		{
			using( var predictor = new PredictorServer( ApiKey ) )
			using( var matcher = new MatcherServer( ApiKey, "/matcher" ) )
			{
				var vault = VaultWithSupplier();
				var valueList = AddCustomers( vault, "Acme", "Globex" )[ 0 ].ValueListID;
				var (application, context) = Load( vault, Guid.NewGuid() );
				var operation = new HostOperationContext( vault );
				Configure( application.Services.OfType<MetadataPredictorIntelligenceService>().Single(), operation, predictor, ApiKey, true, matcher );

				// The application's first sync is due two minutes after the save.
				for( var i = 0; i < 2400 && matcher.ValueListGuids == null; i++ )
					Thread.Sleep( 100 );

				var match = Assert.Single( matcher.Match( "", "Order from Globex", false ) );
				Assert.Equal( "Globex", match.Term );
				Assert.Equal( valueList, match.Origins.Single().ValueListId );
				application.Uninitialize( operation, context );
			}
		}

		[Fact]
		public void RefreshedDashboardShowsTheTrainedModelsDetails()
		{
			using( var predictor = new PredictorServer( ApiKey ) )
			{
				predictor.Index( "Order of ACME Ltd for steel pipes", new Dictionary<int, string> { { 1020, "ACME" } } );
				predictor.Index( "Globex Corporation invoice for software licences", new Dictionary<int, string> { { 1020, "Globex" } } );
				var vault = VaultWithSupplier();
				var (application, context) = Load( vault, Guid.NewGuid() );
				var operation = new HostOperationContext( vault );
				var service = application.Services.OfType<MetadataPredictorIntelligenceService>().Single();
				Configure( service, operation, predictor, ApiKey, true );
				service.ExecuteExtensionMethod( operation, "main", "ActionTrainNowCmd__p1020_c0", "{}" );

				var dashboard = service.ExecuteExtensionMethod( operation, "main", "ActionRefreshDashboardCmd", "{}" );
				var details = service.ExecuteExtensionMethod( operation, "main", "ActionShowStatusDetailsCmd_universal_p1020_c0_cp100", "{}" );

				Assert.Contains( "ActionShowStatusDetailsCmd_universal_p1020_c0_cp100", dashboard );
				Assert.Contains( "was able to successfully train a model", details );
				application.Uninitialize( operation, context );
			}
		}

		/// <summary>The classifier application's extension as the server hands it over, suggesting the given classes.</summary>
		class Classifier : ApplicationExtension, IMetadataExtractorComponent, IApplicationExtensionService
		{
			readonly MetadataSuggestion[] suggestions;
			public Classifier( params (int Class, double Confidence)[] classes ) => this.suggestions = classes.Select( c =>
			{
				var id = new ObjID();
				id.SetIDs( (int)MFBuiltInValueList.MFBuiltInValueListClasses, c.Class );
				return (MetadataSuggestion)new VaultReferenceMetadataSuggestion( "Class", id, c.Confidence );
			} ).ToArray();
			public override void RegisterTracker( IApplicationExtensionTracker tracker ) { }
			public override void UnregisterTracker( IApplicationExtensionTracker tracker ) { }
			public CyviRel.Extensibility.Terminologies.ITerminology GetTerminology( IOperationContext operationContext ) => null;
			public MetadataResult ExtractMetadata( IOperationContext operationContext, MetadataRequest request, OperationOptions operationOptions ) => new MetadataResult( this.suggestions );
			public IEnumerable<ExtensionInfo> GetExtensionInfos( string extensionType ) => new[] { new ExtensionInfo( extensionType, "all", "", "", "MF_SMART_CLASSIFIER" ) };
			public ApplicationExtension GetExtension( string extensionType, string instanceId, object configuration ) => this;
		}

		[Fact]
		public void AClassBelowTheClassifiersThresholdIsNotTakenAfterALowConfidenceUnclassified()
		{
			using( var predictor = new PredictorServer( ApiKey ) )
			{
				var vault = VaultWithSupplier();
				var (application, context) = Load( vault, Guid.NewGuid() );
				context.ExtensionServices.Add( new Classifier( (0, 0.3), (5, 0.5) ) );
				var operation = new HostOperationContext( vault );
				var provider = Configure( application.Services.OfType<MetadataPredictorIntelligenceService>().Single(), operation, predictor, ApiKey, true );

				var result = provider.ExtractMetadata( operation, new HostTextMetadataRequest( Save( vault ), "new steel pipes from ACME" ) );

				Assert.Equal( new[] { 0 }, result.Suggestions.OfType<VaultReferenceMetadataSuggestion>()
					.Where( s => s.ObjId.Type == (int)MFBuiltInValueList.MFBuiltInValueListClasses ).Select( s => s.ObjId.ID ) );
				application.Uninitialize( operation, context );
			}
		}

		[Theory]
		[InlineData( "wrong-api-key", true, "could not be reached" )]
		[InlineData( ApiKey, false, "disabled or has an invalid configuration" )]
		public void SuggestionsAreRefusedWithAWrongKeyOrADisabledConfiguration( string apiKey, bool enabled, string reason )
		{
			using( var predictor = new PredictorServer( ApiKey ) )
			{
				var vault = VaultWithSupplier();
				var (application, context) = Load( vault, Guid.NewGuid() );
				var operation = new HostOperationContext( vault );
				var service = application.Services.OfType<MetadataPredictorIntelligenceService>().Single();
				var provider = Configure( service, operation, predictor, apiKey, enabled );

				var e = Assert.Throws<ApplicationException>( () => provider.ExtractMetadata( operation, new HostTextMetadataRequest( Save( vault ), "new steel pipes from ACME" ) ) );
				Assert.Contains( reason, e.Message );
				application.Uninitialize( operation, context );
			}
		}

		[Theory]
		[InlineData( "{\"customConfiguration\":{\"endpoint\":\"http://127.0.0.1:1\"}}" )]
		[InlineData( "{\"declaration\":{\"enabled\":false}}" )]
		public void LoadingFillsInTheDefaultClassPropertyOfTheStoredConfiguration( string stored )
		{
			var vault = HostVault.Create();
			var guid = Guid.NewGuid();
			var operation = new HostOperationContext( vault );
			// The configuration the framework stored for the service's own instance, without a class property.
			var instance = "bb76c88f5d114eaeb51df7fad3aa8b4e";
			var (saving, savingContext) = Load( vault, guid );
			saving.ConfigurationManager.SaveConfigurationData( operation, saving.Services.OfType<MetadataPredictorIntelligenceService>().Single(), instance,
				stored );
			saving.Uninitialize( operation, savingContext );

			var (application, context) = Load( vault, guid );

			var active = JObject.Parse( application.ConfigurationManager.LoadConfigurationData<object>( operation, application.Services.OfType<MetadataPredictorIntelligenceService>().Single(), instance ) );
			Assert.Equal( "{CEBF9AC9-C60C-4240-9F50-723DBF3A5CA7}", (string)active[ "customConfiguration" ][ "classProperty" ] );
			Assert.Equal( (string)JObject.Parse( stored ).SelectToken( "customConfiguration.endpoint" ), (string)active[ "customConfiguration" ][ "endpoint" ] );
			application.Uninitialize( operation, context );
		}

		[Fact]
		public void NoSyncIsAskedForWithoutANewConfiguration()
		{
			var monitor = Activator.CreateInstance( typeof( MetadataPredictorApplication ).Assembly.GetType( "CyviRel.SmartMetadata.Configuration.ConfigurationMonitor" ), true );
			var shouldSync = monitor.GetType().GetMethod( "ShouldSync" );
			Assert.False( (bool)shouldSync.Invoke( monitor, new object[] { null, null } ) );
			Assert.False( (bool)shouldSync.Invoke( monitor, new object[] { null, null } ) );
		}

		[Theory]
		[InlineData( MFDataType.MFDatatypeText, CyviRel.Grpc.Datatype.Text, CyviRel.ServerBackends.Common.Model.PropertyDataType.Text )]
		[InlineData( MFDataType.MFDatatypeFloating, CyviRel.Grpc.Datatype.RealNumber, CyviRel.ServerBackends.Common.Model.PropertyDataType.Floating )]
		[InlineData( MFDataType.MFDatatypeInteger64, CyviRel.Grpc.Datatype.Integer64, CyviRel.ServerBackends.Common.Model.PropertyDataType.Integer )]
		[InlineData( MFDataType.MFDatatypeMultiLineText, CyviRel.Grpc.Datatype.MultiLineText, CyviRel.ServerBackends.Common.Model.PropertyDataType.MultiLineText )]
		public void VaultDataTypesMapToTheBackendTypes( MFDataType vaultType, CyviRel.Grpc.Datatype wireType, CyviRel.ServerBackends.Common.Model.PropertyDataType modelType )
		{
			Assert.Equal( wireType, GrpcConversionUtils.MapPropertyDataType( vaultType ) );
			Assert.Equal( modelType, TypeConversionUtils.MapPropertyDataType( vaultType ) );
		}

		[Fact]
		public void UnsupportedDataTypesAreDroppedFromTheModelButSentAsText()
		{
			Assert.Null( TypeConversionUtils.MapPropertyDataType( MFDataType.MFDatatypeACL ) );
			Assert.Equal( CyviRel.Grpc.Datatype.Text, GrpcConversionUtils.MapPropertyDataType( MFDataType.MFDatatypeACL ) );
		}
	}
}
