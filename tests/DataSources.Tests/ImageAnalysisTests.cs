using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ExternalConnectors.CognitiveServices;
using CyviRel.Host.DataSources;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VisionApi;
using Xunit;

namespace DataSources.Tests
{
	/// <summary>
	/// The image analysis intelligence service as the server drives it: the application creates
	/// the service, an admin configures a provider, and the provider posts the images of a new
	/// document to the vision API (the stand-in on 127.0.0.1) and turns its answers into suggestions.
	/// </summary>
	public class ImageAnalysisTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own folder, vault,
		/// vision server and service, and Dispose removes them again.
		/// </summary>
		private readonly string root = Path.Combine( Path.GetTempPath(), "vision-tests-" + Guid.NewGuid().ToString( "N" ) );
		private readonly Vault vault = HostVault.Create();
		/// <summary>
		/// The server accepts only this key, which is also the default key of Provider; any other
		/// key gets every request refused.
		/// </summary>
		private readonly VisionServer vision = new VisionServer( "KEY-1234" ).Start();
		private readonly CognitiveServicesIntelligenceService service;

		/// <summary>
		/// A new operation context is made on every read, but all of them wrap the same vault, so
		/// stored configuration is shared.
		/// </summary>
		private IOperationContext Operation => new HostOperationContext( this.vault );

		public ImageAnalysisTests()
		{
			Directory.CreateDirectory( this.root );
			var app = new CognitiveServicesApplication();
			app.Initialize( this.Operation, new HostApplicationContext( this.vault, Guid.NewGuid(), "ImageAnalysis", null, this.root ) );
			this.service = app.Services.OfType<CognitiveServicesIntelligenceService>().Single();
		}

		public void Dispose()
		{
			this.vision.Dispose();
			Directory.Delete( this.root, true );
		}

		/// <summary>
		/// The configuration is serialized twice: as a JSON string inside "text", as
		/// SaveConfiguration expects. A null OCR language turns OCR off; anything else turns it on
		/// with that language.
		/// </summary>
		private IIntelligenceProvider Provider( bool enabled = true, string key = "KEY-1234", string ocrLanguage = "en" )
		{
			var text = JsonConvert.SerializeObject( new
			{
				declaration = new { enabled },
				customConfiguration = new { apiKey = key, uriBase = this.vision.UriBase, ocrEnabled = ocrLanguage != null, ocrLanguage }
			} );
			( (IExtensionMethodTarget)this.service ).ExecuteExtensionMethod( this.Operation, "images", "SaveConfiguration", JsonConvert.SerializeObject( new { text } ) );
			// The provider is created from the configuration just saved under the instance id
			// "images", so it must come after the save.
			return this.service.CreateProvider( this.Operation, "images" );
		}

		/// <summary>
		/// The size of the rendered image follows the text and the scale; the tiny-file test relies
		/// on scale 2 giving an image too small to send.
		/// </summary>
		private string Image( string name, string text, int scale = 5 )
		{
			var path = Path.Combine( this.root, name );
			using( var image = Glyphs.Render( text, scale, Color.Navy, Color.White ) )
				image.Save( path, ImageFormat.Png );
			return path;
		}

		private MetadataResult Suggest( IIntelligenceProvider provider, params string[] files ) =>
			provider.ExtractMetadata( this.Operation, new HostFilesMetadataRequest( files ) );

		private static string Value( MetadataResult result, string type ) =>
			result.Suggestions.OfType<TextValueMetadataSuggestion>().FirstOrDefault( s => s.Type == type )?.DisplayValue;

		[Fact]
		public void TheApplicationCreatesTheServiceWithItsEmbeddedDefaultConfiguration()
		{
			var defaults = JObject.Parse( this.service.GetDefaultConfigurationString( this.Operation, null ) );

			Assert.False( (bool)defaults[ "declaration" ][ "enabled" ] );
			Assert.EndsWith( "/vision/v1.0/", (string)defaults[ "customConfiguration" ][ "uriBase" ] );
			Assert.True( (bool)defaults[ "customConfiguration" ][ "analyzeEnabled" ] );
		}

		[Fact]
		public void AnImageGetsCaptionTagsCategoryTextAndSizeSuggestions()
		{
			// The expected width of 256 holds only for this text at scale 4.
			var result = Suggest( Provider(), Image( "invoice.png", "INVOICE 42\nACME OY", 4 ) );

			Assert.Equal( "INVOICE 42 " + Environment.NewLine + "ACME OY", Value( result, "OCR/Text" ) );
			Assert.Equal( "the text \"INVOICE 42 ACME OY\" on a white background", Value( result, "Caption" ) );
			Assert.Equal( "text_", Value( result, "Category" ) );
			Assert.Equal( "Png", Value( result, "Image/Format" ) );
			Assert.Equal( "256", Value( result, "Image/Width" ) );
			Assert.Contains( result.Suggestions.OfType<TextValueMetadataSuggestion>(), s => s.Type == "Tag" && s.DisplayValue == "white" && s.Confidence > 0.5 );
			// Description tags carry the configured confidence.
			Assert.Contains( result.Suggestions.OfType<TextValueMetadataSuggestion>(), s => s.Type == "Tag/Secondary" && s.DisplayValue == "blue" && s.Confidence == 0.8 );
			Assert.True( result.Cacheable );
		}

		[Fact]
		public void TheDashboardShowsTheProvidersStatisticsAndMessages()
		{
			var provider = Provider();
			Suggest( provider, Image( "a.png", "A1" ) );

			var dashboard = this.service.GetDashboardContent( this.Operation, "images" );

			Assert.Contains( "<td>Number of Completed Tasks</td>", dashboard );
			Assert.Contains( "<td>2</td>", dashboard );
			Assert.Contains( "Analyzing '.png' file.", dashboard );
		}

		[Fact]
		public void TheTerminologyNamesEverySuggestionType()
		{
			var terminology = this.service.GetTerminology( this.Operation, "images" );

			var terms = ( (CyviRel.Extensibility.Framework.Terminologies.SimpleThesaurus)terminology.Thesaurus ).AllTermRelations
				.SelectMany( r => new[] { r.Item1.QualifiedName, r.Item3.QualifiedName } ).ToList();

			foreach( var type in new[] { "Tag", "Tag/Secondary", "Caption", "Category", "Face", "OCR/Text", "Image/Format", "Image/Width", "Image/Height" } )
				Assert.Contains( terms, t => t.EndsWith( type ) );
		}

		[Fact]
		public void FilesThatAreNotImagesOrAreTooSmallAreNotSent()
		{
			var text = Path.Combine( this.root, "notes.txt" );
			File.WriteAllText( text, "INVOICE" );
			var tiny = Image( "tiny.png", "A", 2 );

			var result = Suggest( Provider(), text, tiny );

			Assert.Empty( result.Suggestions );
			// Requests counts what reached the vision server, so zero proves neither file was
			// posted, not just that nothing came back.
			Assert.Equal( 0, this.vision.Requests );
		}

		[Fact]
		public void ARefusedRequestKeepsTheOtherSuggestionsButMakesTheResultUncacheable()
		{
			// An OCR language the server refuses fails only the OCR request, while the other
			// requests still answer.
			var provider = Provider( ocrLanguage: "xx" );

			var result = Suggest( provider, Image( "sign.png", "EXIT" ) );

			Assert.Null( Value( result, "OCR/Text" ) );
			Assert.Equal( "Png", Value( result, "Image/Format" ) );
			Assert.False( result.Cacheable );
			Assert.Contains( "Error (ocr)", this.service.GetDashboardContent( this.Operation, "images" ) );

			// With a wrong key every request is refused, so no suggestion of any kind is left.
			var refused = Suggest( Provider( key: "WRONG" ), Image( "sign2.png", "EXIT" ) );
			Assert.Empty( refused.Suggestions );
			Assert.False( refused.Cacheable );
		}

		[Fact]
		public void ADisabledProviderRefusesToSuggest()
		{
			var provider = Provider( enabled: false );

			Assert.Throws<ApplicationException>( () => Suggest( provider, Image( "b.png", "B2" ) ) );
			// A disabled provider throws before it posts anything.
			Assert.Equal( 0, this.vision.Requests );
		}
	}
}
