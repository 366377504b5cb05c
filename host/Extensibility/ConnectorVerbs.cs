using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Host.Extensibility
{
	/// <summary>
	/// Repository connectors: the server opens a connection and a session, browses the repository,
	/// reads object data, downloads files, and keeps authentication data per special user.
	/// </summary>
	static class ConnectorVerbs
	{
		/// <summary>
		/// The session the ext-conn verbs work on. Each ext-conn-open replaces it.
		/// </summary>
		static IRepositorySession session;

		[Verb( "ext-conn-open", "open a connection of a connector service and a session in it: SERVICE CONNECTION" )]
		static void Open( string[] args )
		{
			var service = (IRepositoryConnectorService)ExtensibilityVerbs.FindService( args[ 0 ] );
			var connection = service.CreateRepositoryConnection( ExtensibilityVerbs.Operation, args[ 1 ] );
			Console.WriteLine( $"connection {args[ 1 ]}: can open sessions: {connection.CanOpenSessions}" );
			Console.WriteLine( "supported authentication: " + string.Join( ", ", connection.GetSupportedAuthentications( AuthenticationReason.Default ).Select( a => a.Name ) ) );
			// The session opens for the vault's current user with no authentication data and the
			// default reason.
			session = connection.Open( new HostSessionInformation( null, AuthenticationReason.Default, ExtensibilityVerbs.Vault.SessionInfo.UserID ) );
			// The session is checked before it is reported open. A sample session throws here when
			// its folder does not exist.
			session.Ping();
			Console.WriteLine( "session open" );
		}

		[Verb( "ext-conn-browse", "list a folder of the open session's repository: [FOLDER]" )]
		static void Browse( string[] args )
		{
			// Listing folders is not part of IRepositorySession, so only a sample session can
			// browse.
			var sample = session as SampleSession ?? throw new InvalidOperationException( "this session does not list folders" );
			foreach( var info in sample.Browse( args.Length > 0 ? args[ 0 ] : "" ) )
				Console.WriteLine( $"{info.Identity.Type} {info.Identity.Id}" + ( info.IsFolder ? "/" : $" ({info.Files.Sum( f => f.Size )} bytes)" ) );
		}

		[Verb( "ext-conn-read", "read the data of an object in the open session: TYPE ID" )]
		static void Read( string[] args )
		{
			var id = new ObjectVersionIdentity( args[ 0 ], args[ 1 ], "latest", 0 );
			// Each response carries either an error for the requested id or the object's data,
			// never both.
			foreach( var r in session.GetObjectData( new[] { id }, null ) )
				Console.WriteLine( r.Error != null ? $"{r.RequestedIdentity.Id}: error {r.Error.Type}"
					: $"{r.Result.Identity.Id}: files {string.Join( ", ", r.Result.ObjectVersionInfo.Files.Select( f => f.Name + " " + f.Size + " bytes" ) )}" );
		}

		[Verb( "ext-conn-download", "download the file of an object in the open session and print its text: ID" )]
		static void Download( string[] args )
		{
			// The object id and the file id are both the given id, as in the sample session, where
			// a file object's id is its relative path.
			var content = session.DownloadFile( new ObjectIdentity( "file", args[ 0 ] ), new FileVersionIdentity( args[ 0 ] ), null );
			using( var reader = new StreamReader( content.Content ) )
				Console.WriteLine( $"{content.FileVersionIdentity.Id}, {content.Size} bytes: {reader.ReadToEnd().Trim()}" );
		}

		[Verb( "ext-authenticate", "sign a special user of a connection in, as the client does after an Authenticate command: CONNECTION common|indexer|permissions USER" )]
		static void Authenticate( string[] args )
		{
			// Any word other than "indexer" or "permissions" selects the common account.
			var type = args[ 1 ] == "indexer" ? ExtensionAuthenticationSpecialUserType.IndexAccount
				: args[ 1 ] == "permissions" ? ExtensionAuthenticationSpecialUserType.PermissionsAccount
				: ExtensionAuthenticationSpecialUserType.CommonAccount;
			// Keyed by connection and user type, so signing the same user type in again replaces
			// its data. The type word is stored as the authentication name.
			ExtensibilityVerbs.Context.Authentications[ Tuple.Create( args[ 0 ], type ) ] =
				new AuthenticationData( args[ 1 ], new AuthenticationProperties( new Dictionary<string, string> { { "username", args[ 2 ] } } ) );
			Console.WriteLine( $"{args[ 1 ]} user of {args[ 0 ]} signed in as {args[ 2 ]}" );
		}
	}
}
