using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackendServers.Matcher;
using BackendServers.Predictor;
using CyviRel.Extensibility.Applications;
using CyviRel.Host.Extensibility;
using CyviRel.SmartMetadata;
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
		const string ApiKey = "host-api-key";
		static PredictorServer predictor;
		static MatcherServer matcher;

		[Verb( "sm-start", "start the metadata predictor and matcher stand-ins on 127.0.0.1 (and make the application's type known to ext-load)" )]
		static void Start( string[] args )
		{
			Stop( args );
			predictor = new PredictorServer( ApiKey );
			matcher = new MatcherServer( ApiKey );
			Console.WriteLine( $"{typeof( MetadataPredictorApplication ).FullName}: predictor {predictor.Endpoint} grpc {predictor.Grpc.Port}, matcher {matcher.Endpoint}" );
		}

		[Verb( "sm-stop", "stop the stand-ins" )]
		static void Stop( string[] args )
		{
			predictor?.Dispose();
			matcher?.Dispose();
			predictor = null;
			matcher = null;
		}

		[Verb( "sm-index", "hand an object the backend has indexed to the predictor stand-in: PROPERTY VALUE TEXT" )]
		static void Index( string[] args )
		{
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

		[Verb( "sm-configure", "save an enabled configuration of the loaded service that calls the stand-in: INSTANCE http|grpc PROPERTY..." )]
		static void Configure( string[] args )
		{
			var endpoint = new Uri( predictor.Endpoint );
			var suggestions = new JArray( args.Skip( 2 ).Select( p => new JObject { { "term", "Property " + p }, { "mode", "SpecificPropertyMode" }, { "property", int.Parse( p ) } } ) );
			var configuration = new JObject
			{
				{ "declaration", new JObject { { "enabled", true }, { "suggestions", suggestions } } },
				{ "customConfiguration", new JObject
					{
						{ "endpoint", endpoint.GetLeftPart( UriPartial.Authority ) },
						{ "port", args[ 1 ] == "grpc" ? predictor.Grpc.Port : endpoint.Port },
						{ "apiKey", ApiKey },
						{ "classProperty", (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass },
						{ "valueListSyncConfig", new JObject { { "matcherEndpoint", new Uri( matcher.Endpoint ).GetLeftPart( UriPartial.Authority ) } } }
					} }
			};
			var input = new JObject { { "text", configuration.ToString() } };
			var service = (IExtensionMethodTarget)ExtensibilityVerbs.FindService( "MetadataPredictorIntelligenceService" );
			Console.WriteLine( "validation: " + service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 0 ], "ValidateConfiguration", input.ToString() ) );
			Console.WriteLine( service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 0 ], "SaveConfiguration", input.ToString() ) );
		}
	}
}
