using System;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.ExternalConnectors.NetworkFolderConnector;
using CyviRel.Host.Extensibility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NetworkFolder.Tests
{
	/// <summary>
	/// The connector service as the server drives it in an installed application: admin
	/// configuration extension methods, the dashboard and its refresh command.
	/// </summary>
	public class ConnectorServiceTests : IDisposable
	{
		/// <summary>
		/// Unique per test instance and used as the application folder; Dispose removes it if it
		/// was created.
		/// </summary>
		private readonly string root = Path.Combine( Path.GetTempPath(), "netfolder-service-" + Guid.NewGuid().ToString( "N" ) );

		public void Dispose()
		{
			if( Directory.Exists( this.root ) )
				Directory.Delete( this.root, true );
		}

		[Fact]
		public void NewConnectionsAreNamedInTurnAndASavedOneRefreshesItsDashboardQuickly()
		{
			var vault = HostVault.Create();
			var operation = new HostOperationContext( vault );
			var application = new NetworkFolderApplication();
			application.Initialize( operation, new HostApplicationContext( vault, Guid.NewGuid(), "NetworkFolder", null, this.root ) );
			// ExecuteExtensionMethod is called through the interface.
			var service = (IExtensionMethodTarget)application.Services.OfType<NetworkFolderConnector>().Single();

			// Display names number the connections in the order they are added, whatever their
			// ids.
			Assert.Contains( "\"displayName\":\"Connection (1)\"", service.ExecuteExtensionMethod( operation, "first", "AddConfiguration", "{}" ) );
			Assert.Contains( "\"displayName\":\"Connection (2)\"", service.ExecuteExtensionMethod( operation, "second", "AddConfiguration", "{}" ) );
			// With no recent save the dashboard asks for a refresh every 60.
			Assert.Contains( "data-refreshinterval=\"60\"", service.ExecuteExtensionMethod( operation, "first", "GetDashboard", "{}" ) );

			// The save time counts even when the save is refused.
			Assert.ThrowsAny<Exception>( () => service.ExecuteExtensionMethod( operation, "first", "SaveConfiguration", "{\"text\":\"{}\"}" ) );
			// After any save attempt, even a refused one, the interval drops to 2.
			Assert.Contains( "data-refreshinterval=\"2\"", service.ExecuteExtensionMethod( operation, "first", "GetDashboard", "{}" ) );

			var refresh = JObject.Parse( service.ExecuteExtensionMethod( operation, "first", "RefreshDashboardAndStatus", "{}" ) );
			// Assert.Equal compares in order: the dashboard directive comes before the status one.
			Assert.Equal( new[] { "UpdateDashboardContent", "UpdateStatusSummary" }, refresh[ "directives" ].Select( d => (string)d[ "type" ] ) );
		}
	}
}
