using System;

namespace CyviRel.Host.Migration
{
	/// <summary>
	/// The smart migration application (053), which ext-load loads with the server's contexts.
	/// </summary>
	static class MigrationVerbs
	{
		[Verb( "mig-app", "name the smart migration application's type, which ext-load loads with the server's contexts" )]
		static void App( string[] args ) => Console.WriteLine( "application type: " + typeof( CyviRel.ExternalConnectors.SmartMigration.Application ).FullName );
	}
}
