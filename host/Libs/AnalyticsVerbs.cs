using System;
using System.Globalization;
using CyviRel.Analytics;
using TelemetryIngestion;

namespace CyviRel.Host.Libs
{
	/// <summary>Telemetry (016): the server initializes the analytics client and tracks events and metrics.</summary>
	static class AnalyticsVerbs
	{
		static IngestionEndpoint endpoint;
		static CyviRel.Analytics.Analytics analytics;

		[Verb( "telemetry-init", "start the stand-in ingestion endpoint on 127.0.0.1 and initialize telemetry: [edition] [version] [advanced settings JSON] [global properties JSON]" )]
		static void Init( string[] args )
		{
			// A repeated init releases the previous endpoint before it starts another.
			endpoint?.Dispose();
			endpoint = new IngestionEndpoint();
			analytics = new CyviRel.Analytics.Analytics();
			analytics.Initialize( TelemetryChannelMode.InMemory, DebugLogMode.Off, false, endpoint.ConnectionString( Guid.NewGuid().ToString() ),
				args.Length > 0 ? args[ 0 ] : "Host", args.Length > 1 ? args[ 1 ] : "1.0", args.Length > 2 ? args[ 2 ] : null, args.Length > 3 ? args[ 3 ] : null );
			Console.WriteLine( "endpoint " + endpoint.Url + ", connection established: " + analytics.ConnectionEstablished() );
		}

		[Verb( "telemetry-event", "track an event: NAME CATEGORY [value]" )]
		static void Event( string[] args )
		{
			// The value is parsed in the invariant culture, so "1.5" reads the same under any
			// locale.
			if( args.Length > 2 )
				analytics.TrackCustomEventWithValue( args[ 0 ], args[ 1 ], double.Parse( args[ 2 ], CultureInfo.InvariantCulture ), Guid.NewGuid().ToString() );
			else
				analytics.TrackCustomEvent( args[ 0 ], args[ 1 ], Guid.NewGuid().ToString() );
			Console.WriteLine( "tracked event " + args[ 1 ] + "-" + args[ 0 ] );
		}

		[Verb( "telemetry-metric", "track a metric value: NAME CATEGORY VALUE [user]" )]
		static void Metric( string[] args )
		{
			analytics.TrackCustomMetric( args[ 0 ], args[ 1 ], double.Parse( args[ 2 ], CultureInfo.InvariantCulture ), Guid.Empty.ToString(), args.Length > 3 ? args[ 3 ] : "1", Guid.NewGuid().ToString() );
			Console.WriteLine( "tracked metric " + args[ 1 ] + "-" + args[ 0 ] );
		}

		[Verb( "telemetry-flush", "dispose the client (flushes), print what the endpoint received and stop it" )]
		static void Flush( string[] args )
		{
			// The client is disposed first, so it sends what it held before the endpoint's items
			// are read.
			analytics.Dispose();
			foreach( var item in endpoint.Items )
			{
				var data = item.SelectToken( "data.baseData" );
				// Events carry their name and metrics don't, so a metric shows its first name and
				// value instead, as "latency = 12.5".
				var name = (string)data[ "name" ] ?? (string)data.SelectToken( "metrics[0].name" ) + " = " + (double?)data.SelectToken( "metrics[0].value" );
				Console.WriteLine( "received " + item.SelectToken( "data.baseType" ) + ": " + name + " " + data[ "properties" ]?.ToString( Newtonsoft.Json.Formatting.None ) );
			}
			endpoint.Dispose();
			// Cleared so the next init does not dispose it a second time.
			endpoint = null;
		}
	}
}
