extern alias graphv3;
extern alias oktasdk;
using System;
using System.IO;
using System.Linq;
using CyviRel.SynchronizationBridges;
using CyviRel.SynchronizationProviders;
using Microsoft.Win32;
using Organization = oktasdk::InMemoryOkta.Organization;
using Tenant = graphv3::InMemoryDirectory.Tenant;
using TokenEndpoint = graphv3::InMemoryDirectory.TokenEndpoint;

namespace CyviRel.Host.Sync
{
	/// <summary>
	/// The server's part in user and group synchronization: installs the plug-ins where the bridge
	/// looks for them, loads one by name through the bridge, keeps its configuration and calls it.
	/// </summary>
	static class SyncVerbs
	{
		/// <summary>
		/// These are folder names of the plug-in projects; Install copies each one's built
		/// assemblies.
		/// </summary>
		static readonly string[] Plugins = { "015_CyviRelSynchronizationLDAP", "023_CyviRelSynchronizationAzureAD", "031_CyviRelSynchronizationOkta" };
		static SynchronizationBridge bridge;
		/// <summary>
		/// sync-load replaces this dictionary, so settings, including AuthString from
		/// sync-aad-tenant, must be set after loading.
		/// </summary>
		static SynchronizationStringDictionary configuration = new SynchronizationStringDictionary();
		static TokenEndpoint tokenEndpoint;

		[Verb( "sync-install", "[folder]: copies the built synchronization plug-ins to folder\\Bin\\anycpu and registers folder as the install folder" )]
		static void Install( string[] args )
		{
			var installDir = args.Length > 0 ? Path.GetFullPath( args[ 0 ] ) : Path.Combine( Path.GetTempPath(), "cyvirel-sync-install" );
			var target = Path.Combine( installDir, @"Bin\anycpu" );
			Directory.CreateDirectory( target );
			// host/bin/<configuration>/<framework>/ -> the part folders' bin/<configuration>/<framework>/.
			var output = new DirectoryInfo( AppDomain.CurrentDomain.BaseDirectory.TrimEnd( Path.DirectorySeparatorChar ) );
			// From host/bin/<configuration>/<framework>, four parents up is the folder that holds
			// host. With C:\src\host\bin\Debug\net48 that is C:\src, and a plug-in's output is
			// C:\src\<plugin>\bin\Debug\net48.
			var root = output.Parent.Parent.Parent.Parent.FullName;
			foreach( var plugin in Plugins )
			{
				var bin = Path.Combine( root, plugin, "bin", output.Parent.Name, output.Name );
				foreach( var file in Directory.GetFiles( bin, "*.dll" ) )
					File.Copy( file, Path.Combine( target, Path.GetFileName( file ) ), true );
			}
			var version = typeof( SynchronizationBridge ).Assembly.GetName().Version.ToString();
			// The 64-bit view is used whatever the process bitness, and the key path carries the
			// bridge assembly's version. Writing under LocalMachine needs administrator rights.
			using( var key = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ).CreateSubKey( @"Software\Motive\M-Files\" + version ) )
				key.SetValue( "InstallDir", installDir );
			// Only the plug-in assemblies are counted, not their copied dependencies.
			Console.WriteLine( "installed " + Directory.GetFiles( target, "CyviRel.Synchronization.*.dll" ).Length + " plug-ins to " + target + " (version " + version + ")" );
		}

		[Verb( "sync-load", "NAME: loads the synchronization plug-in NAME through the bridge and starts an empty configuration" )]
		static void Load( string[] args )
		{
			bridge?.Close();
			bridge = new SynchronizationBridge();
			bridge.Load( args.Length > 0 ? args[ 0 ] : "" );
			configuration = new SynchronizationStringDictionary();
			Console.WriteLine( "loaded " + bridge.Synchronization.GetType().FullName );
		}

		[Verb( "sync-set", "KEY=VALUE ...: sets plug-in settings (\\n in a value is a line break)" )]
		static void Set( string[] args )
		{
			foreach( var pair in args )
			{
				// The pair is split at the first '=', so "Filter=(a=b)" sets Filter to "(a=b)". A
				// pair without '=' makes Substring throw.
				var at = pair.IndexOf( '=' );
				// The two characters backslash and n become a line break.
				configuration[ pair.Substring( 0, at ) ] = pair.Substring( at + 1 ).Replace( "\\n", "\n" );
			}
		}

		[Verb( "sync-encrypt", "PASSWORD: prints the encrypted form to store in a password setting (LdapPassword)" )]
		static void Encrypt( string[] args ) => Console.WriteLine( EncryptorLib.Encryptor.Encrypt( args[ 0 ] ) );

		[Verb( "sync-aad-tenant", "FILE.json: serves the in-memory Azure AD tenant, starts its token endpoint on 127.0.0.1 and sets AuthString to it" )]
		static void AadTenant( string[] args )
		{
			var tenant = Tenant.FromJson( File.ReadAllText( args[ 0 ] ) );
			Tenant.Register( tenant );
			tokenEndpoint?.Dispose();
			// The old endpoint is disposed before a new one starts, and AuthString follows the
			// newest tenant.
			tokenEndpoint = TokenEndpoint.Start( tenant );
			configuration[ "AuthString" ] = tokenEndpoint.Authority;
			Console.WriteLine( "tenant at " + string.Join( ", ", tenant.Urls ) + "; token endpoint " + tokenEndpoint.Authority );
		}

		[Verb( "sync-okta-org", "FILE.json: serves the in-memory Okta organisation" )]
		static void OktaOrg( string[] args )
		{
			var organization = Organization.FromJson( File.ReadAllText( args[ 0 ] ) );
			Organization.Register( organization );
			Console.WriteLine( "organisation at " + organization.Url );
		}

		[Verb( "sync-domains", "lists the domains" )]
		static void Domains( string[] args ) => Print( Provider().GetAllDomains( configuration ) );

		[Verb( "sync-ous", "DOMAIN: lists the organizational units" )]
		static void OrganizationalUnits( string[] args ) => Print( Provider().GetOrganizationalUnits( configuration, args[ 0 ] ) );

		[Verb( "sync-groups", "DOMAIN MAX: lists the groups, at most MAX" )]
		static void Groups( string[] args )
		{
			var groups = Provider().GetGroups( configuration, args[ 0 ], int.Parse( args[ 1 ] ), out var exceeded );
			Print( groups );
			Console.WriteLine( "maximum count exceeded: " + exceeded );
		}

		[Verb( "sync-members", "DOMAIN\\GROUP MAX direct|nested: lists the members of a group" )]
		static void Members( string[] args )
		{
			// Any third argument other than "direct", or none at all, includes nested members.
			var mode = args.Length > 2 && args[ 2 ] == "direct" ? GroupImportMode.ExternalGroupImportModeDirectUsersOnly : GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers;
			Print( Provider().GetGroupMembers( configuration, args[ 0 ], int.Parse( args[ 1 ] ), mode ) );
		}

		[Verb( "sync-user", "DOMAIN ACCOUNT: prints a user's full name and e-mail address" )]
		static void User( string[] args )
		{
			Provider().GetFullNameAndEmailFromDomain( configuration, args[ 0 ], args[ 1 ], out var email, out var fullName );
			Console.WriteLine( "full name: " + ( fullName ?? "(none)" ) + "; e-mail: " + ( email ?? "(none)" ) );
		}

		[Verb( "sync-close", "closes the bridge and stops the token endpoint" )]
		static void Close( string[] args )
		{
			bridge?.Close();
			bridge = null;
			tokenEndpoint?.Dispose();
			tokenEndpoint = null;
		}

		static ISynchronization Provider() => bridge?.Synchronization ?? throw new InvalidOperationException( "No plug-in loaded (sync-load NAME)." );

		static void Print( ISynchronizationStringList list )
		{
			Console.WriteLine( list.Count + " item(s)" );
			for( int i = 0; i < list.Count; i++ )
				Console.WriteLine( "  " + list[ i ] );
		}
	}
}
