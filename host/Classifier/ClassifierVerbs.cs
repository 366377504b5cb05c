using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackendServers.Classifier;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json;
using ClassifierApplication = CyviRel.ExternalConnectors.SmartClassifier.Application;

namespace CyviRel.Host.Classifier
{
	/// <summary>
	/// Classifier area: the smart classifier application (052) against the classifier stand-in
	/// server on 127.0.0.1, which its configurations point at.
	/// </summary>
	static class ClassifierVerbs
	{
		const string ApiKey = "classifier-host-key";

		static ClassifierServer server;

		[Verb( "classifier-start", "start the classifier stand-in on 127.0.0.1 for the smart classifier application" )]
		static void Start( string[] args )
		{
			server?.Dispose();
			server = new ClassifierServer( ApiKey, "/classifier" );
			// The server hands the applications its users' client culture.
			ExtensibilityVerbs.Vault.SessionInfo.ClientCulture = ExtensibilityVerbs.Vault.SessionInfo.ClientCulture ?? "en-US";
			Console.WriteLine( $"classifier stand-in listening for {typeof( ClassifierApplication ).FullName}" );
		}

		[Verb( "classifier-stop", "stop the classifier stand-in" )]
		static void Stop( string[] args )
		{
			server?.Dispose();
			server = null;
			Console.WriteLine( "classifier stand-in stopped" );
		}

		[Verb( "classifier-configure", "save a classification service configuration that calls the started stand-in: INSTANCE [THRESHOLD] [IGNORED;CLASSES]" )]
		static void Configure( string[] args )
		{
			var service = (IExtensionMethodTarget)ExtensibilityVerbs.FindService( "IntelligenceService" );
			var custom = new Dictionary<string, object> { { "endPoint", server.Endpoint }, { "port", server.Port }, { "apiKey", ApiKey } };
			if( args.Length > 1 )
				custom[ "suggestionThreshold" ] = double.Parse( args[ 1 ], System.Globalization.CultureInfo.InvariantCulture );
			if( args.Length > 2 )
				custom[ "categoriesNotRecommended" ] = args[ 2 ];
			// The trained model of the class property answers under its project name, the term suggested for the class.
			var suggestions = new[] { new { term = CyviRel.ServerBackends.ClassifierClient.ClassifierClient.DefaultProperty, property = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass } };
			var text = JsonConvert.SerializeObject( new { declaration = new { enabled = true, suggestions }, customConfiguration = custom } );
			Console.WriteLine( service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 0 ], "SaveConfiguration", JsonConvert.SerializeObject( new { text } ) ) );
		}

		[Verb( "classifier-trainer", "save an enabled training configuration (added by AddConfiguration) of the background tasks that calls the started stand-in: INSTANCE [PROPERTY] [EXCLUDED;CLASSES]" )]
		static void Trainer( string[] args )
		{
			var service = (IExtensionMethodTarget)ExtensibilityVerbs.FindService( "ClassifierMultiIndexerService" );
			var configuration = new Dictionary<string, object>
			{
				{ "enabled", true }, { "displayName", CyviRel.ServerBackends.ClassifierClient.ClassifierClient.DefaultProperty }, { "property", args.Length > 1 ? int.Parse( args[ 1 ] ) : (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass },
				{ "endpoint", server.Endpoint }, { "port", server.Port }, { "apiKey", ApiKey }, { "classesToBeExcluded", args.Length > 2 ? args[ 2 ] : "" }
			};
			var text = JsonConvert.SerializeObject( configuration );
			Console.WriteLine( service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 0 ], "SaveConfiguration", JsonConvert.SerializeObject( new { text } ) ) );
		}

		[Verb( "classifier-model", "wait (at most SECONDS, 30 if not given) until the stand-in holds the vault's trained model, and print it: [SECONDS]" )]
		static void Model( string[] args )
		{
			var project = CyviRel.ServerBackends.ClassifierClient.ClassifierClient.DefaultProperty;
			var until = DateTime.UtcNow.AddSeconds( args.Length > 0 ? int.Parse( args[ 0 ] ) : 30 );
			var status = server.GetStatus( "en-US", project );
			while( status == null && DateTime.UtcNow < until )
			{
				System.Threading.Thread.Sleep( 200 );
				status = server.GetStatus( "en-US", project );
			}
			if( status == null )
			{
				Console.WriteLine( "no model trained" );
				return;
			}
			foreach( var c in status.Classes )
				Console.WriteLine( $"class {c.ClassLabel}: F-measure {c.FMeasure:0.00}" );
		}

		[Verb( "classifier-licence", "print the licence status of the loaded application and the services it runs" )]
		static void Licence( string[] args )
		{
			var application = ExtensibilityVerbs.Application;
			Console.WriteLine( "licence status: " + ( (ILicensedApplication)application ).GetApplicationLicenseStatus() );
			var services = application.Services.Where( s => s != null ).ToList();
			Console.WriteLine( services.Count == 0 ? "no services are running" : string.Join( ", ", services.Select( s => s.Name ) ) );
		}

		[Verb( "classifier-documents", "users save one-file documents of a class (made when missing), each with a text file: CLASS COUNT TEXT (the document's number is added to the text)" )]
		static void Documents( string[] args )
		{
			var vault = ExtensibilityVerbs.Vault;
			var classId = vault.ClassOperations.GetAllObjectClasses().Cast<ObjectClass>().FirstOrDefault( c => c.Name == args[ 0 ] )?.ID
				?? vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin { Name = args[ 0 ] } ).ID;
			var text = Program.Rest.Substring( Program.Rest.IndexOf( args[ 1 ], args[ 0 ].Length, StringComparison.Ordinal ) + args[ 1 ].Length ).Trim();
			var count = int.Parse( args[ 1 ] );
			for( var i = 1; i <= count; i++ )
			{
				var path = Path.Combine( Path.GetTempPath(), "classifier-" + Guid.NewGuid().ToString( "N" ) + ".txt" );
				File.WriteAllText( path, text + " " + i );
				var props = new PropertyValues();
				props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, classId ) );
				props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFDataType.MFDatatypeText, args[ 0 ] + " " + i ) );
				props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, true ) );
				props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged, MFDataType.MFDatatypeTimestamp, DateTime.Now ) );
				var files = new SourceObjectFiles();
				files.Add( -1, new SourceObjectFile { SourceFilePath = path, Title = args[ 0 ] + " " + i, Extension = "txt" } );
				vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, files, true, true );
				File.Delete( path );
			}
			Console.WriteLine( $"saved {count} documents of class {args[ 0 ]}" );
		}

		[Verb( "classifier-suggest", "a user adds a document with files; the classification service suggests its class: INSTANCE FILE..." )]
		static void Suggest( string[] args )
		{
			var service = (IIntelligenceService)ExtensibilityVerbs.FindService( "IntelligenceService" );
			var provider = service.CreateProvider( ExtensibilityVerbs.Operation, args[ 0 ] );
			var result = provider.ExtractMetadata( ExtensibilityVerbs.Operation, new HostTextFilesRequest( args.Skip( 1 ).ToArray() ) );
			foreach( var s in result.Suggestions )
				Console.WriteLine( $"suggestion {s.Type}: {Describe( s )} ({s.Confidence:0.00})" );
			Console.WriteLine( $"{result.Suggestions.Count} suggestions, cacheable: {result.Cacheable}" );
		}

		static string Describe( MetadataSuggestion suggestion )
		{
			if( suggestion is VaultReferenceMetadataSuggestion reference )
			{
				var item = ExtensibilityVerbs.Vault.ValueListItemOperations.GetValueListItemByID( reference.ObjId.Type, reference.ObjId.ID );
				return $"{item.Name} (list {reference.ObjId.Type}, item {reference.ObjId.ID})";
			}
			return ( suggestion as TextValueMetadataSuggestion )?.DisplayValue ?? suggestion.ToString();
		}

		static PropertyValue Value( int propertyDef, MFDataType type, object value )
		{
			var pv = new PropertyValue { PropertyDef = propertyDef };
			pv.Value.SetValue( type, value );
			return pv;
		}
	}
}
