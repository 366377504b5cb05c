using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Issues;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Requires that there is some value in the incoming context (typically that is some text).
	/// </summary>
	public class RequirePlaceholder : PlaceholderCommandHandler
	{
		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Any;

		/// <inheritdoc />
		public override ExpansionContextType[] AcceptsContextTypes =>
			new[]
			{
				ExpansionContextType.Array,
			};

		/// <inheritdoc />
		protected override PlaceholderLevelType[] SupportedTypes
			=> new PlaceholderLevelType[]
			{
				PlaceholderLevelType.Command,
			};

		/// <inheritdoc />
		public override ExpandedLevel Expand ( IExpansionContext context, ObjVerExReadCache cache )
		{
            List<PlaceholderExpansionIssue> issues = null;
			// An empty context is not an error that stops expansion; it adds an issue and still
			// passes the empty context on.
			if (context.Count < 1)
			{
				issues = new List<PlaceholderExpansionIssue>
				{
					new EmptyContextIssue(this.Level)
				};
			}

            // Returns the same context it receives.
            return new ExpandedLevel(this.Level, context,
                context, null, issues);
		}

		/// <inheritdoc />
		protected override List<PlaceholderTemplateIssue> Initialize()
		{
			return new List<PlaceholderTemplateIssue>( );
		}
	}
}
