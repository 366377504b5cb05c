using System;

namespace CyviRel.Host.SharePoint
{
	/// <summary>
	/// The SharePoint connector application (060), which the server loads from its part. It is
	/// licensed: ext-load shows its refusal, and its jobs are tried in tests behind the check.
	/// </summary>
	static class SharePointVerbs
	{
		[Verb( "sp-app", "name the connector application's type, which ext-load loads with the server's contexts" )]
		static void App( string[] args ) => Console.WriteLine( "application type: " + typeof( Mfiles.SharePoint.Connector.Online.Application ).FullName );
	}
}
