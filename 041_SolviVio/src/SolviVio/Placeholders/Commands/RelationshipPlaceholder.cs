using System;
using System.Collections.Generic;
using SolviVio.Core;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Issues;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Outputs the objects related to the objects in the context.
	/// </summary>
	public class RelationshipPlaceholder
		: PlaceholderCommandHandler, IClonablePlaceholderCommandHandler
	{
		/// <summary>
		/// The class to be filtered (or null if no classes).
		/// </summary>
		public Type FilterType { get; private set; } = null;

		/// <summary>
		/// The filtered type (if specified).
		/// </summary>
		public MFIdentifier Filter { get; private set; } = new MFIdentifier();

		/// <summary>
		/// The object type (if specified in the filter).
		/// </summary>
		public ObjType ObjType { get; private set; } = null;

		/// <summary>
		/// The object class (if specified in the filter).
		/// </summary>
		public ObjectClass Class { get; private set; } = null;

		/// <summary>
		/// The mode specified.
		/// </summary>
		public MFRelationshipsMode Mode { get; private set; } = MFRelationshipsMode.MFRelationshipsModeAll;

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
			=> this.FilterType == null
				? new PlaceholderLevelType[] { PlaceholderLevelType.Command }
				: new PlaceholderLevelType[] { PlaceholderLevelType.Parameter, PlaceholderLevelType.StringParameter };

		/// <summary>
		/// Creates a provider for the placeholder to define a filter.
		/// </summary>
		/// <param name="command"></param>
		/// <param name="displayName"></param>
		/// <param name="mode"></param>
		/// <param name="filterType"></param>
		/// <returns></returns>
		public static IPlaceholderCommandProvider GetProvider
			( 
				string command, 
				string displayName = null, 
				MFRelationshipsMode mode = MFRelationshipsMode.MFRelationshipsModeAll, 
				Type filterType = null 
			)
		{
			// One template instance is built here and handed to the cloning provider, which relies
			// on Clone to make a handler per use.
			var instance = new RelationshipPlaceholder(mode, filterType );
			return new CloningCommandHandlerProvider( command, displayName, instance );
		}

		/// <summary>
		/// Creates a relationship placeholder.
		/// </summary>
		/// <param name="mode"></param>
		/// <param name="filterType"></param>
		public RelationshipPlaceholder
			(
				MFRelationshipsMode mode = MFRelationshipsMode.MFRelationshipsModeAll,
				Type filterType = null
			)
		{
			// FilterType decides the level type: null means a bare command, otherwise a parameter
			// naming a class or object type is expected.
			this.Mode = mode;
			this.FilterType = filterType;
		}

		/// <summary>
		/// Expands to the related objects of the objects in the context.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="cache"></param>
		/// <returns></returns>
		public override ExpandedLevel Expand ( IExpansionContext context, ObjVerExReadCache cache )
		{
			// When a filter failed to resolve, or the user cannot see the filtered class or object
			// type, the result is an empty context rather than unfiltered relationships.
			ObjectContext output = new ObjectContext();
			if
			(
				(
					this.FilterType != null
				&&  this.Filter.Resolved == false
				)
			||  (
					this.Class != null
				&&	this.ClassVisibleToUser( this.Class ) == false
				)
			||	(
					this.ObjType != null
				&&  this.ObjTypeVisibleToUser( this.ObjType ) == false
				)
			)
			{
				return new ExpandedLevel
				(
					level: this.Level,
					inputContext: context,
					outputContext: ExpansionContext.None
				);
			}

			// Collect the related objects that match the filter.
			foreach (ObjVerEx source in context as ObjectContext)
			{
				// Related objects are resolved through the cache in the user's session, so
				// repeated sources reuse loaded versions.
				foreach (var rel in cache.Resolve(source.Relationships(this.Mode), this.Settings.UserSession, true))
				{
					// With no filter type every related object passes; otherwise it must match the
					// resolved class ID or the resolved object type.
					if 
					( 
						this.FilterType == null
					|| (
							this.Class != null 
						&&	rel.Info.Class == this.Class.ID
					   )
					|| (
							this.ObjType != null 
						&& rel.IsType(this.ObjType.ID)
					   )
					)
					{
						// Duplicates are kept: an object related to two sources appears twice.
						output.Add(rel);
					}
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
		public override IEnumerable<MFIdentifier> GetResolvedStructureReferences( )
		{
			// Only a resolved filter is reported as a structure reference; the default unresolved
			// identifier is skipped.
			if ( this.Filter != null && this.Filter.IsResolved )
				yield return this.Filter;
		}

		/// <inheritdoc />
		public PlaceholderCommandHandler Clone()
		{
			// Only mode and filter type are copied; the clone resolves its own filter when
			// initialized.
			return new RelationshipPlaceholder( this.Mode, this.FilterType );
		}

		/// <inheritdoc />
		protected override List<PlaceholderTemplateIssue> Initialize()
		{
			var issues = new List<PlaceholderTemplateIssue>();
			// Command-level use has no parameter, so no filter is resolved and no issues arise.
			if ( this.Level.LevelType != PlaceholderLevelType.Command )
			{
				this.Filter = new MFIdentifier( this.Parameter );

				// Without a vault the filter stays unresolved and is reported as an issue below.
				if ( this.Vault != null )
					this.Filter.Resolve( this.Vault, this.FilterType, false );

				if ( this.Filter.Resolved == false )
				{
					// Any filter type other than ObjectClass is reported as an unresolved object
					// type.
					if ( this.FilterType == typeof( ObjectClass ) )
						issues.Add( new UnresolvedClassIssue( this.Level, this.Parameter ) );
					else
						issues.Add( new UnresolvedObjTypeIssue( this.Level, this.Parameter ) );
				}
				else
				{
					if ( this.FilterType == typeof( ObjectClass ) )
					{
						// Class and ObjType are read from the vault only after resolution
						// succeeds, so Expand sees them null otherwise.
						this.Class = this.Vault.ClassOperations.GetObjectClass( this.Filter.ID );
					}
					else
					{
						this.ObjType = this.Vault.ObjectTypeOperations.GetObjectType( this.Filter.ID );
					}
				}
				// A value list resolves as an object type but holds no real objects, so it is
				// flagged.
				if (
						this.ObjType != null
					&&  this.ObjType.RealObjectType == false
				   )
				{
					issues.Add( new ValueListsNotSupportedIssue( this.Level ) );
				}
			}

			return issues;
		}

		/// <inheritdoc />
		public override IEnumerable<ClientPlaceholderCommand> GetClientDefinitions( string commandName, string displayName )
		{
			foreach ( var clientDefinition in base.GetClientDefinitions( commandName, displayName ) )
			{
				// Object-type filters offer only real object types in the client, matching the
				// value-list check in Initialize.
				if ( this.FilterType == typeof( ObjType ) )
				{
					clientDefinition.StructureType = MFMetadataStructureItem.MFMetadataStructureItemObjectType;
					clientDefinition.OptionConstructor = ClientPlaceholderOptionConstructor.ObjTypes;
					clientDefinition.LabelFormat = ClientPlaceholderCommand.Formats.ParamOnly;
					clientDefinition.RealObjectsOnly = true;
				}
				else if ( this.FilterType == typeof( ObjectClass ) )
				{
					clientDefinition.StructureType = MFMetadataStructureItem.MFMetadataStructureItemClass;
					clientDefinition.OptionConstructor = ClientPlaceholderOptionConstructor.ObjClasses;
					clientDefinition.LabelFormat = ClientPlaceholderCommand.Formats.ParamOnly;
				}
				yield return clientDefinition;
			}
		}
	}
}
