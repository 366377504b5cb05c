using System;
using System.IO;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;

namespace CyviRel.Host.Classifier
{
	/// <summary>A text file of a new document, as the server hands it to a provider with its plain text extracted.</summary>
	public class HostTextFile : MarshalByRefObject, IFileContentSource
	{
		private readonly string path;

		public HostTextFile( string path ) { this.path = path; }

		public string Extension => Path.GetExtension( this.path ).TrimStart( '.' );

		public long Size => new FileInfo( this.path ).Length;

		public Stream GetFileStream() => File.OpenRead( this.path );

		public string GetAsText( int maxLength = int.MaxValue )
		{
			var text = File.ReadAllText( this.path );
			return text.Length > maxLength ? text.Substring( 0, maxLength ) : text;
		}

		public string GetAsText( ContentExtractionOptions options ) => GetAsText( options.MaxLength );

		public LanguageDetectionResult DetectLanguage() => new LanguageDetectionResult( "en", 1 );
	}

	/// <summary>The metadata request the server hands to a provider for a new document with text files.</summary>
	public class HostTextFilesRequest : MetadataRequest
	{
		public HostTextFilesRequest( params string[] paths )
			: base( new PropertyValues(), Files( paths ), "" ) { }

		private static FileContentSourceCollection Files( string[] paths )
		{
			var files = new FileContentSourceCollection();
			foreach( var p in paths )
				files.Add( new HostTextFile( p ) );
			return files;
		}
	}
}
