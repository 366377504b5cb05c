/*
 * Turns an object context into a text context of file names. Each object is resolved through the
 * read cache with the user session, and every file on it adds one "Title.Extension" string, so two
 * objects with three files each yield six strings.
 */
using System;
using System.Collections.Generic;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Returns the names of files for any objects in the context.
	/// </summary>
	public class FileNamesPlaceholder : PlaceholderCommandHandler
	{
		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.String;

		/// <inheritdoc />
		public override ExpansionContextType[] AcceptsContextTypes =>
			new[]
			{
				ExpansionContextType.Objects,
			};

		/// <inheritdoc />
		protected override PlaceholderLevelType[] SupportedTypes
			=> new PlaceholderLevelType[]
			{
				PlaceholderLevelType.Command,
			};

		/// <inheritdoc />
		public override ExpandedLevel Expand( IExpansionContext context, ObjVerExReadCache cache )
		{
			var output = new TextContext();
			foreach ( ObjVerEx objVerEx in cache.Resolve( context as ObjectContext, this.Settings.UserSession, true ) )
			{
				foreach ( ObjectFile of in objVerEx.Info.Files )
				{
					// A file titled Report with extension pdf gives Report.pdf; an object without
					// files adds nothing.
					output.Add( of.Title + "." + of.Extension );
				}
			}
			return new ExpandedLevel
				(
					level: this.Level,
					inputContext: context,
					outputContext: output
				);
		}

		/// <inheritdoc />
		protected override List<PlaceholderTemplateIssue> Initialize()
		{
			return new List<PlaceholderTemplateIssue>( );
		}
	}
}
