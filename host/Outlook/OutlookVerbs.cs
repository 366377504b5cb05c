using System;
using System.IO;
using System.Linq;
using CyviRel.Host.Vaf;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio;
using SolviVio.Common;

namespace CyviRel.Host.Outlook
{
	/// <summary>
	/// The Outlook vault application (040): the server loads it as it loads any application of the
	/// framework (install, initialize, start operations), the Outlook add-in calls its vault
	/// extension methods, and the admin tool asks for its dashboard and runs its commands.
	/// </summary>
	/// <remarks>
	/// The application runs in an application domain of its own, based in Outlook/ beside the
	/// program: its Microsoft Graph client has the same name as the older client's stand-in that
	/// other areas load from beside the program, and one domain binds that name to one of them.
	/// </remarks>
	static class OutlookVerbs
	{
		private static OutlookServer server;

		private static OutlookServer Server
		{
			get
			{
				if( server == null )
				{
					var domain = AppDomain.CreateDomain( "Outlook", null, new AppDomainSetup
					{
						ApplicationBase = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Outlook" )
					} );
					server = (OutlookServer)domain.CreateInstanceAndUnwrap( typeof( OutlookServer ).Assembly.GetName().Name, typeof( OutlookServer ).FullName );
				}
				return server;
			}
		}

		[Verb( "outlook-load", "load the Outlook vault application into a new vault: install, initialize, start operations" )]
		static void Load( string[] args ) => Server.Load();

		[Verb( "outlook-method", "call a vault extension method of the application as the Outlook add-in does: NAME [input JSON]" )]
		static void Method( string[] args ) => Server.Method( args[ 0 ], Program.Rest.Substring( args[ 0 ].Length ).Trim() );

		[Verb( "outlook-admin", "send an admin request to the application's configuration domain: COMMAND [ARGUMENT], e.g. GetDashboardContent, GetCommands, SaveConfiguration {json}" )]
		static void Admin( string[] args ) => Server.Admin( args[ 0 ], Program.Rest.Substring( args[ 0 ].Length ).Trim() );

		[Verb( "outlook-settings", "print the server settings the application keeps: add-in settings and federated authentication scopes" )]
		static void Settings( string[] args ) => Server.Settings();

		[Verb( "outlook-unload", "uninitialize the application" )]
		static void Unload( string[] args ) => Server.Unload();
	}

	/// <summary>
	/// The server's part towards the Outlook application, inside the application's domain.
	/// </summary>
	public class OutlookServer : MarshalByRefObject
	{
		private VafServer server;

		public void Load()
		{
			ApplicationDefinition.LoadFromAppDef( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "appdef.xml" ) );
			server = new VafServer( VafServer.CreateVault() );
			server.Load( HostedOutlookApplication.Create() );
			var vault = server.Vault;
			Console.WriteLine( $"loaded {ApplicationDefinition.Name}: status {server.Application.ApplicationRunningStatus}" );
			Console.WriteLine( $"  licence answer for the Outlook feature: {vault.DoesLicenseHaveFeature( 1024 )}" );
			var methods = vault.ManagementOperations.GetEventHandlers().Cast<MFilesAPI.EventHandler>()
				.Where( h => h.EventType == MFEventHandlerType.MFEventHandlerVaultExtensionMethod ).Select( h => h.Description ).ToList();
			Console.WriteLine( $"  {methods.Count} vault extension methods: {string.Join( ", ", methods )}" );
		}

		public void Method( string name, string input ) => Print( () => server.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( name, input ) );

		public void Admin( string command, string argument )
		{
			var parts = new[] { "AdminConfigurationRequest", server.Application.GetType().Namespace + "." + ApplicationDefinition.Guid.ToString( "N" ), command }
				.Concat( argument.Length > 0 ? new[] { argument } : new string[ 0 ] ).ToArray();
			var proxy = server.Application.GetVaultExtensionMethodEventHandlerProxyName();
			Print( () => server.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( proxy, JsonConvert.SerializeObject( parts ) ) );
		}

		public void Settings()
		{
			foreach( var ns in new[] { CyviRel.NewOutlook.VaultApplication.Util.NamedValueStorageHelper.AddInSettingsNamespace,
				CyviRel.NewOutlook.VaultApplication.Util.NamedValueStorageHelper.FederatedAuthenticationSettingsNamespace } )
			{
				var values = server.Vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFSystemAdminConfiguration, ns );
				Console.WriteLine( $"{ns}: {values.Count} value(s)" );
				foreach( string name in values.Names )
					Console.WriteLine( $"  {name}: {values[ name ]}" );
			}
		}

		public void Unload()
		{
			server.Unload();
			Console.WriteLine( "uninitialized" );
		}

		private static void Print( Func<string> call )
		{
			try
			{
				Console.WriteLine( call() );
			}
			catch( Exception e )
			{
				Console.WriteLine( $"refused: {e.Message}" );
			}
		}
	}
}
