using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ExternalConnectors.CognitiveServices;
using CyviRel.Host.Extensibility;
using Newtonsoft.Json;
using VisionApi;

namespace CyviRel.Host.DataSources
{
	/// <summary>
	/// Data sources (050): the vision API an image analysis provider calls. The CRM data source (049)
	/// is licensed: the host only loads it and shows its refusal.
	/// </summary>
	static class DataSourceVerbs
	{
		/// <summary>
		/// The server the vision verbs share. It is null before vision-start and after vision-stop,
		/// and vision-configure reads its base URI.
		/// </summary>
		static VisionServer vision;

		[Verb( "crm-app", "name the CRM data source application's type, which ext-load loads with the server's contexts" )]
		static void App( string[] args ) => Console.WriteLine( "application type: " + typeof( CyviRel.JALMETRA.Salesforce.DataSource ).Assembly.GetType( "CyviRel.JALMETRA.Salesforce.Application" ).FullName );

		[Verb( "vision-start", "start the vision API stand-in on 127.0.0.1 that accepts a subscription key: KEY" )]
		static void VisionStart( string[] args )
		{
			// Starting again disposes the running server first, so only one listens at a time.
			vision?.Dispose();
			vision = new VisionServer( args[ 0 ] ).Start();
			Console.WriteLine( $"vision API listening for {typeof( CognitiveServicesApplication ).Name}" );
		}

		[Verb( "vision-stop", "stop the vision API stand-in" )]
		static void VisionStop( string[] args )
		{
			Console.WriteLine( $"vision API stopped after {vision.Requests} requests" );
			vision.Dispose();
			vision = null;
		}

		[Verb( "vision-configure", "save an image analysis configuration that calls the started stand-in: SERVICE INSTANCE KEY [OCR-LANGUAGE]" )]
		static void VisionConfigure( string[] args )
		{
			var service = (CyviRel.Extensibility.Applications.IExtensionMethodTarget)ExtensibilityVerbs.FindService( args[ 0 ] );
			// The key and the running server's base URI go into the saved custom configuration.
			// ocrEnabled is true exactly when a fourth argument names the OCR language.
			var custom = new Dictionary<string, object> { { "apiKey", args[ 2 ] }, { "uriBase", vision.UriBase }, { "ocrEnabled", args.Length > 3 } };
			if( args.Length > 3 )
				custom[ "ocrLanguage" ] = args[ 3 ];
			// The configuration is serialized to text and then wrapped as the "text" field of the
			// method's JSON input, so it is encoded twice.
			var text = JsonConvert.SerializeObject( new { declaration = new { enabled = true }, customConfiguration = custom } );
			Console.WriteLine( service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 1 ], "SaveConfiguration", JsonConvert.SerializeObject( new { text } ) ) );
		}

		[Verb( "vision-image", "draw capital letters and digits into a PNG file, dark on light, as a scanned sign: FILE SCALE TEXT (\\n breaks lines)" )]
		static void VisionImage( string[] args )
		{
			// The text is cut from the raw command line so its spaces survive. The search for
			// SCALE starts at an offset equal to FILE's length, past a file name at the head of
			// the line. A typed backslash-n becomes a line break.
			var text = Program.Rest.Substring( Program.Rest.IndexOf( args[ 1 ], args[ 0 ].Length, StringComparison.Ordinal ) + args[ 1 ].Length ).Trim().Replace( "\\n", "\n" );
			using( var image = Glyphs.Render( text, int.Parse( args[ 1 ] ), Color.Navy, Color.White ) )
				image.Save( args[ 0 ], ImageFormat.Png );
			Console.WriteLine( $"{args[ 0 ]}: {new FileInfo( args[ 0 ] ).Length} bytes" );
		}

		[Verb( "vision-suggest", "ask a provider of an intelligence service for suggestions for a new document with files: SERVICE PROVIDER FILE..." )]
		static void VisionSuggest( string[] args )
		{
			var service = (IIntelligenceService)ExtensibilityVerbs.FindService( args[ 0 ] );
			var provider = service.CreateProvider( ExtensibilityVerbs.Operation, args[ 1 ] );
			var result = provider.ExtractMetadata( ExtensibilityVerbs.Operation, new HostFilesMetadataRequest( args.Skip( 2 ).ToArray() ) );
			// Only text suggestions are printed, with line breaks shown as "/". The count below
			// includes suggestions of every kind.
			foreach( var s in result.Suggestions.OfType<TextValueMetadataSuggestion>() )
				Console.WriteLine( $"suggestion {s.Type}: {s.DisplayValue.Replace( Environment.NewLine, "/" )} ({s.Confidence})" );
			Console.WriteLine( $"{result.Suggestions.Count} suggestions, cacheable: {result.Cacheable}" );
		}
	}
}
