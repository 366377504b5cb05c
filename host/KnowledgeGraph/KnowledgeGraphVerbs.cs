using System;
using System.Linq;
using BackendServers.Indexer;
using CyviRel.Host.Extensibility;
using Newtonsoft.Json.Linq;

namespace CyviRel.Host.KnowledgeGraph
{
	/// <summary>
	/// Knowledge graph (054): the application is loaded with ext-load and given documents with
	/// ext-create and ext-index; these verbs start the indexer stand-in its configuration points at,
	/// save that configuration and show what the stand-in holds.
	/// </summary>
	static class KnowledgeGraphVerbs
	{
		const string ApiKey = "host-api-key";
		static IndexerServer indexer;

		[Verb( "kg-start", "start the knowledge-graph indexer stand-in (with its key server) on 127.0.0.1 (and name the application's type for ext-load)" )]
		static void Start( string[] args )
		{
			Stop( args );
			indexer = new IndexerServer( ApiKey );
			Console.WriteLine( $"{typeof( CyviRel.KnowledgeGraph.KnowledgeGraphApplication ).FullName}: indexer {indexer.Endpoint} grpc {indexer.Grpc.Port}" );
		}

		[Verb( "kg-stop", "stop the stand-in" )]
		static void Stop( string[] args )
		{
			indexer?.Dispose();
			indexer = null;
		}

		[Verb( "kg-configure", "save an enabled configuration of the loaded service that calls the stand-in over HTTP: SERVICE [API KEY]" )]
		static void Configure( string[] args )
		{
			var endpoint = new Uri( indexer.Endpoint );
			var configuration = new JObject
			{
				{ "enabled", true },
				{ "apiKey", args.Length > 1 ? args[ 1 ] : ApiKey },
				{ "endpoint", endpoint.GetLeftPart( UriPartial.Authority ) },
				{ "port", indexer.Grpc.Port },
				{ "httpTimeout", 30 }
			};
			var input = new JObject { { "text", configuration.ToString() } };
			var service = (CyviRel.KnowledgeGraph.KnowledgeGraphService)ExtensibilityVerbs.FindService( args[ 0 ] );
			// The single configuration of the service is saved under its own id, as the admin editor does.
			Console.WriteLine( service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, service.GetServiceConfigurationId(), "SaveConfiguration", input.ToString() ) );
		}

		[Verb( "kg-objects", "print the objects the indexer stand-in holds (type/id, version, file text)" )]
		static void Objects( string[] args )
		{
			var objects = indexer.Objects;
			Console.WriteLine( objects.Count + " object(s) indexed" );
			foreach( var o in objects.OrderBy( o => o.Key ) )
				Console.WriteLine( $"  {o.Key} v{o.Value.Version}: {string.Join( " | ", o.Value.Texts )}" );
		}
	}
}
