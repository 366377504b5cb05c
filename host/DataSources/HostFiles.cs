using System;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;

namespace CyviRel.Host.DataSources
{
	/// <summary>A file of the object the server asks suggestions for, as the server hands it to a provider.</summary>
	public class HostFileContent : MarshalByRefObject, IFileContentSource
	{
		private readonly string path;

		public HostFileContent( string path ) { this.path = path; }

		public string Extension => Path.GetExtension( this.path ).TrimStart( '.' );

		public long Size => new FileInfo( this.path ).Length;

		public Stream GetFileStream() => File.OpenRead( this.path );

		public string GetAsText( int maxLength = int.MaxValue ) => "";

		public string GetAsText( ContentExtractionOptions options ) => "";

		public LanguageDetectionResult DetectLanguage() => new LanguageDetectionResult( "", 0 );
	}

	/// <summary>The metadata request the server hands to a provider for a new object with files.</summary>
	public class HostFilesMetadataRequest : MetadataRequest
	{
		public HostFilesMetadataRequest( params string[] paths )
			: base( new PropertyValues(), Files( paths ), "" ) { }

		private static FileContentSourceCollection Files( string[] paths )
		{
			var files = new FileContentSourceCollection();
			foreach( var p in paths )
				files.Add( new HostFileContent( p ) );
			return files;
		}
	}
}

namespace CyviRel.Host.DataSources
{
	/// <summary>The server's store of the credentials a user entered for a connection's special user.</summary>
	public class HostAuthenticationDataStore : MarshalByRefObject, CyviRel.Extensibility.ExternalRepositories.IAuthenticationDataStore
	{
		private CyviRel.Extensibility.Authentication.AuthenticationData data;

		public HostAuthenticationDataStore( CyviRel.Extensibility.Authentication.AuthenticationData data ) { this.data = data; }

		public CyviRel.Extensibility.Authentication.AuthenticationData RetrieveAuthenticationData( CyviRel.Extensibility.Authentication.AuthenticationInfoCollection supportedAuthentications ) =>
			supportedAuthentications.Any( a => a.Name == this.data.AuthenticationProvider || a.ProviderName == this.data.AuthenticationProvider ) ? this.data : null;

		public void UpdateAuthenticationData( CyviRel.Extensibility.Authentication.AuthenticationData authenticationData, string loginName ) => this.data = authenticationData;
	}
}
