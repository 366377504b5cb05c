using System;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Host.Extensibility;

namespace CyviRel.Host.Batch
{
	/// <summary>
	/// Batch area: the Discovery application (036, on the batch processor 011) loaded the way the
	/// server loads it, with its licence status and services.
	/// </summary>
	static class BatchVerbs
	{
		static IApplication application;
		static HostApplicationContext context;

		[Verb( "discovery-load", "load and initialize the Discovery application: [licence code]" )]
		static void Load( string[] args )
		{
			var root = Path.Combine( Path.GetTempPath(), "cyvirel-host-apps", Guid.NewGuid().ToString( "N" ) );
			application = new CyviRel.Discovery.Application();
			context = new HostApplicationContext( ExtensibilityVerbs.Vault, CyviRel.Discovery.Application.AppGuid, "Discovery", args.Length > 0 ? args[ 0 ] : null, root );
			try
			{
				application.Initialize( ExtensibilityVerbs.Operation, context );
				Console.WriteLine( $"loaded Discovery ({context.Guid})" );
			}
			catch( ApplicationException e )
			{
				// The server reports an application that does not start and leaves it stopped.
				Console.WriteLine( "Discovery did not start: " + e.Message );
			}
			if( application is ILicensedApplication licensed )
				Console.WriteLine( "licence status: " + licensed.GetApplicationLicenseStatus() );
			var services = application.Services?.Where( s => s != null ).ToList();
			if( services == null || services.Count == 0 )
				Console.WriteLine( "no services are running" );
			else
				foreach( var s in services )
					Console.WriteLine( $"service {s.Name} ({s.Guid}): {s.GetType().Name}" );
		}
	}
}
