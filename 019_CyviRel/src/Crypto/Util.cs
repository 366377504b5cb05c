namespace CyviRel.Crypto
{
	using System.Text.RegularExpressions;
	using CyviRel.Crypto.Resources;

    public class Util
    {
		/// <summary>
		/// Read specified field from JSON string. This is a simplistic regex-based implementation,
		/// which is only suitable for certain applications.
		/// </summary>
		/// <param name="ignoreCase">Whether to ignore case of keyname</param>
		/// <returns>Value of the field or empty in case it is not set.</returns>
		public static string ReadJsonKeyStringValue( string json, string keyName, bool ignoreCase )
		{
			// keyName is inserted as regex text, so its special characters act as pattern syntax.
			// The value cannot contain a double quote, because the match stops at the first one.
			string pattern = "\"" + keyName + "\" *: *\"([^\"]*)\"";
			var rxOptions = RegexOptions.CultureInvariant;
			if ( ignoreCase )
				rxOptions |= RegexOptions.IgnoreCase;

			var match = Regex.Match( json, pattern, rxOptions );
			if ( !match.Success )
				throw new System.ArgumentException( string.Format( TextResource.ErrJsonFieldNotFound, keyName ) );

			return match.Groups[1].Value;
		}

		/// <summary>
		/// Change specified field from JSON string to the specified new value. This is a simplistic regex-based implementation,
		/// which is only suitable for certain applications.
		/// </summary>
		public static string ChangeJsonKeyStringValue( string json, string keyName, string newValue, bool ignoreCase )
		{
			string pattern = "(\"" + keyName + "\" *: *)\"[^\"]*\"";
			// $1 keeps the key, colon and spaces. newValue goes into the replacement string, where
			// "$" is substitution syntax, and every matching field is replaced.
			string newContent = "$1\"" + newValue + "\"";

			var rxOptions = RegexOptions.CultureInvariant;
			if ( ignoreCase )
				rxOptions |= RegexOptions.IgnoreCase;

			return Regex.Replace( json, pattern, newContent, rxOptions );
		}

    }
}
