using System;
using System.IO;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;

namespace CyviRel.Host.SmartMetadata
{
	/// <summary>A text file of the saved object, as the server hands it to a provider with its extracted text.</summary>
	public class HostTextFileContent : MarshalByRefObject, IFileContentSource
	{
		private readonly string text;

		public HostTextFileContent( string text ) { this.text = text; }

		public string Extension => "txt";

		public long Size => System.Text.Encoding.UTF8.GetByteCount( this.text );

		public Stream GetFileStream() => new MemoryStream( System.Text.Encoding.UTF8.GetBytes( this.text ) );

		public string GetAsText( int maxLength = int.MaxValue ) => this.text.Length > maxLength ? this.text.Substring( 0, maxLength ) : this.text;

		public string GetAsText( ContentExtractionOptions options ) => this.text;

		public LanguageDetectionResult DetectLanguage() => new LanguageDetectionResult( "en", 1 );
	}

	/// <summary>The metadata request the server hands to a provider for a saved object with its text file, with a copy of its properties.</summary>
	public class HostTextMetadataRequest : MetadataRequest
	{
		public HostTextMetadataRequest( ObjectVersionAndProperties target, string text )
			: base( target.Properties.Clone(), new FileContentSourceCollection { new HostTextFileContent( text ) }, target.ObjVer.Type, target.ObjVer, "" ) { }
	}
}
