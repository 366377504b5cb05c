using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Converts object names that hold characters a file name cannot hold into file names and
	/// back: each such character, and a trailing space or period, is written as "{XX}" (its
	/// character code in lower-case hexadecimal, as identities are lower case), e.g. "a?b " becomes
	/// "a{3f}b{20}".
	/// </summary>
	public class FileNameEncoder
	{
		/// <summary>
		/// Characters that a file name on a file share cannot hold.
		/// </summary>
		private const string InvalidCharacters = "<>:\"/\\|?*";

		private static readonly Regex EncodedCharacter = new Regex( @"\{([0-9A-Fa-f]{2})\}" );

		/// <summary>
		/// True when names are encoded; otherwise names pass unchanged.
		/// </summary>
		public bool Enabled { get; }

		public FileNameEncoder( bool enabled )
		{
			this.Enabled = enabled;
		}

		/// <summary>
		/// Gives the file system name of a display name; with isPath the path separators stay.
		/// </summary>
		public string ToFileSystemName( string name, bool isPath = false )
		{
			if ( !this.Enabled || string.IsNullOrEmpty( name ) )
				return name;

			var result = new StringBuilder();
			for ( int i = 0; i < name.Length; i++ )
			{
				char c = name[ i ];
				bool separator = isPath && ( c == '\\' || c == '/' );
				bool trailing = ( c == ' ' || c == '.' ) && name.Substring( i ).Trim( ' ', '.' ).Length == 0;
				if ( !separator && ( c < 32 || InvalidCharacters.IndexOf( c ) >= 0 || trailing ) )
					result.Append( "{" ).Append( ( (int)c ).ToString( "x2" ) ).Append( "}" );
				else
					result.Append( c );
			}
			return result.ToString();
		}

		/// <summary>
		/// Gives the display name of a file system name.
		/// </summary>
		public string ToDisplayName( string name )
		{
			if ( !this.Enabled || string.IsNullOrEmpty( name ) )
				return name;

			return EncodedCharacter.Replace( name, match => ( (char)int.Parse( match.Groups[ 1 ].Value, NumberStyles.HexNumber ) ).ToString() );
		}
	}
}
