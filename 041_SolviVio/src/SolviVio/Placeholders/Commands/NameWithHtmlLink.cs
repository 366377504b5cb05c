using SolviVio.Common;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Outputs HTML containing a link - has an alias tag in the shortcut parameter only.
	/// </summary>
	public class NameWithHtmlLink
		: SimpleObjectToTextPlaceholderBase, IEncodingPlaceholderCommand
	{
		/// <inheritdoc />
		public override bool LoadObjects => true;

	    /// <inheritdoc />
	    public override string GetObjectText( ObjVerEx objVerEx ) => UrlHelper.GetNameWithHtmlLink( objVerEx, false );

        /// <inheritdoc />
        public string Encode( string value )
        {
            // The value is HTML-encoded before it is inserted, so text from object data cannot
            // inject markup into the link HTML.
            return System.Net.WebUtility.HtmlEncode( value );
        }
    }
}
