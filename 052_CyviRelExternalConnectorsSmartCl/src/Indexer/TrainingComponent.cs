using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer;
using System.Threading.Tasks;
using System.Globalization;
using MFilesAPI;
using SolviVio.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using SolviVio.Configuration.AdminConfigurations;
using System.Web.UI;
using SolviVio.Configuration.JsonAdaptor;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Logging;
using System.Security.Policy;
using SolviVio.Configuration.Domain;
using System.Runtime.CompilerServices;

using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ExternalConnectors.SmartClassifier.Helpers;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer
{
	/// <summary>
	/// Component that can be trained.
	/// </summary>
	public class TrainingComponent
		: CyviRel.Extensibility.Framework.IntelligenceServices.ConfigurableIntelligenceComponent<ClassifierMultiIndexerConfiguration>,
		IDashboardDataProvider
	{
		/// <summary>
		/// VAF logger.
		/// </summary>
		private readonly ILogger logger;

		/// <summary>
		/// <see cref="Application"/> object.
		/// </summary>
		private readonly Application application;

		/// <summary>
		/// Flag to check if the grpc feature is enabled
		/// </summary>
		private readonly bool ffGrpc;

		/// <summary>
		/// App context.
		/// </summary>
		private readonly IApplicationContext applicationContext;

		/// <summary>
		/// Gets the object indexer.
		/// </summary>
		public IObjectIndexer Indexer { get; internal set; }

		/// <summary>
		/// Dashboard.
		/// </summary>
		public ClassifierIndexerServiceDashboardData DashboardData { get; }

		/// <summary>
		/// Returns true if the underlying indexer (expected to be an AutoTrainer) is a class trainer.
		/// </summary>
		public bool IsClassTrainer
		{
			get
			{
				// False when Indexer is null or is not an IAutoTrainer, so a disabled component
				// never reports itself as a class trainer.
				return this.Indexer is IAutoTrainer autoTrainer && autoTrainer.IsClassTrainer;
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="applicationContext">App context.</param>
		/// <param name="vaultApplication">VaultApplication containing this component.</param>
		/// <param name="instanceId">Id of the app instance.</param>
		/// <param name="configuration">Configuration.</param>
		public TrainingComponent(
			IApplicationContext applicationContext,
			Application vaultApplication,
			string instanceId,
			ClassifierMultiIndexerConfiguration configuration)
			: base(instanceId, configuration)
		{
			this.logger = InstanceLoggerFactory.CreateLogger<TrainingComponent>(instanceId);
			this.applicationContext = applicationContext;

			this.application = vaultApplication;

			// The flag is read once here; a later change to it only takes effect when a new
			// component is constructed.
			this.ffGrpc = this.application.FlaggedFeatures.IsEnabled(FlaggedFeatures.SmartClassifiergRPC);
			
			this.DashboardData = new ClassifierIndexerServiceDashboardData(this.applicationContext.PermanentVault, instanceId);
			// Stored training details are loaded only when the dashboard has no usable timestamp,
			// so values already held in memory are not overwritten by the stored ones.
			if (this.DashboardData.LastTrained == null || this.DashboardData.LastTrained == DateTime.MinValue)
			{
				using (var loggingContext = logger?.BeginLoggingContext($"[TrainingComponent]"))
				{
					// Get the trained model details from the NVS
					this.DashboardData.LastTrained = Utilities.GetLastTrainingTimestamp(this.applicationContext.PermanentVault, this.GetNvsNamespace(), loggingContext, instanceId);
					// All three reads use the same namespace and instance-prefixed keys that
					// GetNvsNamespace and Utilities build, so the writer must store under the same
					// names.
					this.DashboardData.LastTrainedDuration = Utilities.GetLastTrainingDuration(this.applicationContext.PermanentVault, this.GetNvsNamespace(), loggingContext, instanceId);
					this.DashboardData.ModelStatus = Utilities.GetModelStatus(this.applicationContext.PermanentVault, this.GetNvsNamespace(), loggingContext, instanceId);
				}
			}
		}

		/// <summary>
		/// Force sync the indexer if it is a background worker.
		/// </summary>
		/// <param name="instanceId">Id of the instance.</param>
		/// <param name="configuration">Configuration.</param>
		/// <returns>Async wrapper.</returns>
		public async Task SyncIndexerAsync(string instanceId, ClassifierMultiIndexerConfiguration configuration)
		{
			// A null configuration leaves the current indexer, logging and dashboard state
			// untouched.
			if (configuration == null)
			{
				return;
			}

			// Fields are copied into the existing Configuration object instead of replacing it, so
			// anything holding that object sees the new values.
			this.UpdateConfiguration(configuration);

			// Update the training interval in the dashboard data as we need it to compute the next
			// train date in the dashboard.
			this.DashboardData.RetrainIntervalInDays = configuration.RetrainIntervalInDays;


			// Update the logging config in case it's changed.
			if (configuration.LogConfig != null)
			{
				// Each instance's log targets are filtered by its own instance id so several
				// instances can share one logging configuration.
				configuration.LogConfig.DefaultTargetConfiguration.InstanceId = instanceId;
				configuration.LogConfig.DashboardTargetConfiguration.FilterString = instanceId ?? "";
			}
			// The entry for this instance is written even when LogConfig is null, which replaces
			// any earlier logging config for the instance.
			application.CurrentLoggingConfig.Configs[instanceId] = configuration.LogConfig;
			application.CurrentLoggingConfig.UpdateLogConfiguration();

			if (this.Indexer != null)
			{
				// The old trainer must be cancelled and disposed before a new one is built,
				// otherwise two trainers could run against the same dashboard data.
				if (this.Indexer is IAutoTrainer autoTrainer)
				{
					// Cancel current training tasks
					this.ResetTrainingProgress();
					// Progress is reset before cancelling, so the dashboard marks a running
					// training as interrupted rather than leaving it shown as in progress.
					autoTrainer.CancelTasks();

					// Release underlying unmanaged resources held.
					if (autoTrainer is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
			}

			if (configuration != null && configuration.Enabled)
			{
				// Recreate the indexer
				// If enabled
				bool grpc = this.ffGrpc;
				// The gRPC client is used only when the feature flag is on and the endpoint also
				// reports gRPC as available; otherwise the HTTPS-based trainer is used.
				if (grpc)
				{
					grpc = await AbstractGrpcClient.IsGrpcEnabledAsync(configuration.Endpoint, configuration.Port);
				}
				if (grpc)
				{
					// Both trainer kinds share this component's DashboardData, so status written
					// by the trainer appears on the dashboard directly.
					this.Indexer = new AutoTrainer(instanceId, configuration, this.application, this.DashboardData); //Passed the service dashboard data
				}
				else
				{
					this.Indexer = new PropertyBasedAutoTrainer(instanceId, configuration, this.application, this.DashboardData); //Passed the service dashboard data
					this.logger?.Info($"Using HTTPS client. ");
				}

				this.logger?.Info($"Sychronized background service.");
			}
			else
			{
				// Destroy if disabled
				this.Indexer = null;
			}
		}

		/// <summary>
		/// Updates the current configuration with updated properties.
		/// </summary>
		/// <param name="newConfig">New configuration.</param>
		private void UpdateConfiguration(ClassifierMultiIndexerConfiguration newConfig)
		{
			// Only these fields are copied; any other field on the new configuration, such as
			// PropertyDefId, is not carried over by this method.
			this.Configuration.Alias = newConfig.Alias;
			this.Configuration.ApiKey = newConfig.ApiKey;
			this.Configuration.ClassesToBeExcluded = newConfig.ClassesToBeExcluded;
			this.Configuration.Description = newConfig.Description;
			this.Configuration.DisplayName = newConfig.DisplayName;
			this.Configuration.Endpoint = newConfig.Endpoint;
			this.Configuration.Enabled = newConfig.Enabled;
			this.Configuration.FMeasure = newConfig.FMeasure;
			this.Configuration.HttpTimeout = newConfig.HttpTimeout;
			this.Configuration.LogConfig = newConfig.LogConfig;
			this.Configuration.Port = newConfig.Port;
			this.Configuration.PropertyData = newConfig.PropertyData;
			this.Configuration.RetrainIntervalInDays = newConfig.RetrainIntervalInDays;
			this.Configuration.ServiceProvider = newConfig.ServiceProvider;
		}

		/// <summary>
		/// Deletes the models.
		/// </summary>
		/// <returns>Async wrapper.</returns>
		public async Task DeleteModelsAsync()
		{
			// Does nothing when there is no indexer or it is not an IAutoTrainer.
			if (this.Indexer != null && this.Indexer is IAutoTrainer indexer)
				await indexer.DeleteModelAsync();
		}

		/// <summary>
		/// Custom validator that can be used to override the default validation behaviors.
		/// </summary>
		/// <param name="operationContext">Transaction connection to vault.</param>
		/// <param name="instance">The instance ID of the trainer instance which is being validated. This uniquely identifies the instance.</param>
		/// <param name="newConfiguration">The configuration which is being used for the instance of the component.</param>
		/// <returns>The validation findings.</returns>
		public IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, ClassifierMultiIndexerConfiguration newConfiguration)
		{
			// An empty list means no problems were found; when PropertyDefId is unset, no checks
			// run and the list stays empty.
			var findings = new List<ValidationFinding>();

			//if PropertyDefId has not been set this means, that the value list has not been selected and there is no point in adding
			//this property to the custom validation at this level.

			if (newConfiguration.PropertyDefId.HasValue)
			{
				var vault = operationContext.TransactionVault;
				var propertyDefId = newConfiguration.PropertyDefId.Value;

				// Get the training property.
				PropertyDef property;
				try
				{
					property = vault.PropertyDefOperations.GetPropertyDef(propertyDefId);
				}
				catch
				{
					// Validation stops here because every later check needs the property
					// definition.
					findings.Add(
						new ValidationFinding(
							ValidationFindingType.Error,
							instance,
							string.Empty,
							"Property definition",
							"Could not get property information from vault.",
							null
						)
					);
					return findings;
				}

				// The value list attached to the property must have no more than MaxNumberOfClasses items, and the property should be a single-select value list property.
				if (property.DataType != MFDataType.MFDatatypeLookup)
				{
					// The data type check reports an error but does not stop validation; the value
					// list is still read below.
					string countLabel = GetCountLabel(operationContext);

					findings.Add(
						new ValidationFinding(
							ValidationFindingType.Error,
							instance,
							property.GUID,
							"Property definition",
							"The property must be based on a single-select value list with " + countLabel + " items or less.",
							null
						)
					);
				}

				if (!property.ObjectsSearchableByThisProperty)
				{
					findings.Add(
						new ValidationFinding(
							ValidationFindingType.Error,
							instance,
							property.GUID,
							"Property definition",
							"The property must be allowed to be used as a search criterion.",
							null
						)
					);
				}

				//The list of values cannot be longer than MaxNumberOfClasses: the next extra item on the list will be a warning
				uint maxBatchSizeInItems = MaxNumberOfClasses + 1;
				// Items are read in batches of 1001, so with MaxNumberOfClasses at 2000 the limit
				// of 2001 items is reached in two calls.
				uint batchSize = 1001;

				try
				{
					using (var loggingContext = logger?.BeginLoggingContext($"[RunCustomValidation]"))
					{
						// At most MaxNumberOfClasses + 1 items are fetched; getting the extra item
						// is enough to tell that the list is too long without reading all of it.
						var vli = Utilities.GetValueListItemsInBatchingManner(vault, property.ValueList, batchSize, maxBatchSizeInItems, loggingContext);


						// For example, 2001 items returned means the list has more than 2000
						// items; this produces a warning, not an error.
						if (vli.Count >= (Int64)maxBatchSizeInItems)
						{
							string countLabel = GetCountLabel(operationContext);

							// More values than allowed (this should be a warning not error).
							findings.Add(
								new ValidationFinding(
									ValidationFindingType.Warning,
									instance,
									property.GUID,
									"Property definition",
									"The property must be based on a single-select value list with " + countLabel + " items or less.",
									null
								)
							);

							//Save the warning to the Dashboard
							DashboardData.WarningMessage = "The value list specified as the classification property contains more than " + countLabel + " items. This may cause data to be omitted from the classification model.";

						}
						else
						{
							// The warning is cleared whenever the list fits, so it does not stay
							// on the dashboard after the list is shortened.
							DashboardData.WarningMessage = "";
						}


						var items = vli.Select(x => x.Name);
						// Excluded names are separated by semicolons, and empty entries from
						// leading, trailing or doubled separators are skipped. A null
						// ClassesToBeExcluded throws here and is reported as the "list was not
						// found" error.
						string[] exclude = newConfiguration.ClassesToBeExcluded.Split(';');
						var correctExclude = exclude.Where(x => x.Length > 0);

						foreach (var excludedItem in correctExclude)
						{
							// Names are compared exactly and case-sensitively against items that
							// were read; a name that only appears beyond the first 2001 items is
							// reported as missing.
							if (!items.Contains(excludedItem))
							{
								findings.Add(
								new ValidationFinding(
									ValidationFindingType.Error,
									instance,
									property.GUID,
									"Property definition",
									"The excluded value " + excludedItem + " does not exist in the value list.",
									null
								)
							);
							}
						}
					}
				} catch (Exception) {
					findings.Add(
					new ValidationFinding(
									ValidationFindingType.Error,
									instance,
									property.GUID,
									"Property definition",
									"The list was not found. ",
									null
								));
				}
			}
			return findings;
		}


		/// <summary>
		/// Set LastTrained to null, so when the dashboard updates, it will show the newest instance
		/// before training is complete.
		/// </summary>
		/// <param name="operationContext"></param>
		public void RequestTraining(IOperationContext operationContext)
		{
			// Clearing these values makes the dashboard treat the model as not yet trained until
			// the new run completes.
			this.DashboardData.LastTrained = null;
			this.DashboardData.LastTrainedDuration = null;
			if (this.Indexer != null)
			{
				((IAutoTrainer)this.Indexer).RequestTraining(operationContext);
			}
		}

		/// <summary>
		/// Get's the NVS namespace
		/// </summary>
		/// <returns></returns>
		private string GetNvsNamespace()
		{
			// The namespace is the trainer type's full name, so both trainer kinds read their
			// stored training details from the same place.
			return typeof(PropertyBasedAutoTrainer).ToString();
		}

		internal static readonly string TrainNowCommandId = "TrainNow";

		/// <summary>
		/// Show details.
		/// </summary>
		internal static readonly string ShowDetailsCommandId = "ShowDetails";

		/// <summary>
		/// Returns a status indicating whether the underlying service is running or not. Stored in dashboard data for abstraction.
		/// </summary>
		public void UpdateStatus(ClassifierMultiIndexerConfiguration config, List<ValidationFinding> findings)
		{
			this.DashboardData.StatusCode = this.GetCurrentDomainStatus(config, findings);
		}

		private DomainStatus GetCurrentDomainStatus(ClassifierMultiIndexerConfiguration config, List<ValidationFinding> findings)
		{
			// A disabled instance is always Inactive, whatever the findings say. When enabled, any
			// error gives Failed ahead of any warning.
			if (config.Enabled == true)
			{
				var hasError = findings.Any(x => x.Type == ValidationFindingType.Error);
				var hasWarning = findings.Any(x => x.Type == ValidationFindingType.Warning);
				if (hasError)
				{
					return DomainStatus.Error;
				}
				if (hasWarning)
				{
					return DomainStatus.Warning;
				}
				else
				{
					return DomainStatus.Enabled;
				}
			}
			else
			{
				return DomainStatus.Disabled;
			}
		}

		/// <summary>
		/// Returns string formatted according to current locale for the max numer of items accepted.
		/// </summary>
		/// <param name="operationContext"></param>
		/// <returns></returns>
		private String GetCountLabel(IOperationContext operationContext)
		{
			// The vault session's client culture sets the number format, so 2000 appears with that
			// culture's thousands separator.
			var culture = new CultureInfo(operationContext.TransactionVault.SessionInfo.ClientCulture);
			return MaxNumberOfClasses.ToString("N0", culture);
		}

		/// <summary>
		/// Resets training progress before app shutdown if necessary.
		/// </summary>
		public void PrepareToStop(IOperationContext operationContext, IApplicationContext applicationContext)
		{
			this.ResetTrainingProgress();
			(this.Indexer as IDisposable)?.Dispose();
		}

		/// <summary>
		/// Resets training progress when application is being stopped.
		/// </summary>
		private void ResetTrainingProgress()
		{
			if (this.DashboardData == null)
			{
				return;
			}

			// The interrupted flag is set only if training was actually running; the start time is
			// always cleared.
			bool wasTraining = this.DashboardData.TrainingInProgress;
			this.DashboardData.CurrentTrainStart = null;
			if (wasTraining)
			{
				this.DashboardData.TrainingInProgress = false;
				this.DashboardData.TrainingInterrupted = true;
			}
		}

		/// <summary>
		/// Max number of classes 
		/// </summary>
		public const uint MaxNumberOfClasses = 2000;

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			// Two components are equal when they have the same InstanceId; GetHashCode hashes only
			// InstanceId, so the two stay consistent.
			return obj is TrainingComponent component &&
				   this.InstanceId == component.InstanceId;
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			return -1019241720 + EqualityComparer<string>.Default.GetHashCode(this.InstanceId);
		}
	}
}
