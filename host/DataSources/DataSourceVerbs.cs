using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ExternalConnectors.CognitiveServices;
using CyviRel.Host.Extensibility;
using CyviRel.JALMETRA.Salesforce.SalesforcePartner;
using Newtonsoft.Json;
using VisionApi;

namespace CyviRel.Host.DataSources
{
	/// <summary>
	/// Data sources (049, 050): the CRM organisation the data source signs in to, the server's part
	/// around an external object type connection (stored credentials, refresh by time range, writes
	/// with the values the vault held), and the vision API an image analysis provider calls.
	/// </summary>
	static class DataSourceVerbs
	{
		static CrmOrganization organization;
		static IExternalObjectTypeConnection connection;
		static VisionServer vision;

		[Verb( "crm-org", "load a CRM organisation from a JSON file and make it reachable at its login hosts: FILE" )]
		static void Organization( string[] args )
		{
			if( organization != null )
				CrmOrganization.Unregister( organization );
			organization = CrmOrganization.FromJson( File.ReadAllText( args[ 0 ] ) ).Register();
			foreach( var type in organization.Objects )
				Console.WriteLine( $"CRM object {type.Name}: {organization.Ids( type.Name ).Count} records" );
		}

		[Verb( "crm-change", "change a field of a CRM record as a CRM user would: ID FIELD VALUE" )]
		static void Change( string[] args )
		{
			organization.Change( args[ 0 ], new Dictionary<string, string> { { args[ 1 ], args[ 2 ] } } );
			Console.WriteLine( $"CRM record {args[ 0 ]}: {args[ 1 ]} = {args[ 2 ]}" );
		}

		[Verb( "crm-records", "print the CRM records of an object: OBJECT FIELD..." )]
		static void Records( string[] args )
		{
			foreach( var id in organization.Ids( args[ 0 ] ) )
				Console.WriteLine( id + ": " + string.Join( " | ", args.Skip( 1 ).Select( f => organization.Value( id, f ) ?? "(null)" ) ) );
			Console.WriteLine( "CRM calls: " + string.Join( ", ", organization.Calls.OrderBy( c => c.Key ).Select( c => $"{c.Key} {c.Value}" ) ) );
		}

		[Verb( "ds-behind-licence", "create the loaded application's services as its Initialize does once the licence check passes (tries of licensed jobs begin behind the check)" )]
		static void BehindLicence( string[] args )
		{
			var application = ExtensibilityVerbs.Application;
			try
			{
				application.GetType().GetMethod( "CreateServices", BindingFlags.Instance | BindingFlags.NonPublic )
					.Invoke( application, new object[] { ExtensibilityVerbs.Operation } );
			}
			catch( TargetInvocationException e )
			{
				// The services are made first; what fails after them (application diagnostics) is reported.
				Console.WriteLine( "error after the services were created: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message );
			}
			foreach( var s in application.Services.Where( s => s != null ) )
				Console.WriteLine( $"service {s.Name} ({s.Guid}): {s.GetType().Name}" );
		}

		[Verb( "crm-authenticate", "store the common user's CRM credentials of a configuration, as the server does after the dashboard's Authenticate: SERVICE INSTANCE USER PASSWORD" )]
		static void Authenticate( string[] args )
		{
			var service = (IAuthenticationDataSupport)ExtensibilityVerbs.FindService( args[ 0 ] );
			var data = new AuthenticationData( "BasicAuthentication", new AuthenticationProperties( new Dictionary<string, string> { { "username", args[ 2 ] }, { "password", args[ 3 ] } } ) );
			ExtensibilityVerbs.Context.Authentications[ Tuple.Create( args[ 1 ], ExtensionAuthenticationSpecialUserType.Common ) ] = data;
			service.SetAuthenticationDataStore( args[ 1 ], new HostAuthenticationDataStore( data ) );
			Console.WriteLine( $"common user of {args[ 1 ]} signed in as {args[ 2 ]}" );
		}

		[Verb( "crm-open", "open the connection of an external object type as the server does on refresh: SERVICE OBJECTTYPE" )]
		static void Open( string[] args )
		{
			var service = ExtensibilityVerbs.FindService( args[ 0 ] );
			var admin = ExtensibilityVerbs.Vault.ObjectTypeOperations.GetObjectTypeAdmin( int.Parse( args[ 1 ] ) );
			var open = service.GetType().GetMethod( "OpenConnection", new[] { typeof( CyviRel.Extensibility.Applications.IOperationContext ), typeof( long ), typeof( string ), typeof( bool ) } );
			try
			{
				connection?.Dispose();
				connection = (IExternalObjectTypeConnection)open.Invoke( service, new object[] { ExtensibilityVerbs.Operation, (long)admin.ObjectType.ID, admin.ConnectionString, false } );
			}
			catch( TargetInvocationException e )
			{
				throw e.InnerException;
			}
			connection.PrepareForDataRetrieval();
			Console.WriteLine( "columns: " + string.Join( ", ", connection.GetAvailableColumns().Select( c => $"{c.Ordinal} {c.Name} ({c.Type})" ) ) );
			Console.WriteLine( $"can insert: {connection.CanInsert()}, update: {connection.CanUpdate()}, delete: {connection.CanDelete()}" );
		}

		[Verb( "crm-items", "read the items of the open connection; with MINUTES only those changed since then, and the deleted ones: [MINUTES]" )]
		static void Items( string[] args )
		{
			if( args.Length > 0 )
				connection.SetTimestampRangeToRetrieve( true, DateTime.UtcNow.AddMinutes( -double.Parse( args[ 0 ] ) ), false, DateTime.MinValue );
			else
				connection.SetTimestampRangeToRetrieve( false, DateTime.MinValue, false, DateTime.MinValue );
			var columns = connection.GetAvailableColumns().Select( c => c.Ordinal ).ToArray();
			var count = 0;
			var more = true;
			for( var batch = connection.GetFirstItems( 100, out more ); batch != null; batch = more ? connection.GetMoreItems( 100, out more ) : null )
				foreach( var item in batch )
				{
					Console.WriteLine( string.Join( " | ", columns.Select( c => Text( item.GetValue( c ) ) ) ) );
					count++;
				}
			Console.WriteLine( $"{count} items, partial result set: {connection.IsPartialResultSet()}" );
			if( args.Length > 0 )
				Console.WriteLine( "deleted: " + string.Join( ", ", connection.GetDeletedItems( out more ) ) );
			connection.CompletedDataRetrieval();
		}

		[Verb( "crm-insert", "insert an item through the open connection, as the server does for a new vault object: ORDINAL=VALUE..." )]
		static void Insert( string[] args ) =>
			Console.WriteLine( "inserted " + connection.InsertItem( args.Select( a => Value( a ) ).ToList() ) );

		[Verb( "crm-update", "update an item through the open connection with the values the vault held before: ID ORDINAL=NEW ORDINAL=PREVIOUS" )]
		static void Update( string[] args )
		{
			connection.UpdateItem( args[ 0 ], new List<ColumnValue> { Value( args[ 1 ] ) }, new List<ColumnValue> { Value( args[ 2 ] ) } );
			Console.WriteLine( "updated " + args[ 0 ] );
		}

		[Verb( "crm-delete", "delete an item through the open connection, as the server does for a destroyed vault object: ID" )]
		static void Delete( string[] args )
		{
			var id = connection.GetAvailableColumns().First( c => c.Name == "Id" );
			connection.DeleteItem( new ColumnValue { Definition = id, Value = args[ 0 ] } );
			Console.WriteLine( "deleted " + args[ 0 ] );
		}

		static ColumnValue Value( string assignment )
		{
			var parts = assignment.Split( new[] { '=' }, 2 );
			var column = connection.GetAvailableColumns().First( c => c.Ordinal == int.Parse( parts[ 0 ] ) );
			object value = parts[ 1 ];
			if( column.Type == ColumnType.FloatingPointNumber )
				value = double.Parse( parts[ 1 ], System.Globalization.CultureInfo.InvariantCulture );
			return new ColumnValue { Definition = column, Value = value };
		}

		static string Text( object value ) =>
			value == null ? "(null)" : value is DateTime d ? d.ToString( "yyyy-MM-dd HH:mm" ) : Convert.ToString( value, System.Globalization.CultureInfo.InvariantCulture );

		[Verb( "vision-start", "start the vision API stand-in on 127.0.0.1 that accepts a subscription key: KEY" )]
		static void VisionStart( string[] args )
		{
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
			var custom = new Dictionary<string, object> { { "apiKey", args[ 2 ] }, { "uriBase", vision.UriBase }, { "ocrEnabled", args.Length > 3 } };
			if( args.Length > 3 )
				custom[ "ocrLanguage" ] = args[ 3 ];
			var text = JsonConvert.SerializeObject( new { declaration = new { enabled = true }, customConfiguration = custom } );
			Console.WriteLine( service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 1 ], "SaveConfiguration", JsonConvert.SerializeObject( new { text } ) ) );
		}

		[Verb( "vision-image", "draw capital letters and digits into a PNG file, dark on light, as a scanned sign: FILE SCALE TEXT (\\n breaks lines)" )]
		static void VisionImage( string[] args )
		{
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
			foreach( var s in result.Suggestions.OfType<TextValueMetadataSuggestion>() )
				Console.WriteLine( $"suggestion {s.Type}: {s.DisplayValue.Replace( Environment.NewLine, "/" )} ({s.Confidence})" );
			Console.WriteLine( $"{result.Suggestions.Count} suggestions, cacheable: {result.Cacheable}" );
		}
	}
}
