/*
 * Ignores its input context and yields a date context holding one typed value built from the
 * current local time.
 */
using System;
using System.Collections.Generic;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Returns today's date.
	/// </summary>
	public class TodayPlaceholder : PlaceholderCommandHandler
	{
		/// <inheritdoc />
		public override
			#region Accepted context types
			ExpansionContextType[] AcceptsContextTypes =>
			new[]
			{
				ExpansionContextType.None,
			};
		#endregion Accepted context types

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Date;

		/// <inheritdoc />
		protected override PlaceholderLevelType[] SupportedTypes
			=> new []
			{
				 PlaceholderLevelType.Command,
			};

		/// <inheritdoc />
		public override ExpandedLevel Expand( IExpansionContext context, ObjVerExReadCache cache )
		{
			var output = new DateContext();
			var today = new TypedValue();
			// DateTime.Now carries the time of day, but the value is stored with the date data
			// type rather than as a timestamp.
			today.SetValue( MFDataType.MFDatatypeDate, System.DateTime.Now );
			output.Add( today );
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
			// The command takes no parameter, so initialization reports no template issues.
			return new List<PlaceholderTemplateIssue>( );
		}
	}
}
