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
