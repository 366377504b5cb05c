using SolviVio.Configuration.AdminConfigurations;
using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.Domain;
using MFilesAPI;
using SolviVio.Configuration;
using Newtonsoft.Json;
using SolviVio.Common;

namespace SolviVio.AdminConfigurations
{
	/// <summary>
	/// A configuration node containing simple JSON content.
	/// </summary>
	/// <typeparam name="TConfig">The type of the JSON configuration object to store.</typeparam>
	public class ConfigurationNode<TConfig>
		: DashboardNode
		where TConfig : class, new()
	{
		/// <summary>
		/// Notification that the configuration has changed.
		/// </summary>
		/// <param name="oldConfig">The old configuration.</param>
		/// <param name="newConfig">The new configuration.</param>
		public delegate void ChangedEventHandler
		(
			TConfig oldConfig,
			TConfig newConfig
		);

		/// <summary>
		/// Validator used to validate the metadata structure.
		/// </summary>
		private IMetadataStructureValidator MetadataStructureValidator;

		/// <summary>
		/// The configuration storage.
		/// </summary>
		private IConfigurationStorage ConfigurationStorage;

		/// <summary>
		/// The event fired when configuration changes.
		/// </summary>
		public event ChangedEventHandler Changed;

		/// <summary>
		/// The last stored configuration JSON value. Null if not yet loaded.
		/// </summary>
		private string storedConfigurationJson;

		/// <summary>
		/// The current configuration.
		/// </summary>
		[Obsolete]
		public Tuple<TConfig, ValidationResultForValidation> CurrentConfigurationAndValidation
		{
			get
			{
				return new Tuple<TConfig, ValidationResultForValidation>
				(
					this.CurrentConfiguration,
					this.CurrentValidationResults
				);
			}
		}

		/// <summary>
		/// The current configuration.
		/// </summary>
		public TConfig CurrentConfiguration { get; private set; }

		/// <summary>
		/// The current validation result.
		/// </summary>
		public ValidationResultForValidation CurrentValidationResults { get; private set; }

		/// <summary>
		/// The source of the configuration.
		/// </summary>
		public NamedValueKeySource ConfigSource { get; private set; }

		/// <summary>
		/// Validator to use.
		/// </summary>
		public Func<TConfig, IEnumerable<ValidationFinding>> Validator { get; set; }


		/// <summary>
		/// Public constructor.
		/// </summary>
		/// <param name="vaultApplication">The vault application to attach to.</param>
		/// <param name="name">The name of the configuration node.</param>
		/// <param name="configSource">The configuration source.</param>
		/// <param name="subNodes">Sub nodes.</param>
		/// <param name="dashboardGenerator">The dashboard generator.</param>
		/// <param name="defaultConfig">The configuration to store if none is stored yet.</param>
		public ConfigurationNode
		(
			VaultApplicationBase vaultApplication,
			string name,
			NamedValueKeySource configSource,
			IEnumerable<IConfigurationDomainNode> subNodes = null,
			Func<string> dashboardGenerator = null,
			TConfig defaultConfig = null
		) : this
		(
			name,
			configSource,
			vaultApplication.PermanentVault,
			vaultApplication.MetadataStructureValidator,
			vaultApplication.ConfigurationStorage,
			subNodes,
			dashboardGenerator,
			defaultConfig
		)
		{
		}


		/// <summary>
		/// Private constructor.
		/// </summary>
		/// <param name="name">The name of the configuration node.</param>
		/// <param name="configSource">The configuration source.</param>
		/// <param name="vault">The vault.</param>
		/// <param name="metadataStructureValidator">The metadata structure validator.</param>
		/// <param name="configurationStorage">The configuration storage.</param>
		/// <param name="subNodes">Sub nodes.</param>
		/// <param name="dashboardGenerator">The dashboard generator.</param>
		/// <param name="defaultConfig">The configuration to store if none is stored yet.</param>
		private ConfigurationNode
		(
			string name,
			NamedValueKeySource configSource,
			MFilesAPI.Vault vault,
			IMetadataStructureValidator metadataStructureValidator,
			IConfigurationStorage configurationStorage,
			IEnumerable<IConfigurationDomainNode> subNodes = null,
			Func<string> dashboardGenerator = null,
			TConfig defaultConfig = null
		) : base
		(
			name,
			subNodes,
			dashboardGenerator
		)
		{
			// Store the configuration source.
			this.ConfigSource = configSource;

			// Set some variables.
			this.MetadataStructureValidator = metadataStructureValidator;
			// This must be set before the stored value is read, because the else branch below
			// deserializes through ConfigurationStorage.
			this.ConfigurationStorage = configurationStorage;

			// Admin configurations must not be stored in the system admin configuration storage.
			if (this.ConfigSource.Type == MFNamedValueType.MFSystemAdminConfiguration)
				throw new System.Exception("Admin Configurations cannot be saved into System Admin Configuration Storage.");

			// Save the validator.
			this.Validator = T => Enumerable.Empty<ValidationFinding>();

			// Get the configuration.
			this.storedConfigurationJson = this.ConfigSource.ReadValue(vault);

			// If the configuration is blank then set it to a new object.
			TConfig config;
			// Whitespace counts as missing. The default is then written back at once, so the vault
			// always holds a value after construction.
			if (string.IsNullOrWhiteSpace(this.storedConfigurationJson))
			{
				// Get the configuration.
				config = defaultConfig ?? new TConfig();

				// Store the JSON.
				this.storedConfigurationJson = JsonConvert.SerializeObject(config, Formatting.Indented);
				// This saves the serialized default and not defaultConfig itself, so
				// storedConfigurationJson and the vault hold the same text.
				this.ConfigSource.SaveValue(vault, this.storedConfigurationJson);
			}
			else
			{
				// Get the result as an interpreted object.
				config = ConfigurationStorage.Deserialize<TConfig>(this.storedConfigurationJson);
			}

			// Validate the configuration and update the "current" object.
			this.ValidateAndUpdateConfiguration(vault, config);
		}

		/// <summary>
		/// Runs the default validation.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="configuration">The configuration.</param>
		/// <returns>The validation result.</returns>
		public ValidationResultForValidation RunDefaultValidation
		(
			Vault vault,
			TConfig configuration
		)
		{
			// Create the result.
			var result = new ValidationResultForValidation();

			// Validate using the standard mechanisms.
			this.MetadataStructureValidator.ValidateItem(
				vault, configuration.GetType().FullName, configuration, result,
				containingAssemblies: null);

			// Return our validation findings.
			return result;
		}

		/// <summary>
		/// Get the supported capabilities.
		/// </summary>
		/// <returns>The supported capabilities.</returns>

		public override ConfigurationDomain.Capabilities GetCapabilities()
		{
			// Dashboard and subnode capabilities from the base class are kept, and the three JSON
			// capabilities are always added.
			return
				base.GetCapabilities()
				| ConfigurationDomain.Capabilities.HasJSONConfiguration
				| ConfigurationDomain.Capabilities.HasJSONConfigurationSchema
				| ConfigurationDomain.Capabilities.HasJSONConfigurationValidation;
		}

		/// <summary>
		/// Get the configuration for the domain node.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <returns>The configuration object.</returns>

		public override string GetConfiguration(IConfigurationRequestContext context)
		{
			// Return the JSON.
			return this.storedConfigurationJson;
		}

		/// <summary>
		/// Save the configuration of the domain node.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <param name="configuration">The new configuration for the domain node.</param>
		public override void SaveConfiguration(
			IConfigurationRequestContext context,
			string configuration,
			ClientOperations clientOps)
		{
			// Get the old and new configurations.
			var oldConfig = CurrentConfiguration;
			// A save that does not deserialize throws here, before Changed fires or anything is
			// stored.
			var newConfig = ConfigurationStorage.Deserialize<TConfig>(configuration);

			// Notification.
			this.Changed?.Invoke(oldConfig, newConfig);

			// Save the content.
			this.ConfigSource.SaveValue(context.Vault, configuration);
			// Handlers on Changed run before the value is saved. If a handler throws, nothing is
			// saved and CurrentConfiguration stays the same.
			this.storedConfigurationJson = configuration;

			// Re-validate.
			ValidateAndUpdateConfiguration(context.Vault, newConfig);
		}

		/// <summary>
		/// Returns the schema of the configuration of the domain node.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <returns>The schema of the configuration or null if the node does not support configuration.</returns>
		public override Schema GetConfigurationSchema(
			IConfigurationRequestContext context)
		{
			// The schema is built from TConfig on every request, so it always follows the type and
			// not the stored JSON.
			return new SchemaGenerator().GenerateSchema(typeof(TConfig));
		}

		/// <summary>
		/// Validate the configuration of the domain node.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <param name="configuration">The configuration to validate.</param>
		/// <returns>List of validation findings.</returns>
		public override IEnumerable<ValidationFinding> Validate(
			IConfigurationRequestContext context,
			string configuration)
		{
			// Any failure, including bad JSON or an exception from the Validator delegate, becomes
			// a single error finding rather than a thrown exception.
			try
			{
				// If the configuration is null then get the default.
				if (null == configuration)
					configuration = storedConfigurationJson;

				// Get the configuration.
				var config = ConfigurationStorage.Deserialize<TConfig>(configuration);

				// Validate using the standard mechanisms.
				var results =
					RunDefaultValidation(context.Vault, config)
					.GetAsValidationFindings(true);

				// Get the results from the validator.
				var otherResults = Validator(config);

				// Return all the validation results from the validator.
				return results.Concat(otherResults).ToArray();
			}
			catch (Exception e)
			{
				// Create the finding.
				var finding = new ValidationFinding
				(
					ValidationFindingType.Error,
					"Configuration",
					e.Message + "\n\n" + e.StackTrace
				);

				// Return just this.
				return new[] { finding };
			}
		}

		/// <summary>
		/// Validates and updates the configuration.
		/// </summary>
		/// <param name="vault">The vault to work with.</param>
		/// <param name="configuration">The configuration.</param>
		private void ValidateAndUpdateConfiguration
		(
			MFilesAPI.Vault vault,
			TConfig configuration
		)
		{
			// Store the configuration.
			this.CurrentConfiguration = configuration;

			// Create a new validation results object.
			this.CurrentValidationResults = new ValidationResultForValidation();

			// Perform the default validation.
			this.MetadataStructureValidator.ValidateItem(
				vault,
				CurrentConfiguration.GetType().FullName,
				CurrentConfiguration,
				CurrentValidationResults,
				containingAssemblies: null);
		}
	}
}
