using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using MFilesAPI;

namespace CyviRel.Host.Extensibility
{
	/// <summary>
	/// Extensibility (004, 006): the server loads an extension application, hands it its contexts,
	/// runs its lifecycle and calls its services' vault extension methods.
	/// </summary>
	static class ExtensibilityVerbs
	{
		/// <summary>The vault the loaded application runs in.</summary>
		internal static Vault Vault { get; private set; } = HostVault.Create();

		/// <summary>
		/// Null before ext-load and after ext-unload. FindService then reports that no service is
		/// running.
		/// </summary>
		internal static IApplication Application { get; private set; }

		internal static HostApplicationContext Context { get; private set; }

		/// <summary>
		/// Each read creates a new operation context over the same vault.
		/// </summary>
		internal static IOperationContext Operation => new HostOperationContext( Vault );

		[Verb( "ext-load", "load and initialize an extension application: TYPE (sample, data-source-sample, licensed-sample, a full type name, or one with its assembly: TYPE, ASSEMBLY) [licence code]" )]
		static void Load( string[] args )
		{
			var type = ResolveType( args[ 0 ] );
			// Laid out as on the server (server, vaults, vault, applications, application), where
			// applications find their log folder a fixed number of levels above their temp folder.
			var root = Path.Combine( Path.GetTempPath(), "cyvirel-host-apps", Guid.NewGuid().ToString( "N" ), "Vaults", "Sample", "Apps" );
			// The type needs a public parameterless constructor, or Activator throws.
			Application = (IApplication)Activator.CreateInstance( type );
			// The identity comes from the type's full name, so a reloaded application finds the
			// named values saved under it before. Each load gets a fresh folder from a new Guid.
			// The licence code is null when not given.
			Context = new HostApplicationContext( Vault, StableGuid( type.FullName ), type.Name, args.Length > 1 ? args[ 1 ] : null, root );
			// Initialize runs before any other lifecycle call on the application.
			Application.Initialize( Operation, Context );
			Console.WriteLine( $"loaded {type.Name} ({Context.Guid})" );
			if( Application is ILicensedApplication licensed )
				Console.WriteLine( "licence status: " + licensed.GetApplicationLicenseStatus() );
			PrintServices();
		}

		[Verb( "ext-services", "list the services of the loaded application" )]
		static void Services( string[] args ) => PrintServices();

		[Verb( "ext-reinit", "reinitialize the loaded application" )]
		static void Reinitialize( string[] args )
		{
			Application.Reinitialize( Operation, Context );
			Console.WriteLine( "reinitialized" );
		}

		[Verb( "ext-stop", "tell the loaded application to prepare to stop" )]
		static void Stop( string[] args )
		{
			Application.PrepareToStop( Operation, Context );
			// Only a VaultApplication has a stop token to report.
			Console.WriteLine( "stop requested" + ( Application is VaultApplication v ? ", stop token cancelled: " + v.StopToken.IsCancellationRequested : "" ) );
		}

		[Verb( "ext-unload", "uninitialize the loaded application" )]
		static void Unload( string[] args )
		{
			Application.Uninitialize( Operation, Context );
			Console.WriteLine( "uninitialized " + Application.GetType().Name );
			// Later verbs report no running service until the next ext-load.
			Application = null;
		}

		[Verb( "ext-method", "call a service's vault extension method: SERVICE METHOD INSTANCE|- [JSON input]" )]
		static void Method( string[] args )
		{
			var service = FindService( args[ 0 ] ) as IExtensionMethodTarget
				?? throw new InvalidOperationException( args[ 0 ] + " takes no extension methods" );
			// "-" stands for the empty instance name, which cannot be typed as an argument.
			var instance = args[ 2 ] == "-" ? "" : args[ 2 ];
			var rest = Program.Rest;
			// The JSON input is cut from the raw line after the first three arguments, so its
			// spaces and quotes are kept. For "svc Get - {"a": 1}" it is {"a": 1}; with nothing
			// left it becomes "{}".
			for( var i = 0; i < 3; i++ )
				rest = rest.Substring( rest.IndexOf( args[ i ], StringComparison.Ordinal ) + args[ i ].Length ).TrimStart();
			var input = rest.Length > 0 ? rest : "{}";
			var output = service.ExecuteExtensionMethod( Operation, instance, args[ 1 ], input );
			Console.WriteLine( output );
		}

		[Verb( "ext-applog", "write a line to a log file in the loaded application's log folder, as its log output goes there: FILE TEXT" )]
		static void AppLog( string[] args )
		{
			var path = Path.Combine( Context.LogPath, args[ 0 ] );
			// FILE may name subfolders, so they are created before appending.
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );
			// Each call appends one line: the trimmed text after FILE on the raw line.
			File.AppendAllText( path, Program.Rest.Substring( Program.Rest.IndexOf( args[ 0 ], StringComparison.Ordinal ) + args[ 0 ].Length ).Trim() + Environment.NewLine );
			// The path is printed relative to the log root, so output does not depend on the temp
			// folder.
			Console.WriteLine( "log " + path.Substring( Context.LogPathRoot.Length ) );
		}

		[Verb( "ext-messages", "print what the application told the server (event log, notices) and clear them" )]
		static void Messages( string[] args )
		{
			foreach( var m in Context.Messages )
				Console.WriteLine( m );
			// Clearing makes each message print once.
			Context.Messages.Clear();
		}

		[Verb( "ext-storage", "list what a service keeps in the vault's named-value storage: SERVICE" )]
		static void Storage( string[] args )
		{
			var service = FindService( args[ 0 ] );
			// The service's namespace is the application Guid and the service Guid, each as 32 hex
			// digits, joined by ".". Each instance's values sit one level below, under its
			// lower-cased name.
			var ns = Context.Guid.ToString( "N" ) + "." + service.Guid.ToString( "N" );
			var instances = Vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFConfigurationValue, ns );
			foreach( string name in instances.Names )
			{
				var values = Vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFConfigurationValue, ns + "." + name.ToLower() );
				Console.WriteLine( $"{name}: " + ( values.Contains( "active" ) ? values[ "active" ] : "(no configuration saved)" ) );
			}
			if( instances.Names.Count == 0 )
				Console.WriteLine( "no configurations" );
		}

		static void PrintServices()
		{
			// Null services, or a null list, count as no services.
			var services = Application.Services?.Where( s => s != null ).ToList() ?? new List<IService>();
			if( services.Count == 0 )
				Console.WriteLine( "no services are running" );
			foreach( var s in services )
				Console.WriteLine( $"service {s.Name} ({s.Guid}): {s.GetType().Name}" );
		}

		/// <summary>
		/// A service matches by name, by a prefix of its Guid, or by its type name, all ignoring
		/// case; the first match wins. An empty argument is a prefix of every Guid, so it picks the
		/// first service.
		/// </summary>
		internal static IService FindService( string nameOrGuid ) =>
			Application?.Services?.FirstOrDefault( s => string.Equals( s.Name, nameOrGuid, StringComparison.OrdinalIgnoreCase )
				|| s.Guid.ToString().StartsWith( nameOrGuid, StringComparison.OrdinalIgnoreCase )
				|| string.Equals( s.GetType().Name, nameOrGuid, StringComparison.OrdinalIgnoreCase ) )
			?? throw new InvalidOperationException( "no running service " + nameOrGuid );

		static Type ResolveType( string name )
		{
			switch( name )
			{
				case "sample": return typeof( SampleApplication );
				case "licensed-sample": return typeof( SampleLicensedApplication );
				case "data-source-sample": return typeof( SampleDataSourceApplication );
			}
			// A name Type.GetType cannot resolve (not assembly-qualified and not in this assembly
			// or mscorlib) is looked up by full name in every loaded assembly.
			return Type.GetType( name ) ?? AppDomain.CurrentDomain.GetAssemblies().Select( a => a.GetType( name ) ).FirstOrDefault( t => t != null )
				?? throw new InvalidOperationException( "no application type " + name );
		}

		/// <summary>The same application always gets the same identity, as an installed application does.</summary>
		static Guid StableGuid( string text )
		{
			// An MD5 hash is 16 bytes, the size of a Guid, so the same name always gives the same
			// Guid across runs.
			using( var md5 = System.Security.Cryptography.MD5.Create() )
				return new Guid( md5.ComputeHash( System.Text.Encoding.UTF8.GetBytes( text ) ) );
		}
	}
}
