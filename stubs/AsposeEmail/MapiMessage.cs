// Stand-in for the paid mail library's Outlook message reader (Aspose.Email.Mapi.MapiMessage):
// reads the MAPI properties of a .msg file (an OLE compound file) through OpenMcdf, and of an .eml
// file through MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using OpenMcdf;

namespace Aspose.Email.Mapi
{
	public class MapiMessage
	{
		private const string PropertiesStream = "__properties_version1.0";

		private readonly Dictionary<ushort, object> properties;
		private readonly List<Dictionary<ushort, object>> recipients;

		private MapiMessage( Dictionary<ushort, object> properties, List<Dictionary<ushort, object>> recipients )
		{
			this.properties = properties;
			this.recipients = recipients;
		}

		internal static bool IsCompoundFile( byte[] bytes )
		{
			return bytes.Length >= 8 && bytes[ 0 ] == 0xD0 && bytes[ 1 ] == 0xCF && bytes[ 2 ] == 0x11 && bytes[ 3 ] == 0xE0;
		}

		public static MapiMessage Load( string path )
		{
			using( var stream = File.OpenRead( path ) )
				return Load( stream );
		}

		public static MapiMessage Load( Stream stream )
		{
			var copy = new MemoryStream();
			stream.CopyTo( copy );
			copy.Position = 0;
			if( !IsCompoundFile( copy.ToArray() ) )
				return FromMime( MailMessage.Load( copy ).Mime );
			using( var root = RootStorage.Open( copy ) )
			{
				var recipients = new List<Dictionary<ushort, object>>();
				foreach( var entry in root.EnumerateEntries().Where( e => e.Type == EntryType.Storage && e.Name.StartsWith( "__recip_version1.0_", StringComparison.Ordinal ) ).OrderBy( e => e.Name ) )
					recipients.Add( ReadProperties( root.OpenStorage( entry.Name ), 8 ) );
				return new MapiMessage( ReadProperties( root, 32 ), recipients );
			}
		}

		/// <summary>A MIME message (.eml) read as MAPI properties: subject and sender.</summary>
		private static MapiMessage FromMime( MimeMessage mime )
		{
			var properties = new Dictionary<ushort, object> { { 0x0037, mime.Subject } };
			var sender = mime.From.Mailboxes.FirstOrDefault();
			if( sender != null )
			{
				properties[ 0x0C1A ] = sender.Name;
				properties[ 0x5D01 ] = sender.Address;
			}
			return new MapiMessage( properties, new List<Dictionary<ushort, object>>() );
		}

		/// <summary>Variable-size values are streams named by tag; fixed-size ones sit in the property stream after its header.</summary>
		private static Dictionary<ushort, object> ReadProperties( Storage storage, int headerSize )
		{
			var result = new Dictionary<ushort, object>();
			foreach( var entry in storage.EnumerateEntries().Where( e => e.Type == EntryType.Stream ) )
			{
				if( entry.Name.StartsWith( "__substg1.0_", StringComparison.Ordinal ) && entry.Name.Length == 20 )
				{
					var id = Convert.ToUInt16( entry.Name.Substring( 12, 4 ), 16 );
					var type = entry.Name.Substring( 16, 4 );
					var data = ReadAll( storage, entry.Name );
					if( type == "001F" )
						result[ id ] = Encoding.Unicode.GetString( data ).TrimEnd( '\0' );
					else if( type == "001E" )
						result[ id ] = Encoding.Default.GetString( data ).TrimEnd( '\0' );
					else
						result[ id ] = data;
				}
			}
			var props = ReadAll( storage, PropertiesStream );
			for( int i = headerSize; props != null && i + 16 <= props.Length; i += 16 )
			{
				var type = BitConverter.ToUInt16( props, i );
				var id = BitConverter.ToUInt16( props, i + 2 );
				if( type == 0x0003 )
					result[ id ] = BitConverter.ToInt32( props, i + 8 );
				else if( type == 0x0040 )
					result[ id ] = DateTime.FromFileTimeUtc( BitConverter.ToInt64( props, i + 8 ) );
				else if( type == 0x000B )
					result[ id ] = props[ i + 8 ] != 0;
			}
			return result;
		}

		private static byte[] ReadAll( Storage storage, string name )
		{
			if( !storage.TryOpenStream( name, out var stream ) )
				return null;
			using( stream )
			using( var buffer = new MemoryStream() )
			{
				stream.CopyTo( buffer );
				return buffer.ToArray();
			}
		}

		private string String( ushort id ) => properties.TryGetValue( id, out var v ) ? v as string : null;

		private static string String( Dictionary<ushort, object> props, ushort id ) => props.TryGetValue( id, out var v ) ? v as string : null;

		public string Subject => String( 0x0037 );

		public string SenderName => String( 0x0C1A );

		/// <summary>PR_SENDER_SMTP_ADDRESS, else the sender's address when it is of SMTP type.</summary>
		public string SenderSmtpAddress
		{
			get
			{
				var smtp = String( 0x5D01 );
				if( !string.IsNullOrEmpty( smtp ) )
					return smtp;
				return string.Equals( String( 0x0C1E ), "SMTP", StringComparison.OrdinalIgnoreCase ) ? String( 0x0C1F ) : null;
			}
		}

		/// <summary>The message as MIME: its transport headers when it has them, with the MAPI properties over them.</summary>
		internal MimeMessage ToMime()
		{
			var message = new MimeMessage();
			var transportHeaders = String( 0x007D );
			if( !string.IsNullOrEmpty( transportHeaders ) )
			{
				var headers = HeaderList.Load( new MemoryStream( Encoding.UTF8.GetBytes( transportHeaders.TrimEnd() + "\r\n\r\n" ) ) );
				foreach( var h in headers.Where( h => h.Id == HeaderId.Received || h.Id == HeaderId.Unknown || h.Id == HeaderId.Sensitivity ) )
					message.Headers.Add( h );
			}
			message.Subject = Subject ?? "";
			var sender = SenderSmtpAddress ?? String( 0x0C1F );
			if( !string.IsNullOrEmpty( sender ) )
				message.From.Add( new MailboxAddress( SenderName ?? "", sender ) );
			foreach( var r in recipients )
			{
				var address = String( r, 0x39FE ) ?? String( r, 0x3003 );
				if( string.IsNullOrEmpty( address ) )
					continue;
				var box = new MailboxAddress( String( r, 0x3001 ) ?? "", address );
				var kind = r.TryGetValue( 0x0C15, out var t ) ? (int)t : 1;
				( kind == 2 ? message.Cc : kind == 3 ? message.Bcc : message.To ).Add( box );
			}
			var messageId = String( 0x1035 );
			if( !string.IsNullOrEmpty( messageId ) )
				message.Headers[ HeaderId.MessageId ] = messageId;
			var inReplyTo = String( 0x1042 );
			if( !string.IsNullOrEmpty( inReplyTo ) )
				message.Headers[ HeaderId.InReplyTo ] = inReplyTo;
			if( properties.TryGetValue( 0x0039, out var sent ) )
				message.Date = new DateTimeOffset( (DateTime)sent );
			if( properties.TryGetValue( 0x0017, out var importance ) )
				message.Importance = (int)importance == 0 ? MessageImportance.Low : (int)importance == 2 ? MessageImportance.High : MessageImportance.Normal;
			if( properties.TryGetValue( 0x0036, out var sensitivity ) && (int)sensitivity > 0 )
				message.Headers[ "Sensitivity" ] = new[] { "", "Personal", "Private", "Company-Confidential" }[ Math.Min( (int)sensitivity, 3 ) ];
			message.Body = new TextPart( "plain" ) { Text = String( 0x1000 ) ?? "" };
			return message;
		}
	}
}
