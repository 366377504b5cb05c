using System;
using System.Collections.Generic;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Returns how many days since the variable.
	/// </summary>
	public class DaysAgoPlaceholder : PlaceholderCommandHandler
	{
		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Integer;

		/// <inheritdoc />
		public override
			#region Accepted context types
			ExpansionContextType[] AcceptsContextTypes =>
			new[]
			{
				ExpansionContextType.Date,
				ExpansionContextType.TypedValue,
			};
		#endregion Accepted context types

		/// <inheritdoc />
		protected override PlaceholderLevelType[] SupportedTypes
			=> new PlaceholderLevelType[]
			{
				PlaceholderLevelType.Command,
			};


		/// <inheritdoc />
		public override ExpandedLevel Expand( IExpansionContext context, ObjVerExReadCache cache )
		{
			var output = new IntegerContext();

			// Ignore "time" - only return an integer.
			foreach ( TypedValue typedValue in context as TypedValueContext )
			{
				// Timestamp values are read as well as dates.
				DateTime dateTime;
				// Timestamps are converted to local time so they compare against the local
				// DateTime.Today.
				if ( typedValue.DataType == MFDataType.MFDatatypeTimestamp )
					dateTime = typedValue.GetValueAsTimestamp().ToDateTime( DateTimeKind.Local );
				else
					dateTime = (DateTime) typedValue.Value;
				// Whole days are truncated toward zero; for example, a value from yesterday noon
				// gives 1.5 days and yields 1, while a future date gives a negative number.
				output.Add( (int) ( DateTime.Today - dateTime ).TotalDays );
			}

			// Return the date.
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

	/// <summary>
	/// Returns how many days until the property.
	/// </summary>
	public class DaysUntilPlaceholder : PlaceholderCommandHandler
	{
		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Integer;

		/// <inheritdoc />
		public override
			#region Accepted context types
			ExpansionContextType[] AcceptsContextTypes =>
			new[]
			{
				ExpansionContextType.Date,
				ExpansionContextType.TypedValue,
			};
		#endregion Accepted context types

		/// <inheritdoc />
		protected override PlaceholderLevelType[] SupportedTypes
			=> new PlaceholderLevelType[]
			{
				PlaceholderLevelType.Command,
			};

		/// <inheritdoc />
		public override ExpandedLevel Expand( IExpansionContext context, ObjVerExReadCache cache )
		{
			var output = new IntegerContext();

			// Ignore "time" - only return an integer.
			foreach ( TypedValue typedValue in context as TypedValueContext )
			{
				// Timestamp values are read as well as dates.
				DateTime dateTime;
				if ( typedValue.DataType == MFDataType.MFDatatypeTimestamp )
					dateTime = typedValue.GetValueAsTimestamp().ToDateTime( DateTimeKind.Local );
				else
					dateTime = (DateTime) typedValue.Value;
				// Mirrors the days-ago calculation with the sign reversed; a date three days ahead
				// gives 3, a past one a negative value.
				output.Add( (int) (dateTime - DateTime.Today).TotalDays );
			}

			// Return the date.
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
