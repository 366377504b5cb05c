using SolviVio.Common;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Outputs HTML containing a link using the old method (as per <see cref="UrlHelper.CanUseOldLinkFragmentCombo"/> for a specific placeholder)
	///  - which falls back to <see cref="NameWithHtmlLink"/> if not available (e.g. vault runtime location).
	/// </summary>
	public class HyperlinkFragmentHtmlPlaceholder
		: SimpleObjectToTextPlaceholderBase, IEncodingPlaceholderCommand
	{
		/// <inheritdoc />
		public override bool LoadObjects => true;

		/// <inheritdoc />
		public override string GetObjectText( ObjVerEx objVerEx )
		{
			// The older fragment format is used only when the vault supports it; otherwise the
			// name-with-link form is the fallback.
			if ( UrlHelper.CanUseOldLinkFragmentCombo( this.Vault ) )
				return UrlHelper.GetHyperlinkFragmentHtml( objVerEx, false );
			return UrlHelper.GetNameWithHtmlLink( objVerEx, false );
		}

		/// <inheritdoc />
		public string Encode( string value )
		{
			// Output is HTML-encoded because it is embedded as HTML.
			return System.Net.WebUtility.HtmlEncode( value );
		}
	}

	/// <summary>
	/// Outputs a plain-text link.
	/// </summary>
	public class HyperlinkFragmentPlainPlaceholder
		: SimpleObjectToTextPlaceholderBase
	{
		/// <inheritdoc />
		public override bool LoadObjects => true;

		/// <inheritdoc />
		public override string GetObjectText( ObjVerEx objVerEx )
		{
			// Without support for the old fragment, the plain name and separate link is used
			// instead.
			if ( UrlHelper.CanUseOldLinkFragmentCombo( this.Vault ) )
				return UrlHelper.GetHyperlinkFragmentPlain( objVerEx, false );
			return UrlHelper.GetNameAndSeparateLink( objVerEx, false );
		}
	}
}
