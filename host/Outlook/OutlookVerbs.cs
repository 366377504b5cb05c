using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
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
			server.Load( CreateApplication() );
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

		/// <summary>
		/// The application as this host runs it. The framework's execution tracer rests on Windows
		/// event tracing, which this platform has not, so the application is made through a
		/// subclass of the same name that makes no tracer (as the sample application does). The
		/// subclass hands the framework the handler methods of the application class itself, as
		/// the framework finds them when the server loads that class, and it is made at run time
		/// so that it stands alone in its assembly (the framework checks every class there).
		/// </summary>
		public static VaultApplicationBase CreateApplication()
		{
			var baseType = typeof( CyviRel.NewOutlook.VaultApplication.VaultApplication );
			var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly( new AssemblyName( "CyviRel.Host.OutlookApplication" ), AssemblyBuilderAccess.Run );
			var type = assembly.DefineDynamicModule( "OutlookApplication" ).DefineType( baseType.FullName, TypeAttributes.Public | TypeAttributes.Class, baseType );

			var tracer = baseType.GetMethod( "CreateExecutionTracer", BindingFlags.Instance | BindingFlags.NonPublic );
			var noTracer = type.DefineMethod( tracer.Name, MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig, tracer.ReturnType, Type.EmptyTypes );
			var il = noTracer.GetILGenerator();
			il.Emit( OpCodes.Ldnull );
			il.Emit( OpCodes.Ret );
			type.DefineMethodOverride( noTracer, tracer );

			var lookup = typeof( MethodSource ).GetMethod( nameof( MethodSource.GetMethodsByAttribute ) );
			var handlers = type.DefineMethod( lookup.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig );
			var attribute = handlers.DefineGenericParameters( "T" )[ 0 ];
			attribute.SetBaseTypeConstraint( typeof( Attribute ) );
			handlers.SetReturnType( lookup.ReturnType );
			handlers.SetParameters( typeof( bool ) );
			il = handlers.GetILGenerator();
			il.Emit( OpCodes.Ldarg_1 );
			il.Emit( OpCodes.Call, typeof( OutlookServer ).GetMethod( nameof( ApplicationMethods ) ).MakeGenericMethod( attribute ) );
			il.Emit( OpCodes.Ret );
			type.DefineMethodOverride( handlers, lookup );

			type.DefineDefaultConstructor( MethodAttributes.Public );
			return (VaultApplicationBase)Activator.CreateInstance( type.CreateType() );
		}

		/// <summary>The application class's own methods with the attribute, as the framework lists them for that class.</summary>
		public static System.Collections.Generic.IEnumerable<MethodInfo> ApplicationMethods<T>( bool unused ) where T : Attribute
		{
			if( unused )
				return new MethodInfo[ 0 ];
			return typeof( CyviRel.NewOutlook.VaultApplication.VaultApplication )
				.GetMethods( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance )
				.Where( method => method.IsDefined( typeof( T ), true ) );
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
