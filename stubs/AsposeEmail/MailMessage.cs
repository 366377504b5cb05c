// Stand-in for the paid mail library's message model (Aspose.Email): the members the mail parts
// call. Messages are parsed and written by MimeKit; Outlook .msg files are read by MapiMessage.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using MimeKit;

namespace Aspose.Email
{
	/// <summary>The stand-in library has no licensing: a licence is neither read nor needed.</summary>
	public class License
	{
		/// <summary>
		/// Aspose.Email reads the licence here and throws when the file is missing or invalid; this
		/// stub accepts any name, even one with no file behind it.
		/// </summary>
		public void SetLicense( string licenseName )
		{
		}

		public void SetLicense( Stream stream )
		{
		}
	}

	public enum MailSensitivity
	{
		None,
		Normal,
		Personal,
		Private,
		CompanyConfidential
	}

	public enum MailPriority
	{
		Normal,
		Low,
		High
	}

	public class SaveOptions
	{
		public static SaveOptions DefaultEml { get; } = new SaveOptions();
	}

	public class MailAddress
	{
		public MailAddress( string address, string displayName = "" )
		{
			Address = address;
			DisplayName = displayName;
		}

		public string Address { get; }
		public string DisplayName { get; }
	}

	public class MailAddressCollection : List<MailAddress>
	{
	}

	public class HeaderCollection : NameValueCollection
	{
		private readonly List<KeyValuePair<string, string>> decoded = new List<KeyValuePair<string, string>>();

		internal void Add( Header header )
		{
			Add( header.Field, header.RawValue == null ? header.Value : System.Text.Encoding.UTF8.GetString( header.RawValue ).Trim() );
			decoded.Add( new KeyValuePair<string, string>( header.Field, header.Value ) );
		}

		/// <summary>The decoded values of the header, joined by commas as Get joins the raw ones; null when absent.</summary>
		public string GetDecodedValue( string name )
		{
			var values = decoded.Where( h => string.Equals( h.Key, name, StringComparison.OrdinalIgnoreCase ) ).Select( h => h.Value ).ToArray();
			return values.Length == 0 ? null : string.Join( ",", values );
		}
	}

	public class Attachment
	{
		public Attachment( string name, long size )
		{
			Name = name;
			ContentDisposition = new System.Net.Mime.ContentDisposition { FileName = name, Size = size };
		}

		public string Name { get; }
		public System.Net.Mime.ContentDisposition ContentDisposition { get; }
		internal MimeEntity Part { get; set; }
	}

	/// <summary>The attachments of a message; removing one removes it from the message.</summary>
	public class AttachmentCollection : System.Collections.ObjectModel.Collection<Attachment>
	{
		private readonly MimeMessage message;

		internal AttachmentCollection( MimeMessage message )
		{
			this.message = message;
			foreach( var part in message.Attachments.OfType<MimePart>() )
			{
				using( var content = new MemoryStream() )
				{
					part.Content?.DecodeTo( content );
					Items.Add( new Attachment( part.FileName, content.Length ) { Part = part } );
				}
			}
		}

		protected override void RemoveItem( int index )
		{
			Remove( message.Body, this[ index ].Part );
			base.RemoveItem( index );
		}

		protected override void ClearItems()
		{
			foreach( var a in this )
				Remove( message.Body, a.Part );
			base.ClearItems();
		}

		private static bool Remove( MimeEntity entity, MimeEntity part )
		{
			if( !( entity is Multipart multipart ) )
				return false;
			return multipart.Remove( part ) || multipart.Any( child => Remove( child, part ) );
		}
	}

	public class MailMessage : IDisposable
	{
		internal MimeMessage Mime { get; private set; }

		internal MailMessage( MimeMessage mime )
		{
			Mime = mime;
			foreach( var h in mime.Headers )
				Headers.Add( h );
		}

		/// <summary>Loads an .eml, an .emlx (byte count line first) or an Outlook .msg file.</summary>
		public static MailMessage Load( string path )
		{
			using( var stream = File.OpenRead( path ) )
				return Load( stream );
		}

		public static MailMessage Load( Stream stream )
		{
			var buffer = new MemoryStream();
			stream.CopyTo( buffer );
			var bytes = buffer.ToArray();
			if( Mapi.MapiMessage.IsCompoundFile( bytes ) )
				return new MailMessage( Mapi.MapiMessage.Load( new MemoryStream( bytes ) ).ToMime() );
			var start = EmlxStart( bytes );
			return new MailMessage( MimeMessage.Load( new MemoryStream( bytes, start, bytes.Length - start ) ) );
		}

		/// <summary>An .emlx file starts with a line that holds only the length of the message.</summary>
		private static int EmlxStart( byte[] bytes )
		{
			int i = 0;
			while( i < bytes.Length && i < 12 && bytes[ i ] >= (byte)'0' && bytes[ i ] <= (byte)'9' )
				i++;
			if( i == 0 || i >= bytes.Length )
				return 0;
			if( bytes[ i ] == '\r' && i + 1 < bytes.Length && bytes[ i + 1 ] == '\n' )
				return i + 2;
			return bytes[ i ] == '\n' ? i + 1 : 0;
		}

		public HeaderCollection Headers { get; } = new HeaderCollection();

		public string MessageId => Mime.MessageId;

		public string Subject => Mime.Subject;

		public MailAddress From
		{
			get
			{
				var box = Mime.From.Mailboxes.FirstOrDefault();
				return box == null ? null : new MailAddress( box.Address, box.Name );
			}
		}

		public MailAddressCollection To => Addresses( Mime.To );

		public MailAddressCollection CC => Addresses( Mime.Cc );

		/// <summary>The Date header in local time.</summary>
		public DateTime Date => Mime.Headers.Contains( HeaderId.Date ) ? Mime.Date.LocalDateTime : default( DateTime );

		public MailSensitivity Sensitivity
		{
			get
			{
				var value = ( Mime.Headers[ "Sensitivity" ] ?? "" ).Trim().ToLowerInvariant();
				switch( value )
				{
					case "": return MailSensitivity.None;
					case "personal": return MailSensitivity.Personal;
					case "private": return MailSensitivity.Private;
					case "company-confidential": return MailSensitivity.CompanyConfidential;
					default: return MailSensitivity.Normal;
				}
			}
		}

		/// <summary>From the Importance header, else X-Priority, else Priority.</summary>
		public MailPriority Priority
		{
			get
			{
				if( Mime.Headers.Contains( HeaderId.Importance ) )
					return Mime.Importance == MessageImportance.High ? MailPriority.High : Mime.Importance == MessageImportance.Low ? MailPriority.Low : MailPriority.Normal;
				if( Mime.Headers.Contains( HeaderId.XPriority ) )
					return Mime.XPriority < XMessagePriority.Normal ? MailPriority.High : Mime.XPriority > XMessagePriority.Normal ? MailPriority.Low : MailPriority.Normal;
				if( Mime.Headers.Contains( HeaderId.Priority ) )
					return Mime.Priority == MessagePriority.Urgent ? MailPriority.High : Mime.Priority == MessagePriority.NonUrgent ? MailPriority.Low : MailPriority.Normal;
				return MailPriority.Normal;
			}
		}

		public AttachmentCollection Attachments => attachments ?? ( attachments = new AttachmentCollection( Mime ) );

		private AttachmentCollection attachments;

		public void Save( string path, SaveOptions options )
		{
			// The options are ignored, so the message is always written as MIME, whereas
			// Aspose.Email picks the output format (EML, MSG, MHTML and others) from the options.
			Mime.WriteTo( path );
		}

		public void Dispose()
		{
			Mime?.Dispose();
		}

		private static MailAddressCollection Addresses( InternetAddressList list )
		{
			var result = new MailAddressCollection();
			result.AddRange( list.Mailboxes.Select( m => new MailAddress( m.Address, m.Name ) ) );
			return result;
		}
	}
}
