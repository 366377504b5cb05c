using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using SolviVio.Configuration;
using CyviRel.ExternalConnectors.SmartMigration.Properties;

namespace CyviRel.ExternalConnectors.SmartMigration.Configuration
{
	/// <summary>
	/// Configures the operation of the Smart Migration application
	/// </summary>
	[Serializable, DataContract, JsonConfEditor(UseNonPublicMembers = true)]
	public class SmartMigrationMultiConfiguration : IBatchConfiguration, IIntelligenceComponentConfiguration, IInstanceConfiguration
	{
		/// <summary>
		/// Default approximate batch size.
		/// </summary>
		public const int DefaultBatchSize = 20;

		/// <summary>
		/// Specifies whether user configuration is enabled (TRUE) or not (FALSE).
		/// </summary>
		[DataMember(Name = "enabled", IsRequired = false), JsonConfEditor(Label = "Enabled", DefaultValue = false),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public bool Enabled { get; set; } = false;

		/// <summary>
		/// Whether to run the application again or not after the existing files are converted. Set this to
		/// 'Monitor for new items' to have the program continuously monitor for new items until the service is stopped.
		/// </summary>
		[DataMember(Name = "executionMode"),
		 JsonConfEditor(
			Label = "Processing Mode",
			HelpText = "Specifies what the application does after all current files have been processed.\r\nStop after analysis is complete: You must start each processing round manually.\r\nMonitor for new items after analysis is complete: The application starts a new processing round automatically if new or modified objects are available.",
			DefaultValue = ExecutionModeType.PauseAfterAnalyzingCurrentBatch),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public ExecutionModeType ExecutionMode { get; set; }

		/// <summary>
		/// Interval to check for changes in the external Content Server (hours).
		/// </summary>
		[DataMember(Name = "changeCheckIntervalInHours"),
		 JsonConfEditor(
			Label = "Interval to Check for Changes (Hours)",
			HelpText = "Specify the number of hours after which Smart Migration will check for changes.",
			DefaultValue = 22,
			IsRequired = false,
			ShowWhen = ".parent._children{.key == 'executionMode' && .value == 'RunIndefinitely'}"),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public uint ChangeCheckIntervalInHours { get; set; } = 22u;

		/// <summary>
		/// Interval to re-process the entire External Content Server repository (hours).
		/// </summary>
		[DataMember(Name = "fullReEvaluationIntervalInHours"),
		 JsonConfEditor(
			Label = "Interval to Reprocess the Entire Repository (Hours)",
			HelpText = "Specify the number of hours after which Smart Migration will reprocess the entire repository.",
			DefaultValue = 300,
			IsRequired = false,
			ShowWhen = ".parent._children{.key == 'executionMode' && .value == 'RunIndefinitely'}"),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public uint FullReEvaluationIntervalInHours { get; set; } = 300u;

		/// <summary>
		/// Report settings
		/// </summary>
		[DataMember(Name = "reportConfiguration"),
		 JsonConfEditor(
			Label = "Report Settings",
			HelpText = "Specify how the report should run."),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public ReportCriteria ReportCriteria { get; set; } = new ReportCriteria();

		/// <summary>
		/// Represents the last time modification was made to <see cref="MigrationConfiguration"/>.
		/// This is used by the migration process to see if metadata was changed since the last time the configuration
		/// was checked and only run analysis again if it was.
		/// </summary>
		public DateTime AnalysisCriteriaLastModified { get; set; } = DateTime.Now;

		/// <inheritdoc />
		[DataMember(Name = "migrationConfiguration"),
		 JsonConfEditor(Label = "Migration Settings"),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public MigrationConfiguration MigrationConfiguration { get; set; } = new MigrationConfiguration();

		/// <summary>
		/// User friendly configuration configuration name
		/// identifier (not used by application except for VAF Admin UI)
		/// </summary>
		[DataMember(Name = "displayName", IsRequired = false)]
        [TextEditor(Label = "Display Name", DefaultValue = "Display name",
			MaxLength = 100, HelpText = "An informative display name for this configuration instance. It will be displayed in the list of configured instances.",
			IsRequired = true)]
		
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public string DisplayName { get; set; } = "<New Configuration>";

		/// <summary>
		/// Description of the run type
		/// </summary>
		[DataMember(Name = "description", IsRequired = false)]
		[MultilineTextEditor(Label = "Description", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'Custom' }",
			MaxRowHeight = 5, DefaultValue = "")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public string Description { get; set; } = "";

		/// <summary>
		/// Set true if diagonostic logging is to be enabled
		/// </summary>
		[DataMember(Name = "enableDiagnosticLogging", IsRequired = false),
		 JsonConfEditor(Label = "Enable Diagnostics Logging", DefaultValue = true, Hidden = true,
			HelpText = "If enabled, diagnostics messages are logged to a local file."),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public bool EnableDiagnosticLogging { get; set; } = true;

		/// <summary>
		/// Is metadata required when moving files between classes
		/// </summary>
		[DataMember(Name = "allowIncompleteMetadata", IsRequired = false),
		 JsonConfEditor(Label = "Allow Incomplete Metadata", DefaultValue = false,
			HelpText = "If this is set to Yes, the service can change the object's class even when this causes the metadata to have empty values for required properties. Normally, metadata changes cannot be saved if properties that are required do not have a value. If the service causes an object to have these empty values, a user must enter the values the next time they edit the object metadata."),
		 Feature("f52888_RequiredProperties_VaultApps"),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public bool AllowIncompleteMetadata { get; set; } = false;

		/// <summary>
		/// Batch size
		/// </summary>
		[DataMember(IsRequired = false),
		 JsonConfEditor(Label = "Approximate Batch Size", Hidden = true,
			HelpText = "This setting defines the approximate number of objects processed in a batch.\r\nThe smallest specific batch size is established by the implementation technology and is around 20 items.",
			DefaultValue = DefaultBatchSize),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public int BatchSize { get; set; } = DefaultBatchSize;

		/// <summary>
		/// The alias name of the configuration.
		/// </summary>
		[DataMember(Name = "alias", IsRequired = false),
		 TextEditor(Label = "Alias Name", DefaultValue = "", Hidden = true),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public string Alias { get; set; } = "";

		/// <summary>
		/// Determines whether to track file sizes during migration.
		/// </summary>
		[DataMember(Name = "trackFileSize", IsRequired = false),
		 JsonConfEditor(Label = "Track File Size", DefaultValue = true, Hidden = true),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public bool TrackFileSize { get; set; } = true;

        /// <inheritdoc/>
        public ITargetConfiguration TargetConfiguration => MigrationConfiguration;

        /// <inheritdoc/>
        public HashSet<string> RequiredVaultApps => GenerateRequiredVaultApps();

        /// <summary>
        /// Returns the default configuration, which is embedded in the assembly resources as bytes.
        /// </summary>
        internal static string GetDefaultConfiguration()
		{
			// The resource is stored as raw bytes and not as a string, so it has to be decoded
			// before it can be used as configuration text.
			var defaultConfigurationResource = Resources.migration_default_config;

			// Decoded as UTF-8. If the resource was saved with a byte order mark, that mark stays
			// as the first character of the returned string.
			return System.Text.Encoding.UTF8.GetString(defaultConfigurationResource);
		}

		/// <summary>
		/// Is multi configuration equivalent with this one
		/// </summary>
		/// <param name="compareTo">configuration to compare against</param>
		/// <returns>true/false</returns>
		public bool IsEquivalent(SmartMigrationMultiConfiguration compareTo)
		{
			// A null configuration never counts as equivalent, so any comparison against a missing
			// configuration is treated as a change.
			if (compareTo == null)
				return false;

			// Repository IDs.
			if (MigrationConfiguration.ExternalRepository.RepositoryConnectionId !=
				compareTo.MigrationConfiguration.ExternalRepository.RepositoryConnectionId)
				return false;


			// Scan rate
			if (FullReEvaluationIntervalInHours != compareTo.FullReEvaluationIntervalInHours ||
				ChangeCheckIntervalInHours != compareTo.ChangeCheckIntervalInHours)
				return false;

			// Report
			if (!ReportCriteria.IsEquivalent(compareTo.ReportCriteria))
				return false;

			// Only the fields checked here count toward equivalence. Enabled, ExecutionMode,
			// DisplayName, Description, BatchSize, logging, TrackFileSize and
			// AllowIncompleteMetadata can all differ while this still returns true.
			return MigrationConfiguration.IsEquivalent(compareTo.MigrationConfiguration);
		}

		/// <summary>
		/// Check if configuration is "complete". I.e. whether we have all settings set and should try
		/// to run the configuration or do we just have a default configuration in place.
		/// </summary>
		/// <param name="applicationContext">a vault connection for resolving ids</param>
		/// <returns>TRUE if configuration is complete, otherwise FALSE</returns>
		public bool ConfigurationComplete(IApplicationContext applicationContext)
		{
			// The cheap field checks come before the vault app lookup, which queries the server.
			// Because && short-circuits, a disabled or partly filled configuration never reaches
			// that lookup.
			return Enabled &&
				!ReportCriteria.ReportClass.IsEmpty &&
				!string.IsNullOrEmpty(MigrationConfiguration.ExternalRepository.RepositoryConnectionId) &&
				ValidateVaultAppInstallation(applicationContext, out _);
		}

		/// <inheritdoc />
		public bool ValidateVaultAppInstallation(IApplicationContext applicationContext, out string missingVaultApp)
		{
			// A new set is built on every call, so removing matches from it below does not change
			// anything kept by the configuration.
			var vaultAppsRequired = GenerateRequiredVaultApps();
			// The out value is empty whenever nothing is missing, including the early return
			// below.
			missingVaultApp = "";
			// When no metadata extraction apps are required, the installed extensions are never
			// queried.
			if (vaultAppsRequired.Count == 0)
				return true;

			// Only extensions registered for IMetadataExtractorComponent count as installed. An
			// app installed under a different component name will still be reported as missing.
			foreach (var vaultApp in applicationContext.ServerAccess.ApplicationExtensions.GetApplicationExtensionInfos("IMetadataExtractorComponent"))
			{
				// Aliases are matched with the set's default comparer, which is case-sensitive
				// ordinal comparison. Removing an alias that is not in the set does nothing.
				vaultAppsRequired.Remove(vaultApp.ExtensionInfo.Alias);
			}

			// Only one missing app is reported, even when several are missing. Which one comes
			// first depends on HashSet enumeration order, which is not guaranteed.
			if (vaultAppsRequired.Count > 0)
				missingVaultApp = vaultAppsRequired.First();
			// True only when every required alias was matched by an installed extension.
			return vaultAppsRequired.Count == 0;

		}

		/// <summary>
		/// Generates a list of Vault Apps that are required for this configuration to work
		/// </summary>
		/// <returns></returns>
		private HashSet<string> GenerateRequiredVaultApps()
		{
			// A HashSet is used so that an app named in several scenarios is only required once.
			var vaultAppsRequired = new HashSet<string>();
			
			// The result depends on which extraction mode is selected; the scenario lists for the
			// mode that is not selected are ignored.
			var intelligenceServices = MigrationConfiguration.IntelligenceServicesConfiguration;

			// Any other ExtractMetadataScenario value adds nothing, so it requires no vault apps.
			switch (intelligenceServices.VaultAppOrProperty)
			{
				// In property mode, every vault app from every property selection entry is
				// required.
				case ExtractMetadataScenario.Property:
					// This throws if PropertySelectionScenario or any entry's VaultApps is null.
					vaultAppsRequired.UnionWith(intelligenceServices.PropertySelectionScenario.SelectMany(x => x.VaultApps.Select(y => y.VaultAppName)));
					break;

				// In vault app mode, each scenario entry names one required app directly.
				case ExtractMetadataScenario.VaultApplication:
					// This throws if VaultAppScenario is null.
					vaultAppsRequired.UnionWith(intelligenceServices.VaultAppScenario.Select(x => x.VaultAppName));
					break;
			}

			// An empty set means no extraction apps are required, and ValidateVaultAppInstallation
			// then returns true at once.
			return vaultAppsRequired;
		}
	}
}
