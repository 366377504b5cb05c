using SolviVio.Common;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Outputs the name and separate link for any object(s) in the context.
	/// </summary>
	public class NameAndSeparateLink : SimpleObjectToTextPlaceholderBase
	{
		/// <inheritdoc />
		public override bool LoadObjects => true;

		/// <inheritdoc />
		public override string GetObjectText( ObjVerEx objVerEx ) => UrlHelper.GetNameAndSeparateLink( objVerEx, false );
	}
}
