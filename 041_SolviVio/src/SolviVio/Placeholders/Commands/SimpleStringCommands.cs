using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Outputs "index:version" style ObjVer from objects in the context.
	/// </summary>
	public class ObjVerStrPlaceholder : SimpleObjectToTextPlaceholderBase
	{
		/// <inheritdoc />
		public override bool LoadObjects => false;

		/// <inheritdoc />
		public override string GetObjectText( ObjVerEx objVerEx ) => MFUtils.ObjVerString( objVerEx.ObjVer );
	}

	/// <summary>
	/// Outputs "index" style ObjId from objects in the context.
	/// </summary>
	public class ObjIDStrPlaceholder : SimpleObjectToTextPlaceholderBase
	{
		/// <inheritdoc />
		public override bool LoadObjects => false;

		/// <inheritdoc />
		public override string GetObjectText( ObjVerEx objVerEx ) => MFUtils.ObjIDString( objVerEx.ObjID );
	}

	/// <summary>
	/// Returns how many items are currently in the context.
	/// </summary>
	public class CountPlaceholder : PlaceholderCommandHandler
	{
		/// <inheritdoc />
		public override
			#region Accepted context types
			ExpansionContextType[] AcceptsContextTypes =>
			new[]
			{
				ExpansionContextType.Array,
			};
		#endregion Accepted context types

		/// <inheritdoc />
		public override
			#region Context Type
			ExpansionContextType ContextType => ExpansionContextType.Integer;
		#endregion Context Type

		/// <inheritdoc />
		protected override PlaceholderLevelType[] SupportedTypes
			=> new PlaceholderLevelType[]
			{
				PlaceholderLevelType.Command,
			};

		/// <inheritdoc />
		public override ExpandedLevel Expand( IExpansionContext context, ObjVerExReadCache cache )
		{
			// Count is taken from the input context itself, so an empty context yields 0, not an
			// issue.
			return new ExpandedLevel
			(
				level: this.Level,
				inputContext: context,
				outputContext: new IntegerContext() { context.Count }
			);
		}

		/// <inheritdoc />
		protected override List<PlaceholderTemplateIssue> Initialize()
		{
			return new List<PlaceholderTemplateIssue>( );
		}
	}
}
