using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Issues;


namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Formats text or typed values for use in text replacements (keeps URLs). Also available under shortcuts %1 and ''1.
	/// </summary>
	/// <remarks>
	/// Allows using C# inline format strings (spaces can be replaced with _).
	/// </remarks>
	public class FormatPlaceholder
		: PlaceholderCommandHandler
	{
		/// <inheritdoc />
		public override ExpansionContextType[] AcceptsContextTypes =>
			new[]
			{
				ExpansionContextType.Float,
				ExpansionContextType.Integer,
				ExpansionContextType.Timestamp,
				ExpansionContextType.Date,
				ExpansionContextType.TypedValue,
			};

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.String;

		/// <inheritdoc />
		protected override PlaceholderLevelType[] SupportedTypes
			=> new PlaceholderLevelType[]
			{
				PlaceholderLevelType.StringParameter,
			};

		/// <inheritdoc />
		public override ExpandedLevel Expand ( IExpansionContext context, ObjVerExReadCache cache )
		{
			// Unescape whitespace (_ stands for a space, \_ for an underscore).
			var fixedFormat = new Regex ( @"(?:\\?)_" ).Replace ( this.Parameter, match  =>
				match.Value == @"\_" ? @"_" : @" "
			);

			// If the configured formatter rejects the format string, the output falls back to the
			// default formatter with no format, so the template still expands and the failure is
			// reported as an issue rather than thrown.
			var output = new TextContext();
		    List<PlaceholderExpansionIssue> issues = null;

            // Format
            var replacer = this.Settings.Formatter ?? new PlaceholderFormatter();

		    {
		        try
		        {
		            // Only FormatException is caught here; any other exception from the formatter
		            // propagates to the caller.
		            output.Add(replacer.Format(context, fixedFormat));
		        }
		        catch (System.FormatException fex)
		        {
		            // A fresh default formatter is used for the fallback so a misbehaving
		            // configured formatter is not called a second time.
		            var tempReplacer = new PlaceholderFormatter();
		            output.Add(tempReplacer.Format(context, null));
		            // The list is created lazily so a successful format passes null issues.
		            issues = issues ?? new List<PlaceholderExpansionIssue>();
		            issues.Add(new PlaceholderExpansionIssue(this.Level, fex.Message));
		        }
		    }

            return new ExpandedLevel(this.Level, context, output, null, issues);
        }

		/// <inheritdoc />
		public override IEnumerable <ClientPlaceholderCommand> GetClientDefinitions ( string commandName, string displayName )
		{
			// Every definition from the base keeps its other settings; only the option constructor
			// is switched so the client offers placeholders as options.
			foreach ( var clientDefinition in base.GetClientDefinitions( commandName, displayName ) )
			{
				// Change the option constructor.
				clientDefinition.OptionConstructor = ClientPlaceholderOptionConstructor.UserString;

				yield return clientDefinition;
			}
		}
	}
}
