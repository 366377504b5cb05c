using SolviVio.Core;
using SolviVio.Common;
using SolviVio.Configuration;
using MFilesAPI;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Outputs the title for any objects in the context.
	/// </summary>
	public class ObjTitlePlaceholder : SimpleObjectToTextPlaceholderBase
	{
		/// <inheritdoc />
		public override bool LoadObjects => true;

		/// <inheritdoc />
		public override string GetObjectText( ObjVerEx objVerEx ) => objVerEx.Info.Title;
	}
}
