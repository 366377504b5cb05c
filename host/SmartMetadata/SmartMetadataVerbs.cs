using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackendServers.Matcher;
using BackendServers.Predictor;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Host.Extensibility;
using CyviRel.SmartMetadata;
using CyviRel.SmartMetadata.Dashboard.Model;
using CyviRel.SmartMetadata.Remote;
using MFilesAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.Host.SmartMetadata
{
	/// <summary>
	/// Smart metadata (061 with 051): the application is loaded with ext-load and asked for
	/// suggestions with ext-suggest; these verbs start the predictor and matcher stand-ins its
	/// configuration points at, give the predictor its training objects and save the configuration.
	/// </summary>
	static class SmartMetadataVerbs
	{
		/// <summary>
		/// The same key is given to both servers and written into the configuration's apiKey; the
		/// two must match.
		/// </summary>
		const string ApiKey = "host-api-key";
		/// <summary>The built-in unclassified document class.</summary>
		const int UnclassifiedClass = 0;
		/// <summary>
		/// Both are null until sm-start, and sm-index, sm-match and sm-configure use them without a
		/// check, so sm-start must come first.
		/// </summary>
		static PredictorServer predictor;
		static MatcherServer matcher;
		/// <summary>The provider the server constructed for each saved instance; it answers every request of that instance.</summary>
		static readonly Dictionary<string, IIntelligenceProvider> providers = new Dictionary<string, IIntelligenceProvider>();

		[Verb( "sm-start", "start the metadata predictor and matcher stand-ins on 127.0.0.1 (and make the application's type known to ext-load)" )]
		static void Start( string[] args )
		{
			// Stopping first disposes any servers from an earlier sm-start before new ones take
			// their endpoints.
			Stop( args );
			predictor = new PredictorServer( ApiKey );
			// The application addresses the matcher's HTTP service under /matcher of its endpoint.
			matcher = new MatcherServer( ApiKey, "/matcher" );
			// Naming the application type here loads its assembly into the domain.
			Console.WriteLine( $"{typeof( MetadataPredictorApplication ).FullName}: predictor {predictor.Endpoint} grpc {predictor.Grpc.Port}, matcher {matcher.Endpoint}" );
		}

		[Verb( "sm-stop", "stop the stand-ins" )]
		static void Stop( string[] args )
		{
			predictor?.Dispose();
			matcher?.Dispose();
			// Clearing the fields makes a second sm-stop do nothing.
			predictor = null;
			matcher = null;
		}

		[Verb( "sm-index", "hand an object the backend has indexed to the predictor stand-in: PROPERTY VALUE TEXT" )]
		static void Index( string[] args )
		{
			// "sm-index 1020 Invoice total due now" indexes the text "total due now" with property
			// 1020 set to "Invoice".
			predictor.Index( string.Join( " ", args.Skip( 2 ) ), new Dictionary<int, string> { { int.Parse( args[ 0 ] ), args[ 1 ] } } );
			Console.WriteLine( "indexed for property " + args[ 0 ] + ": " + args[ 1 ] );
		}

		[Verb( "sm-property", "add a text property definition to the vault: ID NAME" )]
		static void Property( string[] args )
		{
			var admin = ExtensibilityVerbs.Vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin
			{
				PropertyDef = new PropertyDef { ID = int.Parse( args[ 0 ] ), Name = string.Join( " ", args.Skip( 1 ) ), DataType = MFDataType.MFDatatypeText }
			} );
			Console.WriteLine( $"property {admin.PropertyDef.ID}: {admin.PropertyDef.Name}" );
		}

		[Verb( "sm-lookup", "add a value list with items and a lookup property definition based on it: ID NAME ITEM..." )]
		static void Lookup( string[] args )
		{
			var vault = ExtensibilityVerbs.Vault;
			// RealObjectType false makes this a value list rather than an object type, and both
			// its names are the NAME argument.
			var valueList = vault.ValueListOperations.AddValueListAdmin( new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = args[ 1 ], NamePlural = args[ 1 ], RealObjectType = false } } ).ObjectType.ID;
			var items = args.Skip( 2 ).Select( item => vault.ValueListItemOperations.AddValueListItem( valueList, new ValueListItem { Name = item } ) ).ToList();
			var admin = vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin
			{
				PropertyDef = new PropertyDef { ID = int.Parse( args[ 0 ] ), Name = args[ 1 ], DataType = MFDataType.MFDatatypeLookup, BasedOnValueList = true, ValueList = valueList }
			} );
			Console.WriteLine( $"property {admin.PropertyDef.ID}: {args[ 1 ]}, value list {valueList} with items {string.Join( ", ", items.Select( i => i.ID + " " + i.Name ) )}" );
		}

		[Verb( "sm-match", "wait until the application's value-list sync has trained the matcher stand-in (the first run is due two minutes after the configuration is saved), then match a text: SECONDS TEXT" )]
		static void Match( string[] args )
		{
			// Each second is 10 tries of 100 ms, so SECONDS 150 waits at most 150 s, which covers
			// the two-minute first run. The loop ends early once the matcher has value list GUIDs.
			for( var i = 0; i < int.Parse( args[ 0 ] ) * 10 && matcher.ValueListGuids == null; i++ )
				System.Threading.Thread.Sleep( 100 );
			Console.WriteLine( "matcher trained: " + ( matcher.ValueListGuids != null ) );
			var operations = ExtensibilityVerbs.Vault.ApplicationTaskOperations;
			// The queue's tasks are printed whether or not training finished, to show how far the
			// sync got.
			foreach( ApplicationTaskInfo task in operations.GetTasks( operations.GetTaskIDsFromQueue( MetadataPredictorApplication.taskQueueId, null ) ) )
				Console.WriteLine( $"task {task.TaskID} {task.TaskType}: {task.State} {task.Progress}" );
			foreach( var match in matcher.Match( "", string.Join( " ", args.Skip( 1 ) ), false ) )
				Console.WriteLine( "match: " + Newtonsoft.Json.JsonConvert.SerializeObject( match ) );
		}

		[Verb( "sm-configure", "save an enabled configuration of the loaded service that calls the stand-in over HTTP: INSTANCE PROPERTY..." )]
		static void Configure( string[] args )
		{
			var endpoint = new Uri( predictor.Endpoint );
			// Every PROPERTY argument must be an integer id; each becomes a suggestion in
			// SpecificPropertyMode.
			var suggestions = new JArray( args.Skip( 1 ).Select( p => new JObject { { "term", "Property " + p }, { "mode", "SpecificPropertyMode" }, { "property", int.Parse( p ) } } ) );
			var configuration = new JObject
			{
				{ "declaration", new JObject { { "enabled", true }, { "suggestions", suggestions } } },
				{ "customConfiguration", new JObject
					{
						{ "endpoint", endpoint.GetLeftPart( UriPartial.Authority ) },
						{ "port", endpoint.Port },
						{ "apiKey", ApiKey },
						{ "classProperty", (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass },
						{ "valueListSyncConfig", new JObject { { "matcherEndpoint", new Uri( matcher.Endpoint ).GetLeftPart( UriPartial.Authority ) } } }
					} }
			};
			// The configuration travels as a string inside "text", not as a nested object.
			var input = new JObject { { "text", configuration.ToString() } };
			var service = (IExtensionMethodTarget)ExtensibilityVerbs.FindService( "MetadataPredictorIntelligenceService" );
			// Validation is only printed; the save below runs whatever it answered.
			Console.WriteLine( "validation: " + service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 0 ], "ValidateConfiguration", input.ToString() ) );
			Console.WriteLine( service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 0 ], "SaveConfiguration", input.ToString() ) );
			// As the server does after a save, the provider of the instance is constructed.
			var provider = providers[ args[ 0 ] ] = ( (IIntelligenceService)service ).CreateProvider( ExtensibilityVerbs.Operation, args[ 0 ] );
			// The provider configures its service in the background; the dashboard shows when that succeeded.
			var data = ( provider as MetadataPredictorIntelligenceProvider )?.DashboardData;
			// The wait is up to 300 × 100 ms = 30 s. When the provider is of another type, data is
			// null and the full 30 s pass.
			for( var i = 0; i < 300 && data?.ConfigState.Status != AsyncRequestState.AsyncRequestStatus.Success && data?.ConfigState.Status != AsyncRequestState.AsyncRequestStatus.Error; i++ )
				System.Threading.Thread.Sleep( 100 );
			Console.WriteLine( "configuration sent: " + data?.ConfigState.Status + " " + data?.ConfigState.ErrorMessage );
		}
	
		[Verb( "sm-suggest", "a user saves an unclassified document with a text file; the provider of an instance suggests its property values: INSTANCE TEXT" )]
		static void Suggest( string[] args )
		{
			var vault = ExtensibilityVerbs.Vault;
			// A new GUID per file keeps concurrent runs apart.
			var path = Path.Combine( Path.GetTempPath(), "smartmetadata-" + Guid.NewGuid().ToString( "N" ) + ".txt" );
			File.WriteAllText( path, string.Join( " ", args.Skip( 1 ) ) );
			var props = new PropertyValues();
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, UnclassifiedClass ) );
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFDataType.MFDatatypeText, "Document" ) );
			var files = new SourceObjectFiles();
			files.Add( -1, new SourceObjectFile { SourceFilePath = path, Title = "Document", Extension = "txt" } );
			var saved = vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, files, true, true );
			// The file is deleted once the object exists; the provider gets the text again
			// directly, not from the vault.
			File.Delete( path );
			// The instance must have been configured with sm-configure in this run; otherwise the
			// lookup throws.
			var provider = providers[ args[ 0 ] ];
			var result = provider.ExtractMetadata( ExtensibilityVerbs.Operation, new HostTextMetadataRequest( saved, string.Join( " ", args.Skip( 1 ) ) ) );
			foreach( var suggestion in result.Suggestions )
			{
				// An item reference is shown as the value list item it points at.
				var reference = ( suggestion as VaultReferenceMetadataSuggestion )?.ObjId;
				// For an item reference, the reference's Type is used as the value list id.
				var shown = reference == null ? ( suggestion as TextValueMetadataSuggestion )?.DisplayValue ?? suggestion.ToString()
					: $"item {reference.Type}/{reference.ID} {vault.ValueListItemOperations.GetValueListItemByID( reference.Type, reference.ID ).Name}";
				Console.WriteLine( $"suggestion {suggestion.Type}: {shown} ({suggestion.Confidence:0.00})" );
			}
			Console.WriteLine( $"{result.Suggestions.Count} suggestions" );
		}

		static PropertyValue Value( int propertyDef, MFDataType type, object value )
		{
			var pv = new PropertyValue { PropertyDef = propertyDef };
			pv.Value.SetValue( type, value );
			return pv;
		}
	}
}
