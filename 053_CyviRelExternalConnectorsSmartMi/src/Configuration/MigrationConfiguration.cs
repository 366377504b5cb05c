using System;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.BatchProcessor.Helpers;
using SolviVio.Configuration;

namespace CyviRel.ExternalConnectors.SmartMigration.Configuration
{
	/// <summary>
	/// Configures the operation of the Smart Migration
	/// </summary>
	[Serializable, DataContract, JsonConfEditor()]
	public class MigrationConfiguration : ITargetConfiguration
	{
		/// <inheritdoc />
		[DataMember(Name = "intelligenceServicesConfiguration"),
		 JsonConfEditor(Label = "Intelligence Services Settings"),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public ExtractMetadataScenarioConfiguration IntelligenceServicesConfiguration { get; set; } =
			new ExtractMetadataScenarioConfiguration();

		/// <summary>
		/// Type of files that will be moved.
		/// </summary>
		[DataMember(Name = "objectType"),
		 JsonConfEditor(Label = "Type of Items to Be Migrated",
			HelpText = $"Define which types of objects are migrated from the repository.",
			DefaultValue = default(ObjectType),
			IsRequired = true),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public ObjectType ObjectType { get; set; }

		/// <summary>
		/// Whether or not the metadata for the existing items in M-Files are overwritten with what
		/// the analysis process discovered from the discovered source metadata.
		/// </summary>
		[DataMember(Name = "overwriteValues"),
		 JsonConfEditor(
			Label = "Overwrite Existing Property Values",
			DefaultValue = false,
			ShowWhen = ".parent._children{ (.key == 'objectType' && .value == 'Managed') || (.key == 'objectType' && .value == 'Both')}",
			HelpText = "This setting has an effect only on managed objects (external repository objects that have M-Files metadata). If this is set to \"Yes\", Smart Migration overwrites existing property values of objects in the vault, unless the new and existing value are identical."),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public bool OverwriteValues { get; set; }

		/// <summary>
		/// Class used for migrated objects when no class is discovered.
		/// </summary>
		[DataMember(Name = "defaultClass"),
		 JsonConfEditor(Label = "Default Class",
			DefaultValue = true,
			HelpText = "If no value is discovered, the default value that you specify here is used.",
			ShowWhen = ".parent._children{ (.key == 'objectType' && .value == 'Unmanaged') || (.key == 'objectType' && .value == 'Both')}"),
		 MFValueListItem(ValueList = MFilesAPI.MFBuiltInValueList.MFBuiltInValueListClasses, Required = false, AllowEmpty = true),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public MFIdentifier DefaultClass { get; set; } = new MFIdentifier();

		/// <summary>
		/// External repository indexing connection configuration
		/// </summary>
		[DataMember(Name = "externalRepository"),
		 JsonConfEditor(Label = "Repository Source", ChildName = "Connection"),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public SmartMigrationExternalRepositoryIndexingConfiguration ExternalRepository { get; set; } = new SmartMigrationExternalRepositoryIndexingConfiguration();

		/// <summary>
		/// Denotes what should be done to existing items in External Repository.
		/// </summary>
		[DataMember(Name = "existingItems"),
		 JsonConfEditor(Label = "Processing Mode for External Objects",
			HelpText = "Select what Smart Migration does with the external repository objects after the" 
						+ "migration." 
						+ "\r\nKeep (default): Keeps the original objects in the external repository after the migration." 
						+ "\r\nDelete: The connector delete operation is done to the objects in the external repository. The actual operation depends on the connector and its configuration settings. With the settings, you can set, for example, the delete operation to do nothing, to hide the file, or to destroy the file. Note that this step cannot be undone!" 
						+ "\r\nDestroy: The connector destroy operation is done to the objects in the external repository. Note that this step cannot be undone!",
			DefaultValue = ExistingItemHandle.Keep),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public ExistingItemHandle ExistingItems { get; set; } = ExistingItemHandle.Keep;

		/// <summary>
		/// Property for saving the source path of the Content Server object being moved.
		/// </summary>
		[DataMember(Name = "pathProperty", EmitDefaultValue = false, IsRequired = false),
		 JsonConfEditor(Label = "Property for Source Path",
			HelpText = "Specifies the property to which M-Files Smart Migration adds the source path of migrated external repository objects.", 
			ShowWhen = ".parent._children{( .key == 'setPathProperty' && .value != false )}"),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator),
		 Feature("us54510_SmartMigrationOriginalPathInfo"),
		 MFPropertyDef(Required = false, AllowEmpty = true)]
		public MFIdentifier PathProperty { get; set; } = new MFIdentifier();

		/// <summary>
		/// Add the original file path to the metadata when files are moved.
		/// </summary>
		[DataMember(Name = "setPathProperty", IsRequired = false),
		 JsonConfEditor(Label = "Add Source Path to Metadata", DefaultValue = false,
			HelpText = "If this is set to Yes, M-Files Smart Migration adds the source path of migrated external repository objects to the metadata of the corresponding M-Files objects. Remember to also specify a value for the Property for Source Path setting."),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator),
		 Feature("us54510_SmartMigrationOriginalPathInfo")]
		public bool SetPathProperty { get; set; }

		/// <summary>
		/// If true, then any files in external content that have already been moved will be skipped when the
		/// migration process runs.
		/// </summary>
		[DataMember(Name = "duplicates"),
		 JsonConfEditor(Label = "Skip Duplicates",
			HelpText = "Select what Smart Migration will do for duplicate items.",
			DefaultValue = true),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public bool SkipDuplicates { get; set; } = true;

        /// <inheritdoc />
        public List<IIndexingConfiguration> ExternalRepositories => new List<IIndexingConfiguration>()
        {
            ExternalRepository
        };

        /// <summary>
        /// Runs custom validation against the current configuration.
        /// </summary>
        /// <param name="application">The vault application.</param>
        /// <param name="operationContext">The current operation context.</param>
        /// <returns>The validation findings, if any.</returns>
        public IEnumerable<ValidationFinding> RunCustomValidation(VaultApplication application, IOperationContext operationContext)
		{
			// All findings here are collected in a list, so the validation runs eagerly rather
			// than lazily like the repository check.
			var validationFindings = new List<ValidationFinding>();
			// Zero means no object type was chosen. This is only a warning, so the configuration
			// can still be saved without it.
			if (ObjectType == 0)
				validationFindings.Add(new ValidationFinding(ValidationFindingType.Warning, "Smart Migration Configuration", "Type of Items to Be Migrated not specified."));
			


			// The path property is only checked when the source path option is on, so an unset
			// PathProperty causes no finding while the option is off.
			if (SetPathProperty)
			{
				// The property is resolved against the vault of the current transaction, which is
				// what maps the identifier to a property definition.
				var vault = operationContext.TransactionVault;
				// When SetPathProperty is on but PathProperty cannot be resolved, this may throw
				// or return null. Nothing here checks for that before DataType is read.
				var propertyDef = CyviRel.AIVaultAppFramework.Helpers.MFIdentifierHelper.ResolvePropertyDef(PathProperty, vault);
				// Only single-line and multi-line text properties are accepted, since the source
				// path is stored as text.
				if (propertyDef.DataType != MFilesAPI.MFDataType.MFDatatypeText &&
				   propertyDef.DataType != MFilesAPI.MFDataType.MFDatatypeMultiLineText)
					validationFindings.Add(new ValidationFinding(ValidationFindingType.Warning, propertyDef.Name, $"The property specified in the \"Property for Source Path\" setting must be of the data type Text or Text (multi-line)."));
			}

            // Repository findings come last, after the checks on this object, and those checks are
            // not repeated by the repository.
            validationFindings.AddRange(ExternalRepository.RunCustomValidation(application, operationContext));


            // An empty list means no findings.
            return validationFindings;
		}

		/// <summary>
		/// Checks if another migration criteria object is the same or different than this one
		/// </summary>
		/// <param name="compareTo">the object to compare against</param>
		/// <returns>true if the misgration criteria are equal</returns>
		public bool IsEquivalent(MigrationConfiguration compareTo)
		{
			// repositoryConnectionId
			// repositoryFilter
			if (ExternalRepository.RepositoryConnectionId != compareTo.ExternalRepository.RepositoryConnectionId ||
				ExternalRepository.RepositoryFilterCriteria.FilterLastModifiedDate != compareTo.ExternalRepository.RepositoryFilterCriteria.FilterLastModifiedDate)
				return false;
			
			// DefaultClass, OverwriteValues, ExistingItems, the path property settings and the
			// intelligence services settings are not compared here, so changing only those leaves
			// the two configurations equivalent.
			if ((ObjectType != compareTo.ObjectType) ||
				(SkipDuplicates != compareTo.SkipDuplicates))
				return false;

			// This throws if compareTo is null. SmartMigrationMultiConfiguration checks for null
			// before calling this, and any other caller has to do the same.
			return true;
		}

		/// <summary>
		/// Progress states for tracking existing items after transfer
		/// </summary>
		public enum ExistingItemHandle
		{
			/// <summary>
			/// Deleting existing items (this is the default behavior, but can be
			/// changed by the delete custom function.
			/// </summary>
			Delete,
			/// <summary>
			/// Destroying existing items in the Content Server repository
			/// </summary>
			Destroy,
			/// <summary>
			/// Keeping the items in place
			/// </summary>
			Keep
		}
	}
}
