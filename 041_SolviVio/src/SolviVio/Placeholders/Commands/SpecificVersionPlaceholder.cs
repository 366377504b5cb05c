/*
 * Re-points every object in the context to one version number taken from the placeholder
 * parameter, loads the new versions as a batch, and keeps only those that loaded, caching each so
 * later reads can reuse it.
 */
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Outputs the specific version of any object in the context.
	/// </summary>
	public class SpecificVersionPlaceholder : PlaceholderCommandHandler
	{
		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Objects;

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
				PlaceholderLevelType.Parameter,
			};

		/// <inheritdoc />
		public override ExpandedLevel Expand( IExpansionContext context, ObjVerExReadCache cache )
		{
			ObjectContext output = new ObjectContext();
			// The parameter must parse as an integer, or int.Parse throws; "3" selects version 3
			// of every object.
			int dt = int.Parse( this.Parameter );
			List<ObjVerEx> newContext = new List<ObjVerEx>();
			foreach ( ObjVerEx objVerEx in ( context as ObjectContext ) )
			{
				newContext.Add( new ObjVerEx( this.Vault, objVerEx.Type, objVerEx.ID, dt ) );
			}
			// All versions are loaded in one call before the loop checks each one's IsLoaded.
			ObjVerEx.EnsureAllLoaded( newContext, true );
			foreach ( ObjVerEx objVerEx in newContext )
			{
				// Versions that failed to load are dropped, so the output can be shorter than the
				// input.
				if ( objVerEx.IsLoaded )
				{
					cache.Cache( objVerEx );
					output.Add( objVerEx );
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
