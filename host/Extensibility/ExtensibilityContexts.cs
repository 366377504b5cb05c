using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Common.ServerCapabilities;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using MFilesAPI;

namespace CyviRel.Host.Extensibility
{
	/// <summary>
	/// The vault the host serves: its session user is a system administrator, as the user who
	/// edits admin configurations is.
	/// </summary>
	public static class HostVault
	{
		public static Vault Create( string name = "Sample Vault" )
		{
			var vault = new Vault { Name = name };
			vault.LoginAccountOperations.AddLoginAccount( new LoginAccount { AccountName = "admin", UserName = "admin", FullName = "Administrator",
				ServerRoles = MFLoginServerRole.MFLoginServerRoleSystemAdministrator } );
			var user = vault.UserOperations.AddUserAccount( new UserAccount { LoginName = "admin", VaultRoles = MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl } );
			vault.SessionInfo.UserID = user.ID;
			return vault;
		}
	}

	/// <summary>
	/// The operation context the server hands to each call: the vault of the current transaction.
	/// </summary>
	public class HostOperationContext : MarshalByRefObject, IOperationContext
	{
		public HostOperationContext( Vault vault ) { this.TransactionVault = vault; }

		public Vault TransactionVault { get; }
	}

	/// <summary>
	/// The application context the server hands to a loaded application, with the server's
	/// services (event log, structure change notices, connection status, stored authentication).
	/// </summary>
	public class HostApplicationContext : MarshalByRefObject, IApplicationContext, IServerAccess, IServerCapabilities,
		IServerLog, IRepositoryConnectorAccess, IExternalObjectTypeAccess, IObjectIndexAccess,
		IIntelligenceServiceAccess, IApplicationExtensionAccess, ITerminologyAccess
	{
		private sealed class Connectors : RepositoryConnectorCapabilities { }
		private sealed class ObjectTypes : ExternalObjectTypeCapabilities { }
		private sealed class Intelligence : IntelligenceServiceCapabilities { }

		public HostApplicationContext( Vault vault, Guid guid, string name, string licenseCode, string rootPath )
		{
			this.PermanentVault = vault;
			this.Guid = guid;
			this.Name = name;
			this.LicenseCode = licenseCode;
			this.ApplicationInfo = new ApplicationInfo { Guid = guid, Name = name, Version = "1.0.0.0", Publisher = "" };
			this.TempPath = Path.Combine( rootPath, "Temp" );
			this.LogPathRoot = Path.Combine( rootPath, "Applogs" );
			// The server keeps an application's logs under Applogs/<application>/<server>/<n>/.
			Guid.TryParse( vault.GetVaultServerAttachments().Cast<VaultServerAttachment>().FirstOrDefault( a => a.IsCurrent )?.ServerID, out var serverId );
			this.LogPath = Path.Combine( this.LogPathRoot, guid.ToString( "D" ).ToUpper(), serverId.ToString( "D" ).ToUpper(), "1" ) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory( this.TempPath );
			Directory.CreateDirectory( this.LogPath );
		}

		public Guid Guid { get; }
		public string Name { get; }
		public ApplicationInfo ApplicationInfo { get; }
		public Vault PermanentVault { get; }
		public IServerAccess ServerAccess => this;
		public string TempPath { get; }
		public string LogPath { get; }
		public string LogPathRoot { get; }
		public string LicenseCode { get; }

		/// <summary>What the application told the server, in order (event log lines, notices).</summary>
		public List<string> Messages { get; } = new List<string>();

		/// <summary>Authentication data stored per connection and special user.</summary>
		public Dictionary<Tuple<string, ExtensionAuthenticationSpecialUserType>, AuthenticationData> Authentications { get; } =
			new Dictionary<Tuple<string, ExtensionAuthenticationSpecialUserType>, AuthenticationData>();

		// IServerAccess
		public IServerCapabilities Capabilities => this;
		public IServerLog Log => this;
		IRepositoryConnectorAccess IServerAccess.RepositoryConnectors => this;
		IExternalObjectTypeAccess IServerAccess.ExternalObjectTypes => this;
		public IObjectIndexAccess ObjectIndexes => this;
		IIntelligenceServiceAccess IServerAccess.IntelligenceServices => this;
		public IApplicationExtensionAccess ApplicationExtensions => this;
		public ITerminologyAccess Terminology => this;
		public void RequestVaultApplicationRestart() => this.Messages.Add( "restart requested" );
		public void SendAnalyticsMessage( string eventName, string eventCategory, string json ) => this.Messages.Add( $"analytics {eventCategory}/{eventName}: {json}" );

		// IServerCapabilities
		RepositoryConnectorCapabilities IServerCapabilities.RepositoryConnectors { get; } = new Connectors();
		ExternalObjectTypeCapabilities IServerCapabilities.ExternalObjectTypes { get; } = new ObjectTypes();
		IntelligenceServiceCapabilities IServerCapabilities.IntelligenceServices { get; } = new Intelligence();

		// The server's event log.
		public void WriteToEventLog( string source, Exception exception ) => this.Messages.Add( $"event log {source}: {exception.Message}" );

		// Connections and external object types.
		public void NotifyVaultStructureChange( string connectionId ) => this.Messages.Add( "structure changed: " + connectionId );
		public ConnectionStatus GetConnectionStatus( string connectionId ) => ConnectionStatus.CreateEnabled( connectionId );
		public bool IsExtensionAuthenticationSet( string connectionId, ExtensionAuthenticationSpecialUserType specialUserType ) =>
			this.Authentications.ContainsKey( Tuple.Create( connectionId, specialUserType ) );
		public IEnumerable<FolderInExternalRepository> GetRepositoryRootFolders() => new FolderInExternalRepository[ 0 ];

		// Object indexes.
		public void RefreshObjectIndexers() => this.Messages.Add( "refresh object indexers" );
		public void ResetAndRefreshObjectIndexers( IEnumerable<string> objectIndexerIds ) => this.Messages.Add( "reset and refresh object indexers: " + string.Join( ",", objectIndexerIds ) );
		public void ResetObjectIndexerState( string objectIndexerId ) => this.Messages.Add( "reset object indexer: " + objectIndexerId );
		public bool HasIndexingResponsibility() => true;
		public bool IsObjectIndexerAvailableForRepository( string repositoryConnectionId ) => false;

		// Text of files.
		public string GetTextContent( string filePath, ContentExtractionOptions options ) => File.ReadAllText( filePath );
		public string GetTextContent( ObjID objId, FileVer fileVer, ContentExtractionOptions options )
		{
			var path = Path.Combine( this.TempPath, Guid.NewGuid().ToString( "N" ) );
			this.PermanentVault.ObjectFileOperations.DownloadFile( fileVer.ID, fileVer.Version, path );
			try { return File.ReadAllText( path ); }
			finally { File.Delete( path ); }
		}
		public LanguageDetectionResult DetectTextLanguage( string text ) => new LanguageDetectionResult( "", 0 );
		public void InvalidateMetadataCacheForProvider( string providerId ) => this.Messages.Add( "metadata cache invalidated: " + providerId );

		// Application extensions and terms: the extensions of ExtensionServices go to setters installed by alias; none are listed.
		public IEnumerable<ApplicationExtensionInfo> GetApplicationExtensionInfos( string integrationPoint ) => new ApplicationExtensionInfo[ 0 ];
		public IEnumerable<ApplicationInfo> GetInstalledApplicationInfo() => new[] { this.ApplicationInfo };
		public void InstallApplicationExtensionSetterByAlias<T>( string alias, string configuration, Action<T> setter ) where T : class
		{
			this.Messages.Add( "extension setter installed: " + alias );
			// The server keeps the setter and hands it the extension installed under the alias, if any, now and whenever that changes.
			Action hand = () =>
			{
				foreach( var service in this.ExtensionServices )
					foreach( var info in service.GetExtensionInfos( typeof( T ).Name ).Where( i => i.Alias == alias ) )
						setter( service.GetExtension( typeof( T ).Name, info.InstanceId, configuration ) as T );
			};
			lock( this.setters )
				this.setters.Add( hand );
			hand();
		}

		/// <summary>The setters installed by alias.</summary>
		private readonly List<Action> setters = new List<Action>();

		/// <summary>An extension service saved a configuration and its provider was constructed: the server hands each setter its current extension again.</summary>
		public void ExtensionConfigurationSaved()
		{
			Action[] hands;
			lock( this.setters )
				hands = this.setters.ToArray();
			foreach( var hand in hands )
				hand();
		}

		/// <summary>The services of other installed applications that offer application extensions.</summary>
		public List<IApplicationExtensionService> ExtensionServices { get; } = new List<IApplicationExtensionService>();
		public IEnumerable<Term> GetTerms( IOperationContext operationContext, IService service, string instance, string baseTerm, TermRelationFlags relationFlags ) =>
			new Term[ 0 ];
	}

	/// <summary>The session information the server hands to a connection when it opens a session.</summary>
	public class HostSessionInformation : RepositorySessionInformation
	{
		private sealed class User : CyviRelUserInfo
		{
			public User( int userId ) : base( MFilesUserType.NormalUser, userId ) { }
		}

		public HostSessionInformation( AuthenticationData data, AuthenticationReason reason, int userId )
			: base( data, reason, null, new User( userId ) ) { }
	}
}
