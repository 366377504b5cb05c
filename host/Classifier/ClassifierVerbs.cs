using System;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Host.Extensibility;

namespace CyviRel.Host.Classifier
{
	/// <summary>
	/// Classifier area: the smart classifier application (052) is licensed, so the host only loads it
	/// and shows its refusal; its jobs are tried in tests that begin behind the licence check.
	/// </summary>
	static class ClassifierVerbs
	{
		[Verb( "classifier-app", "name the smart classifier application's type, which ext-load loads with the server's contexts" )]
		static void App( string[] args ) => Console.WriteLine( "application type: " + typeof( CyviRel.ExternalConnectors.SmartClassifier.Application ).FullName );

		[Verb( "classifier-licence", "print the licence status of the loaded application and the services it runs" )]
		static void Licence( string[] args )
		{
			var application = ExtensibilityVerbs.Application;
			Console.WriteLine( "licence status: " + ( (ILicensedApplication)application ).GetApplicationLicenseStatus() );
			var services = application.Services.Where( s => s != null ).ToList();
			Console.WriteLine( services.Count == 0 ? "no services are running" : string.Join( ", ", services.Select( s => s.Name ) ) );
		}
	}
}
