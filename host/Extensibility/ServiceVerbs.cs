using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.ObjectIndexer;
using MFilesAPI;

namespace CyviRel.Host.Extensibility
{
	/// <summary>The metadata request the server hands to an intelligence provider for an object.</summary>
	public class HostMetadataRequest : MetadataRequest
	{
		/// <summary>
		/// The provider gets the object's properties, type and version with an empty file source
		/// collection, so no file content reaches it.
		/// </summary>
		public HostMetadataRequest( ObjectVersionAndProperties target )
			: base( target.Properties, new FileContentSourceCollection(), target.ObjVer.Type, target.ObjVer, "" ) { }
	}

	/// <summary>
	/// External object types, intelligence providers and object indexers: the server refreshes an
	/// external object type through its connection, asks providers for metadata suggestions and
	/// hands changed and destroyed objects to the indexers.
	/// </summary>
	static class ServiceVerbs
	{
		/// <summary>
		/// Set by ext-eot-open. The item verbs need it opened first.
		/// </summary>
		static IExternalObjectTypeConnection connection;
		/// <summary>
		/// Every document ext-create made in this process, in order. ext-suggest uses the last one,
		/// which throws when there is none, and ext-index uses all of them.
		/// </summary>
		static readonly List<ObjectVersionAndProperties> created = new List<ObjectVersionAndProperties>();

		[Verb( "ext-eot-valuelist", "add an external value list to the vault, served by an external object type service: SERVICE NAME" )]
		static void EotValueList( string[] args )
		{
			var service = ExtensibilityVerbs.FindService( args[ 0 ] );
			// The value list is external rather than a real object type. It takes NAME for both
			// singular and plural and names its service by its GUID in braced form.
			var admin = ExtensibilityVerbs.Vault.ValueListOperations.AddValueListAdmin( new ObjTypeAdmin
			{
				ObjectType = new ObjType { NameSingular = args[ 1 ], NamePlural = args[ 1 ], RealObjectType = false, External = true },
				ConnectionString = "Service=" + service.Guid.ToString( "B" )
			} );
			Console.WriteLine( $"value list {admin.ObjectType.ID}: {args[ 1 ]}" );
		}

		[Verb( "ext-eot-open", "open the connection of an external object type, as the server does on refresh: SERVICE OBJECTTYPE" )]
		static void EotOpen( string[] args )
		{
			var service = ExtensibilityVerbs.FindService( args[ 0 ] );
			// Found by reflection with its exact parameter types, so a service without such a
			// method is reported here instead of failing on the cast.
			var open = service.GetType().GetMethod( "OpenConnection", new[] { typeof( IOperationContext ), typeof( long ), typeof( string ), typeof( bool ) } )
				?? throw new InvalidOperationException( args[ 0 ] + " serves no external object types" );
			try
			{
				var admin = ExtensibilityVerbs.Vault.ObjectTypeOperations.GetObjectTypeAdmin( int.Parse( args[ 1 ] ) );
				connection = (IExternalObjectTypeConnection)open.Invoke( service, new object[] { ExtensibilityVerbs.Operation, (long)admin.ObjectType.ID, admin.ConnectionString, false } );
			}
			catch( System.Reflection.TargetInvocationException e )
			{
				// Rethrow what the service itself threw, not the reflection wrapper around it.
				throw e.InnerException;
			}
			Console.WriteLine( "columns: " + string.Join( ", ", connection.GetAvailableColumns().Select( c => $"{c.Ordinal} {c.Name} ({c.Type})" ) ) );
		}

		[Verb( "ext-eot-items", "read the items of the open external object type connection" )]
		static void EotItems( string[] args )
		{
			// The same ordinal array picks the values, so each printed value lines up with its
			// column. Only the first batch of up to 100 items is read.
			var columns = connection.GetAvailableColumns().Select( c => c.Ordinal ).ToArray();
			connection.SetColumnsToRetrieve( columns );
			connection.PrepareForDataRetrieval();
			foreach( var item in connection.GetFirstItems( 100, out var more ) )
				Console.WriteLine( string.Join( " | ", item.GetValues( columns ) ) );
			connection.CompletedDataRetrieval();
		}

		[Verb( "ext-eot-insert", "insert an item through the open connection: NAME" )]
		static void EotInsert( string[] args ) =>
			Console.WriteLine( "inserted " + connection.InsertItem( new List<ColumnValue> { Value( 1, args[ 0 ] ) } ) );

		[Verb( "ext-eot-update", "update the name of an item through the open connection: ID NAME" )]
		static void EotUpdate( string[] args )
		{
			connection.UpdateItem( args[ 0 ], new List<ColumnValue> { Value( 1, args[ 1 ] ) }, new List<ColumnValue>() );
			Console.WriteLine( "updated " + args[ 0 ] );
		}

		[Verb( "ext-eot-delete", "delete an item through the open connection: ID" )]
		static void EotDelete( string[] args )
		{
			connection.DeleteItem( Value( 0, args[ 0 ] ) );
			Console.WriteLine( "deleted " + args[ 0 ] );
		}

		/// <summary>
		/// Ordinal 0 carries an item's ID and ordinal 1 its name. First throws when the connection
		/// has no column with that ordinal.
		/// </summary>
		static ColumnValue Value( int ordinal, string value ) =>
			new ColumnValue { Definition = connection.GetAvailableColumns().First( c => c.Ordinal == ordinal ), Value = value };

		[Verb( "ext-create", "create a document in the vault with a title (for suggestions and indexing), and a file with this text if given: TITLE [-- FILE.EXT TEXT]" )]
		static void Create( string[] args )
		{
			// Arguments before "--" form the title; after it come the file name and its text.
			// "Monthly report -- notes.txt hello world" gives the title "Monthly report" and a
			// file notes.txt holding "hello world". With "--" last, no file is made.
			var split = Array.IndexOf( args, "--" );
			var name = split < 0 ? args : args.Take( split ).ToArray();
			var title = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle };
			title.Value.SetValue( MFDataType.MFDatatypeText, string.Join( " ", name ) );
			var props = new PropertyValues();
			props.Add( -1, title );
			SourceObjectFiles files = null;
			if( split >= 0 && args.Length > split + 1 )
			{
				var path = System.IO.Path.GetTempFileName();
				System.IO.File.WriteAllText( path, string.Join( " ", args.Skip( split + 2 ) ) );
				files = new SourceObjectFiles();
				files.Add( -1, new SourceObjectFile { SourceFilePath = path, Title = System.IO.Path.GetFileNameWithoutExtension( args[ split + 1 ] ), Extension = System.IO.Path.GetExtension( args[ split + 1 ] ).TrimStart( '.' ) } );
			}
			var o = ExtensibilityVerbs.Vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, files, true, true );
			created.Add( o );
			Console.WriteLine( $"created {o.ObjVer.Type}-{o.ObjVer.ID}: {string.Join( " ", name )}" + ( files == null ? "" : $" with file {args[ split + 1 ]}" ) );
		}

		[Verb( "ext-suggest", "ask a provider of an intelligence service for metadata suggestions for the last created document: SERVICE PROVIDER" )]
		static void Suggest( string[] args )
		{
			var service = (IIntelligenceService)ExtensibilityVerbs.FindService( args[ 0 ] );
			Console.WriteLine( "provider enabled: " + service.IsProviderEnabled( ExtensibilityVerbs.Operation, args[ 1 ] ) );
			var provider = service.CreateProvider( ExtensibilityVerbs.Operation, args[ 1 ] );
			var result = provider.ExtractMetadata( ExtensibilityVerbs.Operation, new HostMetadataRequest( created.Last() ) );
			foreach( var s in result.Suggestions )
				Console.WriteLine( $"suggestion {s.Type}: {( s as TextValueMetadataSuggestion )?.DisplayValue ?? s.ToString()} ({s.Confidence})" );
			if( result.Suggestions.Count == 0 )
				Console.WriteLine( "no suggestions" );
		}

		[Verb( "ext-index", "hand the created documents to the indexers of an object indexer service and print what they indexed: SERVICE" )]
		static void Index( string[] args )
		{
			var service = (IObjectIndexerService)ExtensibilityVerbs.FindService( args[ 0 ] );
			foreach( var indexer in service.ObjectIndexers )
			{
				// The server hands an indexer only the objects its configuration asks for, in batches of its size.
				var configuration = indexer.Configuration;
				// An object is handed in when its type passes the filter (an empty filter passes
				// every type) and its files pass too. Extensions are compared in lower case after
				// the ignored ones are dropped. With none left, IndexObjectsWithNoFiles decides;
				// otherwise any required extension, or an empty required list, lets it through.
				// Files a.PDF and b.tmp, with tmp ignored and pdf required, are handed in.
				var wanted = created.Where( o => configuration.ObjectTypeFilter.Count == 0 || configuration.ObjectTypeFilter.Contains( o.ObjVer.Type ) ).Where( o =>
				{
					var extensions = o.VersionData.Files.Cast<ObjectFile>().Select( f => f.Extension.ToLowerInvariant() )
						.Where( e => !configuration.IgnoredFileExtensions.Contains( e, StringComparer.OrdinalIgnoreCase ) ).ToList();
					return extensions.Count == 0 ? configuration.IndexObjectsWithNoFiles
						: configuration.RequiredFileExtensions.Count == 0 || extensions.Any( e => configuration.RequiredFileExtensions.Contains( e, StringComparer.OrdinalIgnoreCase ) );
				} ).ToList();
				Console.WriteLine( $"indexer {indexer.Id}: {wanted.Count} of {created.Count} object(s) handed in" );
				// A batch size of zero or less counts as one, so the loop always advances. Five
				// objects at size 2 go in as 2, 2 and 1, and no objects mean no call.
				for( var i = 0; i < wanted.Count; i += (int)Math.Max( 1, configuration.MaxObjectsInBatch ) )
				{
					var batch = new ObjectVersionAndPropertiesOfMultipleObjects();
					foreach( var o in wanted.Skip( i ).Take( (int)Math.Max( 1, configuration.MaxObjectsInBatch ) ) )
						batch.Add( -1, o );
					indexer.IndexObjects( ExtensibilityVerbs.Operation, batch );
				}
				PrintIndex( indexer );
			}
		}

		[Verb( "ext-index-destroyed", "tell the indexers of an object indexer service that a document was destroyed: SERVICE ID" )]
		static void IndexDestroyed( string[] args )
		{
			var service = (IObjectIndexerService)ExtensibilityVerbs.FindService( args[ 0 ] );
			var ids = new ObjIDs();
			// The ID always names a document.
			ids.Add( -1, new ObjID { Type = (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, ID = int.Parse( args[ 1 ] ) } );
			foreach( var indexer in service.ObjectIndexers )
			{
				indexer.IndexDestroyedObjects( ExtensibilityVerbs.Operation, ids );
				PrintIndex( indexer );
			}
		}

		static void PrintIndex( IObjectIndexer indexer )
		{
			// Only a SampleIndexer shows what it holds; any other indexer prints "done".
			var index = ( indexer as SampleIndexer )?.Index;
			Console.WriteLine( $"indexer {indexer.Id}: " + ( index == null ? "done" : string.Join( ", ", index.Select( e => $"{e.Key} {e.Value}" ) ) ) );
		}
	}
}
