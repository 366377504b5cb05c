using System;
using System.IO;
using System.Text;
using CyviRel.Common.FileInformationExtractor;
using OpenMcdf;
using Xunit;

namespace Mail.Tests
{
	public class FileInformationTests : IDisposable
	{
		readonly string folder = Path.Combine( Path.GetTempPath(), "mailtests-" + Guid.NewGuid().ToString( "N" ) );

		public FileInformationTests() { Directory.CreateDirectory( folder ); }

		public void Dispose() { Directory.Delete( folder, true ); }

		/// <summary>
		/// The Date header is 11:15 +0100, which is 10:15 UTC. Received is 10:20:30 +0000. The
		/// expected DateTime values are in UTC.
		/// </summary>
		const string Eml =
			"Received: from mx.example.org by mail.example.com; Tue, 3 Mar 2026 10:20:30 +0000\r\n" +
			"Message-ID: <m1@example.org>\r\n" +
			"In-Reply-To: <m0@example.org>\r\n" +
			"From: Ann Sender <ann@example.org>\r\n" +
			"To: Bob <bob@example.com>, carl@example.com\r\n" +
			"Cc: dora@example.com\r\n" +
			"Subject: Quarterly report\r\n" +
			"Date: Tue, 3 Mar 2026 11:15:00 +0100\r\n" +
			"Importance: high\r\n" +
			"Sensitivity: Company-Confidential\r\n" +
			"\r\nBody\r\n";

		static void AssertReportFields( IMFFileInformation info, EmailImportance importance, EmailSensitivity sensitivity )
		{
			Assert.Equal( FileType.EmailMessage, info.FileType );
			Assert.Equal( "<m1@example.org>", info.GetValueOfField( FieldType.MessageID ) );
			Assert.Equal( "<m0@example.org>", info.GetValueOfField( FieldType.InReplyTo ) );
			Assert.Equal( "ann@example.org", info.GetValueOfField( FieldType.From ) );
			Assert.Equal( new[] { "bob@example.com", "carl@example.com" }, info.GetValueOfField( FieldType.To ) );
			Assert.Equal( new[] { "dora@example.com" }, info.GetValueOfField( FieldType.Cc ) );
			Assert.Equal( "Quarterly report", info.GetValueOfField( FieldType.Subject ) );
			Assert.Equal( new DateTime( 2026, 3, 3, 10, 15, 0 ), info.GetValueOfField( FieldType.Sent ) );
			Assert.Equal( new DateTime( 2026, 3, 3, 10, 20, 30 ), info.GetValueOfField( FieldType.Received ) );
			Assert.Equal( importance, info.GetValueOfField( FieldType.Importance ) );
			Assert.Equal( sensitivity, info.GetValueOfField( FieldType.Sensitivity ) );
		}

		[Fact]
		public void ExtractsTheFieldsOfAnEmlFile()
		{
			var path = Path.Combine( folder, "report.eml" );
			File.WriteAllText( path, Eml );
			var info = new CoFileInformationExtractor().ExtractFromFile( path );
			AssertReportFields( info, EmailImportance.High, EmailSensitivity.CompanyConfidential );
		}

		[Fact]
		public void ExtractsTheFieldsOfAnOutlookMsgFile()
		{
			var path = Path.Combine( folder, "report.msg" );
			WriteMsg( path );
			var info = new CoFileInformationExtractor().ExtractFromFile( path );
			AssertReportFields( info, EmailImportance.Low, EmailSensitivity.Private );
		}

		[Fact]
		public void EmlxFilesAreReadAfterTheirLengthLineAndOtherFilesAreNotExtracted()
		{
			var emlx = Path.Combine( folder, "report.emlx" );
			// An .emlx file starts with a line holding the message length, e.g. "432\n"; the
			// message follows, then a plist trailer that must not be parsed as part of it.
			File.WriteAllText( emlx, Eml.Length + "\n" + Eml + "<?xml version=\"1.0\"?><plist/>" );
			Assert.Equal( "Quarterly report", new CoFileInformationExtractor().ExtractFromFile( emlx ).GetValueOfField( FieldType.Subject ) );

			var txt = Path.Combine( folder, "report.txt" );
			File.WriteAllText( txt, Eml );
			// An unsupported extension gives null rather than an error, while a missing .eml file
			// throws.
			Assert.Null( new CoFileInformationExtractor().ExtractFromFile( txt ) );
			Assert.Throws<FileNotFoundException>( () => new CoFileInformationExtractor().ExtractFromFile( Path.Combine( folder, "none.eml" ) ) );
		}

		[Fact]
		public void AMessageWithoutOptionalHeadersGivesEmptyIdsNormalImportanceAndNoSensitivity()
		{
			var path = Path.Combine( folder, "plain.eml" );
			// X-Priority 5 is read as Low importance. A missing From or Message-ID gives "", a
			// missing In-Reply-To leaves the field out, and a missing Received gives
			// default(DateTime).
			File.WriteAllText( path, "To: bob@example.com\r\nSubject: hi\r\nX-Priority: 5\r\n\r\nBody\r\n" );
			var info = new CoFileInformationExtractor().ExtractFromFile( path );
			Assert.Equal( "", info.GetValueOfField( FieldType.From ) );
			Assert.Equal( "", info.GetValueOfField( FieldType.MessageID ) );
			Assert.DoesNotContain( FieldType.InReplyTo, info.Fields );
			Assert.Equal( EmailImportance.Low, info.GetValueOfField( FieldType.Importance ) );
			Assert.Equal( EmailSensitivity.None, info.GetValueOfField( FieldType.Sensitivity ) );
			Assert.Equal( default( DateTime ), info.GetValueOfField( FieldType.Received ) );
		}

		[Fact]
		public void AReceivedDateWithoutAWeekdayIsRead()
		{
			var path = Path.Combine( folder, "noweekday.eml" );
			// Dropping the weekday must still give the same 10:20:30 UTC.
			File.WriteAllText( path, Eml.Replace( "; Tue, 3 Mar", "; 3 Mar" ) );
			var info = new CoFileInformationExtractor().ExtractFromFile( path );
			Assert.Equal( new DateTime( 2026, 3, 3, 10, 20, 30 ), info.GetValueOfField( FieldType.Received ) );
		}

		/// <summary>Writes an Outlook message: string properties as streams, fixed ones in the property stream.</summary>
		static void WriteMsg( string path )
		{
			using( var root = RootStorage.Create( path ) )
			{
				void Str( Storage s, ushort id, string value )
				{
					// The stream name is the id as four hex digits followed by "001F": id 0x0037
					// gives "__substg1.0_0037001F". The value is written as UTF-16 with no
					// terminator.
					using( var st = s.CreateStream( "__substg1.0_" + id.ToString( "X4" ) + "001F" ) )
					{
						var b = Encoding.Unicode.GetBytes( value );
						st.Write( b, 0, b.Length );
					}
				}
				byte[] Entry( ushort type, ushort id, long value )
				{
					// Each entry is 16 bytes: type at 0, id at 2, the 4-byte int 6 at 4, and the
					// 8-byte value at 8.
					var e = new byte[ 16 ];
					BitConverter.GetBytes( type ).CopyTo( e, 0 );
					BitConverter.GetBytes( id ).CopyTo( e, 2 );
					BitConverter.GetBytes( 6 ).CopyTo( e, 4 );
					BitConverter.GetBytes( value ).CopyTo( e, 8 );
					return e;
				}
				void Props( Storage s, int header, params byte[][] entries )
				{
					using( var st = s.CreateStream( "__properties_version1.0" ) )
					{
						// The header is written as zeros: 32 bytes in the root storage and 8 in a
						// recipient storage.
						st.Write( new byte[ header ], 0, header );
						foreach( var e in entries )
							st.Write( e, 0, e.Length );
					}
				}
				Str( root, 0x0037, "Quarterly report" );
				Str( root, 0x0C1A, "Ann Sender" );
				Str( root, 0x0C1E, "SMTP" );
				Str( root, 0x0C1F, "ann@example.org" );
				Str( root, 0x1035, "<m1@example.org>" );
				Str( root, 0x1042, "<m0@example.org>" );
				Str( root, 0x007D, "Received: from mx.example.org by mail.example.com; Tue, 3 Mar 2026 10:20:30 +0000\r\n" );
				// These fixed values are what make the .msg file yield Low importance and Private
				// sensitivity, where the .eml yields High and Company-Confidential. The sent time
				// is the FILETIME of 10:15 UTC.
				Props( root, 32,
					Entry( 0x0003, 0x0017, 0 ),
					Entry( 0x0003, 0x0036, 2 ),
					Entry( 0x0040, 0x0039, new DateTime( 2026, 3, 3, 10, 15, 0, DateTimeKind.Utc ).ToFileTimeUtc() ) );
				// The third item puts a recipient in To when it is 1 and in Cc when it is 2,
				// matching the To and Cc lists the .eml gives.
				var recipients = new[] { ( "Bob", "bob@example.com", 1 ), ( "", "carl@example.com", 1 ), ( "", "dora@example.com", 2 ) };
				for( int i = 0; i < recipients.Length; i++ )
				{
					// Recipient storages are numbered as eight hex digits, from
					// "__recip_version1.0_#00000000" upward.
					var r = root.CreateStorage( "__recip_version1.0_#" + i.ToString( "X8" ) );
					Str( r, 0x3001, recipients[ i ].Item1 );
					Str( r, 0x39FE, recipients[ i ].Item2 );
					Props( r, 8, Entry( 0x0003, 0x0C15, recipients[ i ].Item3 ) );
				}
			}
		}
	}
}
