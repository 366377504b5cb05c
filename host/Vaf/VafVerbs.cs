using System;
using System.Linq;
using System.Threading;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio;
using SolviVio.AppTasks;

namespace CyviRel.Host.Vaf
{
	/// <summary>
	/// The vault application framework (041, 025, 022): the server loads an application built on
	/// the framework, saves objects that fire its event handlers, calls its vault extension
	/// methods and admin requests, and runs its queued tasks.
	/// </summary>
	static class VafVerbs
	{
		/// <summary>
		/// A server with an empty vault exists from the start, so the other verbs work before
		/// vaf-load, which replaces it.
		/// </summary>
		private static VafServer server = new VafServer( VafServer.CreateVault() );

		[Verb( "vaf-load", "load a vault application into a new vault by class name (sample: the host's sample application; modular: the sample modular application): install, initialize, start operations" )]
		static void Load( string[] args )
		{
			var name = args.Length > 0 ? args[ 0 ] : "sample";
			// "sample" and "modular" are shortcuts; any other name must be a full type name, taken
			// from the first loaded assembly that knows it, and an unknown name throws.
			var type = name == "sample" ? typeof( SampleVaultApplication )
				: name == "modular" ? typeof( Modular.SampleModularApplication )
				: AppDomain.CurrentDomain.GetAssemblies().Select( a => a.GetType( name ) ).FirstOrDefault( t => t != null )
				?? throw new InvalidOperationException( "no application type " + name );
			// Each load starts over with a new vault, so objects and groups made under an earlier
			// load are not carried over.
			server = new VafServer( VafServer.CreateVault() );
			// A type that is not a VaultApplicationBase fails this cast with InvalidCastException.
			server.Load( (VaultApplicationBase)Activator.CreateInstance( type ) );
			var handlers = server.Vault.ManagementOperations.GetEventHandlers().Cast<MFilesAPI.EventHandler>().ToList();
			Console.WriteLine( $"loaded {type.Name}: status {server.Application.ApplicationRunningStatus}, {handlers.Count} event handlers installed" );
			foreach( var h in handlers )
				Console.WriteLine( $"  {h.EventType} {h.Description}" );
		}

		[Verb( "vaf-create", "create a document: TITLE (fires the application's event handlers)" )]
		static void Create( string[] args )
		{
			var values = new PropertyValues();
			var title = new PropertyValue { PropertyDef = 0 };
			// Program.Rest holds the arguments as typed, so a title keeps its spaces.
			title.Value.SetValue( MFDataType.MFDatatypeText, Program.Rest );
			values.Add( -1, title );
			var created = server.Vault.ObjectOperations.CreateNewObjectEx( 0, values, null, false, true );
			Print( created.ObjVer );
		}

		[Verb( "vaf-show", "print a document's latest version as the framework opens it: ID" )]
		static void Show( string[] args )
		{
			// Version -1 asks for the latest version; Print reads the version the ObjVerEx
			// resolved.
			var latest = new SolviVio.Common.ObjVerEx( server.Vault, 0, int.Parse( args[ 0 ] ), -1 );
			var objVer = new ObjVer();
			objVer.SetIDs( latest.Type, latest.ID, latest.Version );
			Print( objVer );
		}

		[Verb( "vaf-method", "call a vault extension method: NAME [input]" )]
		static void Method( string[] args )
		{
			// The input is the text after the method name, trimmed; with nothing after the name it
			// is empty.
			var input = Program.Rest.Substring( args[ 0 ].Length ).Trim();
			Console.WriteLine( server.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( args[ 0 ], input ) );
		}

		[Verb( "vaf-domains", "list the configuration domains the application registered for the admin tool" )]
		static void Domains( string[] args )
		{
			var ns = SolviVio.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ApplicationDomains;
			var values = server.Vault.NamedValueStorageOperations.GetNamedValues( SolviVio.Configuration.Domain.ConfigurationDomain.StorageType, ns );
			foreach( string name in values.Names )
				Console.WriteLine( $"{name}: {values[ name ]}" );
		}

		[Verb( "vaf-admin", "send an admin configuration request as the admin tool does: DOMAIN COMMAND [ARGUMENT, e.g. the configuration JSON]" )]
		static void Admin( string[] args )
		{
			// The admin tool calls the application's shared extension method proxy; the request's
			// own name comes first in the parameters.
			var rest = Program.Rest.Substring( Program.Rest.IndexOf( args[ 1 ], args[ 0 ].Length, StringComparison.Ordinal ) + args[ 1 ].Length ).Trim();
			// The argument is the text after the command, searched from the end of the domain on
			// so a command text inside the domain is not matched; it keeps its spaces, so JSON
			// passes whole. An empty argument is left out, leaving three parameters.
			var parts = new[] { "AdminConfigurationRequest", args[ 0 ], args[ 1 ] }.Concat( rest.Length > 0 ? new[] { rest } : new string[ 0 ] ).ToArray();
			var proxy = server.Application.GetVaultExtensionMethodEventHandlerProxyName();
			// The proxy takes the parameters as one JSON array string.
			Console.WriteLine( server.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( proxy, JsonConvert.SerializeObject( parts ) ) );
		}

		[Verb( "vaf-tasks", "process the queued application tasks and wait for them" )]
		static void Tasks( string[] args )
		{
			var manager = server.Application.TaskManager;
			manager.Poll( true );
			// Each queue gets at most 10 seconds; after that the wait ends and the journal is
			// printed as it stands.
			foreach( var queue in manager.GetQueues() )
				SpinWait.SpinUntil( () => queue.GetActiveTaskIds().Length == 0, TimeSpan.FromSeconds( 10 ) );
			foreach( var line in SampleVaultApplication.Journal )
				Console.WriteLine( "  " + line );
			// Cleared so the next run prints only the lines written since.
			SampleVaultApplication.Journal.Clear();
		}

		[Verb( "vaf-placeholder", "expand placeholder text for a document: ID TEXT (e.g. %PROPERTY_{PD.Stamp}%)" )]
		static void Placeholder( string[] args )
		{
			var text = Program.Rest.Substring( args[ 0 ].Length ).Trim();
			var target = new SolviVio.Common.ObjVerEx( server.Vault, 0, int.Parse( args[ 0 ] ), -1 );
			Console.WriteLine( new SolviVio.Placeholders.PlaceholderTextEx<SolviVio.Placeholders.DefaultPlaceholderEnvironment, SolviVio.Placeholders.TemplateContext>( text )
				.ExpandText( new SolviVio.Placeholders.TemplateContext( server.Vault, target ) ) );
		}

		[Verb( "vaf-group", "create a user group with an alias (raises its event) and resolve the alias through the metadata cache: NAME ALIAS" )]
		static void Group( string[] args )
		{
			var cache = SolviVio.MetadataCache.MetadataStructureCache.GetVaultCache( server.Vault );
			// The alias is resolved before and after the group is created, so the output shows
			// whether the cache took up the new group.
			Console.WriteLine( $"before: {args[ 1 ]} -> {cache.GetUserGroupIdByAlias( server.Vault, args[ 1 ] )}" );
			var group = server.CreateUserGroup( args[ 0 ], args[ 1 ] );
			Console.WriteLine( $"created group {group.UserGroup.ID}; {args[ 1 ]} -> {cache.GetUserGroupIdByAlias( server.Vault, args[ 1 ] )}" );
		}

		[Verb( "vaf-unload", "uninitialize the application" )]
		static void Unload( string[] args )
		{
			server.Unload();
			Console.WriteLine( "uninitialized" );
		}

		/// <summary>
		/// Looks up the property definition once for every value, so each line costs one extra
		/// call.
		/// </summary>
		static void Print( ObjVer objVer )
		{
			var properties = server.Vault.ObjectPropertyOperations.GetProperties( objVer );
			Console.WriteLine( $"object {objVer.Type}-{objVer.ID} version {objVer.Version}" );
			foreach( PropertyValue p in properties )
				Console.WriteLine( $"  {server.Vault.PropertyDefOperations.GetPropertyDef( p.PropertyDef ).Name}: {p.Value.DisplayValue}" );
		}
	}
}
