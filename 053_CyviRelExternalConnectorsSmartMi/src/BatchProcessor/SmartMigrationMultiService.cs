using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
using CyviRel.ExternalConnectors.SmartMigration.Dashboard;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.ObjectIndexer;
using SolviVio.Configuration;
using MFilesAPI;
using CyviRel.ExternalConnectors.SmartMigration.Analytics;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain;
using ClientDirective = SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonEditor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor
{
	/// <summary>
	/// Intelligence service, which runs the migration and the external indexer.
	/// </summary>
	public class SmartMigrationMultiService
		: MultiInstanceIntelligenceComponentService<SmartMigrationMultiConfiguration>
		, IObjectIndexerService // Provides logic to index from the external repository.
		, IBatchProcessorService
	{
		/// <summary>
		/// Id of the service.
		/// </summary>
		public override Guid Guid { get; } = new Guid("d4873f94-8265-11eb-8dcd-0242ac130003");


		/// <summary>
		/// Name of the service.
		/// </summary>
		public override string Name { get; } = "M-Files Smart Migration";


		/// <summary>
		/// Instance model manager.
		/// </summary>
		/// <remarks>
		/// This is a dependency property that is injected by the Instance Model Manager.
		/// </remarks>
		public IInstanceModelManager InstanceModelManager { get; set; }

		/// <summary>
		/// Dictionary to map ObjectIndexer and IntelligenceComponent. Key is instance based on the instance's domain parent GUID.
		/// </summary>
		Dictionary<string, SmartMigrationComponent> ComponentsByInstance { get; } = new Dictionary<string, SmartMigrationComponent>();

		/// <summary>
		/// Access to the application that this extension has been initialized to run within.
		/// </summary>
		Application Application => ( Application ) VaultApplication;

		/// <summary>
		/// Analytics service.
		/// </summary>
		private readonly AnalyticsService AnalyticsService;

		/// <summary>
		/// Id of the component.
		/// </summary>
		public string ComponentId { get; set; } = typeof( SmartMigrationComponent ).FullName;

		/// <summary>
		/// Namespace to use for <see cref="ConfigurableService{TConfiguration}.ConfigurationEditorNamespace" />
		/// </summary>
		protected override string ConfigurationEditorNamespace
			=> ConfigurationDomain.DefaultNamespaces.ProviderDomains;

		/// <summary>
		/// Provides access to all indexers (including those that resets and refreshes).
		/// </summary>
		public ObjectIndexerCollection AllObjectIndexers
		{
			get
			{
				ObjectIndexerCollection indexers = new ObjectIndexerCollection();

				// Locking InstanceModels keeps the key enumeration consistent with other code that
				// changes run states under the same lock. Instances without a component are
				// skipped.
				lock ( InstanceModelManager.InstanceModels )
				{
					foreach ( string instanceId in InstanceModelManager.InstanceModels.Keys )
					{
						SmartMigrationComponent component;
						if ( ComponentsByInstance is not null
							&& ComponentsByInstance.TryGetValue(
								instanceId,
								out component ) )
						{
							foreach ( IObjectIndexer indexer in component.ObjectIndexers )
							{
								indexers.Add(
									indexer );
							}
						}
					}
				}

				return indexers;
			}
		}


		/// <summary>
		/// Provides access to all active object indexers. Active means that the instance state must be Run
		/// or Dry Run.
		/// </summary>
		public ObjectIndexerCollection ObjectIndexers
		{
			get
			{
				ObjectIndexerCollection indexers = new ObjectIndexerCollection();

				lock ( InstanceModelManager.InstanceModels )
				{
					foreach ( string instanceId in InstanceModelManager.InstanceModels.Keys )
					{
						RunStateEnum runState =
							InstanceModelManager
								.GetInstanceModel( instanceId )
								.State
								.RunState;

						// Only Run and DryRun count as active. Paused, PauseError and stopped
						// instances expose no indexers through this property.
						if ( runState == RunStateEnum.Run
							|| runState == RunStateEnum.DryRun )
						{
							SmartMigrationComponent component;
							if ( ComponentsByInstance is not null
							&& ComponentsByInstance.TryGetValue(
								instanceId,
								out component ) )
							{
								foreach ( IObjectIndexer indexer in component.ObjectIndexers )
								{
									indexers.Add(
										indexer );
								}
							}
						}
					}
				}

				return indexers;
			}
		}

		/// <summary>
		/// Time in hours before an evaluation is considered old.
		/// </summary>
		internal static int EvaluationIsOldHours { get; } = 24;

		private readonly int checkIntervalMs = 10000;

		/// <summary>
		/// Creates an instance of <see cref="SmartMigrationMultiService" />.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="vaultApplication">The hosting vault application.</param>
		/// <param name="instanceModelManager">Instance model manager.</param>
		public SmartMigrationMultiService(
			IOperationContext operationContext,
			Application vaultApplication,
			IInstanceModelManager instanceModelManager
		)
			: base( operationContext,
				( CyviRel.Extensibility.Framework.Applications.VaultApplication ) vaultApplication )
		{
			// Inject instance model manager.
			InstanceModelManager = instanceModelManager;

			// Initialize the analytics service.
			this.AnalyticsService = new AnalyticsService( this.ApplicationContext );

			// Instances are created and validated, and the status timer starts, during
			// construction. InstanceModelManager must already be assigned, which is why it is set
			// first.
			this.Start( operationContext );
		}

		/// <summary>
		/// Timer starting task for checking Indexer status.
		/// </summary>
		Timer indexingCheckTimer;

		/// <summary>
		/// Starts the mappings.
		/// </summary>
		public void Start( IOperationContext operationContext )
		{
			// Create the defined instances.
			foreach ( string instanceId in ConfigurationManager.GetAvailableConfigurations(
				operationContext,
				this ) )
			{
				// Create the instance.
				SmartMigrationMultiConfiguration configuration = ConfigurationManager
					.LoadConfiguration<SmartMigrationMultiConfiguration>(
						operationContext,
						this,
						instanceId );
				// A component must exist for every stored configuration before validation runs,
				// since the logging and status paths index ComponentsByInstance by instance id.
				OnConfigurationCreate(
					operationContext,
					instanceId,
					configuration );

				// Validate the added instance configuration.
				ValidateConfiguration(
					operationContext,
					instanceId,
					configuration );
			}

			// Start the task of checking the Indexers' status.
			indexingCheckTimer = new Timer( _ => IndexerStatusCheck( operationContext ), null,
				0, checkIntervalMs );
		}

		/// <summary>
		/// Checks the running status of ObjectIndexers.
		/// Finishes the indexing of instances whose indexing is complete and resumes
		/// migrations that have been flagged for resuming.
		/// Gets triggered on every configured ms.
		/// </summary>
		void IndexerStatusCheck( IOperationContext operationContext )
		{
			// This runs on a timer thread every checkIntervalMs (10 000 ms) while commands may add
			// or remove components. The components are copied under the dictionary lock first.
			List<SmartMigrationComponent> components;
			lock ( ComponentsByInstance )
			{
				components = ComponentsByInstance.Values.ToList();
			}

			foreach ( SmartMigrationComponent component in components )
			{
				if ( InstanceModelManager.GetInstanceModel( component.InstanceId )
					is not MigrationInstanceModel instanceModel )
				{
					continue;
				}

				if ( instanceModel.State is not MigrationInstanceState state )
				{
					continue;
				}

				// Indexing is finished only for components that own indexers and whose state
				// reports completion. FinishIndexing itself prevents a repeat on later ticks.
				if ( component.IndexerIds.Count() > 0 
					&& state.IsIndexingComplete )
				{
					FinishIndexing( instanceModel );
				}

				// ResumeJob lets a resume be requested from outside a command. It is serviced on
				// the next 10-second tick, and ResumeMigration clears it under the model lock.
				if ( state.ResumeJob )
				{
					try
					{
						ResumeMigration(
							instanceModel,
							state,
							operationContext );
					}
					catch ( Exception )
					{
						// RunMigration has already logged the exception for this instance.
					}
				}
			}
		}

		/// <summary>
		/// Allow for dashboard deployment.
		/// </summary>
		public override ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities()
		{
			return base.GetServiceSubDomainCapabilities()
								| ConfigurationDomain.Capabilities.Dashboard;
		}


		/// <summary>
		/// Dashboard HTML in string.
		/// </summary>
		public override string GetDashboardContent(
			IOperationContext operationContext,
			string instanceId )
		{
			string dashboardContent;

			try
			{
				if ( string.IsNullOrEmpty( instanceId ) )
				{
#pragma warning disable
					ConfigurationManager.GetAvailableConfigurations(
						operationContext,
						this );
#pragma warning restore

					// summary dashboard starts here
					List<ConfiguredInstanceData<SmartMigrationMultiConfiguration>> configuredInstanceDataList
						= new List<ConfiguredInstanceData<SmartMigrationMultiConfiguration>>();

					foreach ( SmartMigrationComponent iC in ComponentsByInstance.Values )
					{
						configuredInstanceDataList.Add(
							GetConfiguredInstanceData(
								operationContext,
								iC.InstanceId ) );
					}

					// The summary is ordered by display name. Entries with no configuration sort
					// first because their key is null.
					configuredInstanceDataList = configuredInstanceDataList.OrderBy(
						item => item.Configuration?.DisplayName ).ToList();

					dashboardContent = SmartMigrationDashboardGenerator.CreateSummaryDashboard(
						Application,
						configuredInstanceDataList,
						this.ApplicationContext.Guid,
						Guid,
						InstanceModelManager,
						this.ApplicationContext )
						.ToString();

					// summary dashboard ends here
				}

				else if ( InstanceModelManager.GetInstanceModel(
					  instanceId ) is not MigrationInstanceModel instanceModel
				|| instanceModel.State is not MigrationInstanceState state )
				{
					dashboardContent = base.GetDashboardContent(
						operationContext,
						instanceId );
				}
				else
				{
					ConfiguredInstanceData<SmartMigrationMultiConfiguration> configuredInstanceData
						= GetConfiguredInstanceData(
						operationContext,
						instanceId );

					dashboardContent = SmartMigrationDashboardGenerator.CreateInstanceDashboard(
						Application,
						configuredInstanceData,
						instanceModel,
						state,
						this.ApplicationContext )
						.ToString();
				}
			}
			catch ( Exception ex )
			{
				LogException( instanceId, ex, "Exception during getting dashboard content." );

				throw;
			}

			return dashboardContent;

		}

		/// <summary>
		/// Validates the new configuration.
		/// </summary>
		public override IEnumerable<ValidationFinding> RunCustomValidation(
			IOperationContext operationContext,
			string instanceId,
			SmartMigrationMultiConfiguration newConfiguration )
		{
			try
			{
				var results = new List<ValidationFinding>();

				// The stored display name is compared case-insensitively. Empty and "<New
				// Configuration>" are exempt, so a new instance can still be named.
				string newDisplayName = GetDisplayName( operationContext, instanceId, true ).ToLowerInvariant();

				//make sure that display name doesn't change.
				if ( !string.IsNullOrEmpty( newDisplayName )

					&& !newDisplayName.Equals(
							"<New Configuration>".ToLowerInvariant() )

					&& !newDisplayName.Equals(
							newConfiguration.DisplayName.ToLowerInvariant() ) )
				{
					results.Add(
						new ValidationFinding(
							ValidationFindingType.Error,
							"Declaration",
							"Display Name",
							"Configuration",
							"Display name cannot be changed." ) );
				}

				results.AddRange(
					ReportCriteria.RunCustomValidation(
						newConfiguration.ReportCriteria ) );

				// A default class is required whenever objects are not existing vault objects,
				// i.e. when new objects must be created in the vault.
				if ( newConfiguration.MigrationConfiguration.ObjectType
					!= ObjectType.Managed
					&& newConfiguration.MigrationConfiguration.DefaultClass.IsEmpty )
				{
					results.Add( new ValidationFinding(
						ValidationFindingType.Error,
						"Declaration",
						"Default Class",
						"Configuration",
						"Default Class must be specified." ) );
				}

				results.AddRange(
					base.RunCustomValidation(
						operationContext,
						instanceId,
						newConfiguration ) );

				return results;
			}
			catch ( Exception ex )
			{
				LogException( instanceId, ex, "Exception during validation on the new configuration." );

				throw;
			}

		}

		/// <summary>
		/// Return the client directive for refreshing the summary dashboard.
		/// </summary>
		/// <param name="instance">The instance from which the refreshDashboard method was invoked</param>
		/// <returns></returns>
		public string RefreshDashboard( string instance )
		{
			ConfigurationDomainCommandResponse directiveResponse
				= new ConfigurationDomainCommandResponse();

			// Issue a command response directive to refresh the summary dashboard
			directiveResponse.Directives.Add(
				new ClientDirective.RefreshDashboard
				{
					DomainId = this.GetDomainId(
						instance ),
				} );

			return ConfigurationManager
				.SerializeObject( this,
					directiveResponse );
		}

		/// <summary>
		/// Creates Intelligence Component.
		/// </summary>
		/// <param name="instanceId">Instance Id of the ObjectIndexer to be mapped.</param>
		/// <param name="configuration">Configuration to be associated with the Intelligence Component.</param>
		protected override void OnConfigurationCreate(
			IOperationContext operationContext,
			string instanceId,
			SmartMigrationMultiConfiguration configuration )
		{
			AddOrReplace(
				CreateIntelligenceComponent(
					instanceId,
	  configuration ) as SmartMigrationComponent );
		}

		/// <summary>
		/// Removes Intelligence Component.
		/// </summary>
		/// <param name="instanceId">Instance Id of the Intelligence Component to be removed.</param>
		protected override void OnConfigurationRemove(
			IOperationContext operationContext,
			string instanceId )
		{
			lock ( ComponentsByInstance )
			{
				// The indexer throws KeyNotFoundException when the id was never registered. A
				// present key always holds a non-null component here.
				if ( ComponentsByInstance[ instanceId ] is not null )
				{
					ComponentsByInstance.Remove(
						instanceId );
				}
			}
		}

		/// <summary>
		/// Save the admin Configuration.
		/// </summary>
		public override string SaveConfigurationExtensionMethodImpl(
			IOperationContext operationContext,
			string instanceId,
			Dictionary<string, object> inputs )
		{
			try
			{
				const string key_text = "text";

				string configurationText = inputs[ key_text ] as string;

				SmartMigrationMultiConfiguration newConfig =
					ConfigurationManager.LoadConfigurationFromData<SmartMigrationMultiConfiguration>(
					this,
					configurationText );

				MigrationInstanceModel currentInstanceModel
					= InstanceModelManager.GetInstanceModel( instanceId ) as MigrationInstanceModel;
				MigrationConfiguration previousConfiguration =
					( MigrationConfiguration ) currentInstanceModel.Configuration.TargetConfiguration;
				MigrationInstanceState state = currentInstanceModel.State as MigrationInstanceState;

				//Check that the required apps are installed.
				if ( !newConfig.ValidateVaultAppInstallation( this.ApplicationContext, out string missingVaultApplicationName ) )
				{
					throw new Exception( string.Format( "Required vault application \"{0}\" is missing.", missingVaultApplicationName ) );
				}

				//don't save if we're in the middle of migrating
				if ( state.RunState == RunStateEnum.Run || state.RunState == RunStateEnum.DryRun )
				{
					throw new Exception( "Cannot change settings. Currently performing migration or evaluation." );
				}

				//reset all component counts if the new configuration is different than the one that was stored. 
				if ( newConfig.MigrationConfiguration.IsEquivalent( previousConfiguration ) == false )
				{
					currentInstanceModel.ResetDryRun();
					currentInstanceModel.ResetInstanceState();
					currentInstanceModel.RestartBatchCounting();

					this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
				}

				var results = ValidateConfiguration( operationContext,
					instanceId,
					newConfig );

				results.AddRange( newConfig.MigrationConfiguration.RunCustomValidation( Application, operationContext ) );
				foreach ( var result in results )
				{
					// Warnings block the save just as errors do. The first finding of either kind
					// aborts it, before the instance model is updated.
					if ( result.Type == ValidationFindingType.Error
						|| result.Type == ValidationFindingType.Warning )
					{
						throw new ApplicationException( $"Configuration error. Reason: {result.Description}" );
					}
				}

				// Always zero out the DryRun date on configuration save
				state.DryRunCompletionTime = DateTime.MinValue;

				// The instance model is updated before the base save. A failure inside the base
				// save therefore leaves the model already holding newConfig.
				InstanceModelManager.UpdateInstanceModel(
					instanceId,
					newConfig );

				string baseResult =
					base.SaveConfigurationExtensionMethodImpl(
						operationContext,
						instanceId,
						inputs );

				// re-examine apps to return
				state.GenerateOutdatedVaultAppList(
					this.ApplicationContext,
					GetConfiguredApplicationGuids(
						newConfig
							.MigrationConfiguration ), false );

				return baseResult;
			}
			catch ( Exception ex )
			{
				LogException( instanceId, ex, "Exception during saving the configuration." );

				throw;
			}

		}

		/// <summary>
		/// Supplies the admin configuration last stored into the appropriate component.
		/// </summary>
		public override string GetSchemaExtensionMethodImpl(
			IOperationContext operationContext,
			string instance,
			Dictionary<string, object> inputs )
		{
			try
			{
				string json = new SchemaGenerator
				{
					ConfigurationRequestContext = new ConfigurableServiceConfigurationRequestContext(
						operationContext,
						this.ApplicationContext ),
				}
					.GenerateSchema( typeof( SmartMigrationMultiConfiguration ) )
					.ToJson();

				JObject schema = JObject.Parse( json );

				// The JSON path must match the configuration type's full name and member name.
				// Renaming either makes SelectToken return null, and the assignment below then
				// throws.
				JToken externalRepositoryId_keys_selectOptionProvider =
					schema.SelectToken(
						"editors['CyviRel.ExternalConnectors.SmartMigration.Configuration.SmartMigrationExternalRepositoryIndexingConfiguration'].members.repositoryConnectionId" );

				List<FriendlyDisplayInConfigEditor> externalRepositoryIds = new List<FriendlyDisplayInConfigEditor>();

				foreach ( FolderInExternalRepository repoConnection in
					this.Application.ApplicationContext.ServerAccess.RepositoryConnectors
						.GetRepositoryRootFolders() )
				{
					FriendlyDisplayInConfigEditor externalRepoId = new FriendlyDisplayInConfigEditor()
					{
						label = repoConnection.RepositoryDisplayName,
						value = repoConnection.RepositoryConnectionId.Id
					};

					externalRepositoryIds.Add(
						externalRepoId );
				}

				Dictionary<string, List<FriendlyDisplayInConfigEditor>> sourceList
					= new Dictionary<string, List<FriendlyDisplayInConfigEditor>>()
					{
						{
							"selectOptions",
							externalRepositoryIds
						},
					};

				// Repository connections are injected as select options at request time.
				// Connections added later appear only on the next schema fetch.
				externalRepositoryId_keys_selectOptionProvider[ "options" ]
					= JToken.FromObject(
						sourceList );


				JToken reportClassSelector =
					schema.SelectToken(
						"editors['CyviRel.BatchProcessor.Configuration.ReportCriteria'].members.reportClass" );

				// Only classes that belong to the Document object type are offered. Their GUID is
				// stored, not their ID.
				reportClassSelector[ "options" ] = GetDocumentClasses();

				return schema.ToString();
			}
			catch ( Exception ex )
			{
				LogException( instance, ex, "Exception during retrieving the configuration." );

				throw;
			}

		}

		/// <summary>
		/// Structure to house a restructured storage for the available repositories within an external repository.
		/// Designed for use in constructing a serialized ConfigurationEditor 
		/// </summary>
		struct FriendlyDisplayInConfigEditor
		{
			/// <summary>
			/// Friendly label used by the ConfigurationEditor.
			/// </summary>
			public string label;

			/// <summary>
			/// The value that is retained for future JSON inspection of the configeditor.
			/// </summary>
			public string value;
		}

		JToken GetDocumentClasses()
		{
			var vlis =
				this.Application.ApplicationContext.PermanentVault.ValueListItemOperations.GetValueListItemsEx2(
					(int) MFBuiltInValueList.MFBuiltInValueListClasses,
					false,
					MFExternalDBRefreshType.MFExternalDBRefreshTypeNone,
					true );

			// This is a lazy sequence and is evaluated again for each Contains call below.
			// Materialising it would avoid repeated class queries.
			IEnumerable<int> documentClassIds = this.Application.ApplicationContext.PermanentVault.ClassOperations.GetObjectClasses(
					( int ) MFBuiltInObjectType.MFBuiltInObjectTypeDocument )
				.Cast<ObjectClass>()
				.Select( x =>
					x.ID );

			List<FriendlyDisplayInConfigEditor> externalRepositoryIds
				= new List<FriendlyDisplayInConfigEditor>();

			foreach ( ValueListItem vli in vlis )
			{
				if ( documentClassIds.Contains( vli.ID ) )
				{
					externalRepositoryIds.Add(
						new FriendlyDisplayInConfigEditor
						{
							label = vli.Name,
							value = vli.ItemGUID
						} );
				}
			}

			return JToken.FromObject(
				new Dictionary<string, List<FriendlyDisplayInConfigEditor>>()
				{
					{
						"selectOptions",
						externalRepositoryIds
					},
				} );
		}

		/// <summary>
		/// Returns the defined command buttons for Smart Migration.
		/// </summary>
		/// <param name="instanceId">The identifier of the Intelligence Service instance that triggered the command repsonses.</param>
		/// <returns>A list of collections.</returns>
		public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands( string instanceId )
		{
			try
			{
				var commands = base.GetServiceSubDomainCommands( instanceId );

				var instanceModel = InstanceModelManager.GetInstanceModel( instanceId )
					as CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components.MigrationInstanceModel;

				var humanFriendlyByteCount = ByteStringHelper.ConvertBytesToFormattedString( instanceModel.State.BytesOfFilesAnalyzedSinceRestart );
				string migrationConfirmation = "Click OK to start the migration. Note that the process can destroy files in the original repository.";

				// Once an evaluation has completed, the confirmation quotes the analysed byte
				// count so the administrator can check vault space.
				if ( ( ( MigrationInstanceState ) instanceModel.State ).DryRunCompletionTime != DateTime.MinValue )
				{
					migrationConfirmation = $"Click OK to migrate {humanFriendlyByteCount} to your vault. Make sure that the vault has enough space for the migration. Note that the process can destroy files in the original repository.";
				}

				var newCommands = new List<IConfigurationDomainCommand>
				{
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "RefreshDashboardAndCommands",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"RefreshDashboardAndCommands")
						} ),
					},

					// RunEval Button
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "EvaluateNowCommandId",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"EvaluateNowCommandId"
							)
						} )
					},

					// Stop Eval Button
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "CancelEvaluationCommandId",
						ConfirmMessage = "Click OK to stop the evaluation.",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"CancelEvaluationCommandId"
							)
						} )
					},

					// Migrate now btn
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "MigrateNowCommandId",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"MigrateNowCommandId"
							)
						} ),
						ConfirmMessage = migrationConfirmation
					},
					// MigrateOld
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "MigrateOldEvaluationCommandId",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"MigrateOldEvaluationCommandId"
							)
						} ),
						ConfirmMessage = $"The evaluation was created more than {EvaluationIsOldHours} hours ago and can be inaccurate. \r\r\rClick OK to start the migration. Note that the process can destroy files in the original repository."
					},
					// MigrateRunAnyway
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "MigrateWithChangedConfigCommandId",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"MigrateNowCommandId"
							)
						} ),
						ConfirmMessage = $"The configuration has been changed since the last evaluation. It is recommended to redo the evaluation. \r\r\rClick OK to start the migration."
					},

					 // stop btn
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "StopMigrationCommandId",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"StopMigrationCommandId"
							)
						} ),
						ConfirmMessage = "Click OK to stop the migration."
					},

					// pause btn
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "PauseMigrationCommandId",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"PauseMigrationCommandId"
							)
						} ),
						ConfirmMessage = "Click OK to pause the migration."
					},

					// resume btn
					new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
					{
						ID = "ResumeMigrationCommandId",
						ExtensionMethod = new MethodSourceDefinition( new ExtendedVaultExtensionMethodSource()
						{
							Read = GetExtendedVaultExtensionMethodCall( instanceId,
								"ResumeMigrationCommandId"
							)
						} ),
						ConfirmMessage = "Click OK to resume the migration."
					},
				};
				//appending the commands above to the default
				commands.AddRange( newCommands );

				return commands;
			}
			catch ( Exception ex )
			{
				LogException( instanceId, ex, "Exception during retrieving the custom commands." );

				throw;
			}

		}

		/// <summary>
		/// The methods that relate to the custom command buttons should be here.
		/// </summary>
		public override string ExecuteCustomExtensionMethod( IOperationContext operationContext,
			string instanceId,
			string method,
			Dictionary<string, object> inputs )
		{
			try
			{
				// Get the current instance model and state.
				var instanceModel = InstanceModelManager.GetInstanceModel( instanceId )
					as MigrationInstanceModel;

				if ( instanceModel is null )
				{
					return base.ExecuteCustomExtensionMethod(
						operationContext,
						instanceId,
						method,
						inputs );
				}

				var state = instanceModel.State as MigrationInstanceState;

				if ( state is null )
				{
					return base.ExecuteCustomExtensionMethod(
						operationContext,
						instanceId,
						method,
						inputs );
				}

				// The refresh directive is built here but its result is discarded. Each branch
				// returns its own refresh response.
				RefreshDashboard(
					instanceId );

				// We need this later on
				var configuration = instanceModel.Configuration?.TargetConfiguration as MigrationConfiguration;

				// Populate the outdated vault app list if it has not been retrieved yet.
				if ( !state.SuccessfullyRetrievedInstalledVaultApps )
				{
					state.GenerateOutdatedVaultAppList(
						this.ApplicationContext,
						GetConfiguredApplicationGuids(
							configuration ), false );
				}
				//select which command was used

				switch ( method )
				{
					case "RefreshDashboardAndCommands":
						return RefreshDashboardAndCommandsImpl( operationContext, instanceId );
					case "EvaluateNowCommandId":
						//don't start an evaluation while one is running
						if ( instanceModel.State.RunState != RunStateEnum.DryRun )
						{
							RunEvaluation(
								instanceModel,
								state );
						}
						else
						{
							AddMsg(
								instanceId,
								"Previous batch process in progress" );
						}

						return RefreshDashboard(
							instanceId );

					case "CancelEvaluationCommandId":
						StopDryRun(
							instanceId,
							instanceModel,
							"Stop" );

						this.Application.BroadcastRefreshIndexers();
						return RefreshDashboard(
							instanceId );

					case "MigrateNowCommandId":
					case "MigrateOldEvaluationCommandId":
					case "MigrateWithChangedConfigCommandId":
						// Update outdated and missing apps
						state.GenerateOutdatedVaultAppList(
							this.ApplicationContext,
							GetConfiguredApplicationGuids(
								instanceModel.Configuration.TargetConfiguration as
									MigrationConfiguration ), false );

						// There could be an outdated app
						if ( state.OutdatedApplications.Count == 0
							&& state.SuccessfullyRetrievedInstalledVaultApps )
						{
							if ( instanceModel.State.RunState != RunStateEnum.Run )
							{
								AddMsg( instanceId, "Migration started." );

								// The reset and the switch to Run happen together under the model
								// lock, so the polling timer never sees Run with stale counts.
								lock ( InstanceModelManager.InstanceModels )
								{
									instanceModel.ResetInstanceState();

									instanceModel.RestartBatchCounting();

									instanceModel.State.RunState = RunStateEnum.Run;
									state.StartTime = DateTime.Now;
								}

								RunMigration(
									operationContext,
									instanceModel,
									state );
							}
							else
							{
								AddMsg(
									instanceId,
									"Previous batch process in progress" );
							}
						}

						return RefreshDashboard(
							instanceId );

					case "StopMigrationCommandId":

						AddMsg( instanceId, "Migration stopped." );
						lock ( InstanceModelManager.InstanceModels )
						{
							// Setting Stop before the reset means the active-indexer list excludes
							// this instance when the indexers are refreshed.
							instanceModel.State.RunState = RunStateEnum.Stop;
							instanceModel.ResetInstanceState();
							instanceModel.RestartBatchCounting();
						}

						this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();

						return RefreshDashboard(
							instanceId );

					// Action command for Pausing and Resuming
					case "PauseMigrationCommandId":
						// Pausing overwrites StartTime with the pause moment.
						state.StartTime = DateTime.Now;

						Pause(
							instanceId,
							instanceModel,
							"Migration paused." );

						this.Application.BroadcastRefreshIndexers();

						return RefreshDashboard(
							instanceId );

					case "ResumeMigrationCommandId":
						// Resume acts only from Pause. A PauseError state is not resumed by this
						// button.
						if ( instanceModel.State.RunState == RunStateEnum.Pause )
						{
							ResumeMigration(
								instanceModel,
								state,
								operationContext );
						}
						else
						{
							AddMsg( instanceId, "Migration resumed already." );
						}

						return RefreshDashboard(
							instanceId );

					default:
						return base.ExecuteCustomExtensionMethod(
							operationContext,
							instanceId,
							method,
							inputs );
				}
			}
			catch ( Exception ex )
			{
				LogException( instanceId, ex, $"Exception during retrieving the command execution. Method name: {method}" );

				throw;
			}
		}

		/// <summary>
		/// Returns the GUIDs of the vault applications used by the configuration.
		/// </summary>
		/// <param name="configuration"></param>
		/// <returns></returns>
		public List<Guid> GetConfiguredApplicationGuids( MigrationConfiguration configuration )
		{
			HashSet<Guid> applicationGuids = new HashSet<Guid>();

			if ( configuration is null )
			{
				return applicationGuids.ToList();
			}

			// A HashSet removes duplicates when several properties use the same vault app.
			// Scenarios other than the two listed contribute no apps.
			switch ( configuration.IntelligenceServicesConfiguration.VaultAppOrProperty )
			{
				case ExtractMetadataScenario.Property:
					{
						foreach ( PropertySelection propertySelection in configuration
							.IntelligenceServicesConfiguration
							.PropertySelectionScenario )
						{
							foreach ( VaultAppAndStrategySelection vasa in propertySelection.VaultApps )
							{
								applicationGuids.Add( WellKnownVaultApps.GetGuidByVaultAppIdentifier( vasa.VaultAppName ) );
							}
						}

						break;
					}
				case ExtractMetadataScenario.VaultApplication:
					{
						foreach ( VaultAppSelection vaultAppSelection in configuration
							.IntelligenceServicesConfiguration.VaultAppScenario )
						{
							applicationGuids.Add( WellKnownVaultApps.GetGuidByVaultAppIdentifier( vaultAppSelection.VaultAppName ) );
						}

						break;
					}

				default:
					break;
			}

			return applicationGuids.ToList();
		}


		/// <summary>
		/// This is used to create a response with client directives to refresh the dashboard and commands.
		/// Used to receive status summary.
		/// </summary>
		/// <param name="operationContext"></param>
		/// <param name="instanceId"></param>
		/// <returns></returns>
		internal string RefreshDashboardAndCommandsImpl(
			IOperationContext operationContext,
			string instanceId )
		{
			DomainStatusSummary statusSummary
				= GetServiceSubDomainStatus(
					operationContext,
					instanceId );

			return this.ConfigurationManager.SerializeObject(
				this,
				new ConfigurationDomainCommandResponse()
				{
					Directives = new List<IClientDirective>()
					{
						new ClientDirective.UpdateStatusSummary()
						{
							StatusSummary = statusSummary,
						},
						new ClientDirective.UpdateCommands()
						{
							DomainId = this.GetDomainId(
								instanceId ),

							Commands = this.GetServiceSubDomainCommands(
								instanceId ),
						},
						new ClientDirective.UpdateDashboardContent()
						{
							Content = this.GetDashboardContent(
								operationContext,
								instanceId ),
						},

					}
				} );
		}

		/// <summary>
		/// Pauses Migration and Indexing operations on a process that cannot be resumed right away.
		/// Operations could still complete if they are on a batch being processed by the IFilespace.
		/// </summary>
		/// <param name="instanceId">Instance Id of the Indexer or Service</param>
		public void Pause( string instanceId,
			IInstanceModel currentInstanceModel,
			string msg,
			bool pauseDueToError = false )
		{
			AddMsg(
				instanceId,
				msg );

			// Toggle halt
			lock ( InstanceModelManager.InstanceModels )
			{
				currentInstanceModel.State.RunState = pauseDueToError
					? RunStateEnum.PauseError
					: RunStateEnum.Pause;
			}

			this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
		}

		/// <summary>
		/// Stops Dry Run.
		/// </summary>
		/// <param name="instanceId">Instance Id of the Indexer or Service</param>
		internal void StopDryRun( string instanceId,
			IInstanceModel currentInstanceModel,
			string msg )
		{
			AddMsg(
				instanceId,
				msg );

			// Toggle halt
			lock ( InstanceModelManager.InstanceModels )
			{
				currentInstanceModel.State.RunState = RunStateEnum.Stop;

				currentInstanceModel.ResetDryRun();

				currentInstanceModel.ResetInstanceState();
				currentInstanceModel.RestartBatchCounting();
			}

			this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
		}

		/// <summary>
		/// Runs an evaluation on the configured External Repository or Migration Vault depending on the
		/// configured migration scenario.
		/// </summary>
		/// <param name="currentInstanceModel">Current instance model.</param>
		/// <param name="state">Current instance state.</param>
		internal void RunEvaluation(
			MigrationInstanceModel currentInstanceModel,
			MigrationInstanceState state )
		{
			string instanceId = currentInstanceModel.InstanceId;

			AddMsg(
				instanceId,
				"Evaluating..." );

			// Start batch counts
			lock ( InstanceModelManager.InstanceModels )
			{
				ComponentsByInstance[ instanceId ].Logger.Reset();

				currentInstanceModel.ResetDryRun();
				currentInstanceModel.ResetInstanceState();
				currentInstanceModel.RestartBatchCounting();

				currentInstanceModel.PrepFreshMigration();

				currentInstanceModel.State.RunState = RunStateEnum.DryRun;
				state.DryRunStartTime = DateTime.Now;
			}

			var configuration = ( MigrationConfiguration ) currentInstanceModel.Configuration.TargetConfiguration;

			if ( configuration.ObjectType == ObjectType.Managed )
			{
				SmartMigrationComponent component = ComponentsByInstance[ instanceId ];
				//capture a list of all the managed object versions

				ObjectTypeUtilities.GetManagedObjects(
					state.Vault,
					this.Application.ApplicationContext,
					currentInstanceModel,
					shouldStoreObjId: true,
					(
						ObjectVersionAndProperties ovap,
						ITargetConfiguration configuration,
						InstanceState instanceState,
						bool isDryRunning
					) => CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components.DuplicateUtilities.PassesDuplicateCheck(
						ovap,
						( MigrationConfiguration ) configuration,
						( MigrationInstanceState ) instanceState,
						isDryRunning )
				);

				state.DryRunCompletionTime = DateTime.Now;

				// Remember the configuration that was used for the evaluation.
				state.EvaluationConfiguration = ( SmartMigrationMultiConfiguration ) currentInstanceModel.Configuration;

				string statusMsg = $"Content evaluation completed. In total, {currentInstanceModel.GetObjectCount()}";
				// The completion flag is set under the model's own lock, which is a different lock
				// from the InstanceModels one used for run state.
				lock ( currentInstanceModel )
				{
					state.DryRunManagedObjectsOperationComplete = true;
				}

				// Singular wording is chosen from ObjectIDs.Count, while the number shown comes
				// from GetObjectCount(). The two can differ.
				if ( state.ObjectIDs.Count == 1 )
				{
					statusMsg += " item in the repository matches the filter.";
				}
				else
				{
					statusMsg += " items in the repository match the filter.";
				}

				component.AddMsg(
					instanceId,
					statusMsg );

				ComponentsByInstance[ instanceId ].Logger.ProduceReport(
					currentInstanceModel,
					true );

				// Reset things
				lock ( InstanceModelManager.InstanceModels )
				{
					// Vault-object evaluations finish synchronously here. External-repository
					// evaluations stay in DryRun until their indexers complete.
					currentInstanceModel.State.RunState = RunStateEnum.Stop;
				}

				AnalyticsService
					.CreateEvent(
						AnalyticsEvents.EvaluationComplete )
					.WithMetric( AnalyticsMetrics.Duration, ( state.DryRunCompletionTime - state.DryRunStartTime ).TotalSeconds )
					.WithMetric( AnalyticsMetrics.ManagedCount, state.ManagedObjectCount )
					.WithMetric( AnalyticsMetrics.UnmanagedCount, state.ManagedObjectCount )
					.WithMetric( AnalyticsMetrics.DuplicateCount, state.DuplicatesCount )
					.Send();

				currentInstanceModel.CleanUpEvaluation();
			}

			else if ( configuration.ObjectType == ObjectType.Both )
			{
				//capture a list of all the managed object versions

				ObjectTypeUtilities.GetManagedObjects(
					state.Vault,
					this.Application.ApplicationContext,
					currentInstanceModel,
					shouldStoreObjId: true,
					(
						ObjectVersionAndProperties ovap,
						ITargetConfiguration configuration,
						InstanceState instanceState,
						bool isDryRunning
					) => CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components.DuplicateUtilities.PassesDuplicateCheck(
						ovap,
						( MigrationConfiguration ) configuration,
						( MigrationInstanceState ) instanceState,
						isDryRunning )
				);

				lock ( currentInstanceModel )
				{
					state.DryRunManagedObjectsOperationComplete = true;
				}

				//trigger each index step invoke StartIndexer.
				StartIndexer(
					currentInstanceModel,
					notifyEmptyObjectSets: true );
			}
			else
			{
				StartIndexer(
					currentInstanceModel,
					notifyEmptyObjectSets: true );
			}
		}

		/// <summary>
		/// Starts an indexer if one exists in the current vault. Good for both Evaluation and migration
		/// operations.
		/// </summary>
		/// <param name="currentInstanceModel">Current instance model.</param>
		/// <param name="notifyEmptyObjectSets">If true, indexer doesn't stop if object set is empty.</param>
		void StartIndexer( MigrationInstanceModel currentInstanceModel,
			bool notifyEmptyObjectSets )
		{
			string instanceId = currentInstanceModel.InstanceId;
			MigrationInstanceState state = currentInstanceModel.State as MigrationInstanceState;

			// This must run while the instance is in Run or DryRun state, because only active
			// indexers are returned and configured.
			List<string> indexerIds = GetIndexerIdsByInstanceId(
				instanceId,
				notifyEmptyObjectSets,
				( uint ) currentInstanceModel.Configuration.BatchSize );

			// Without an indexer over a repository connection (none configured yet) there is
			// nothing to index, so the run ends here instead of staying active for good.
			var repository = ( ( MigrationConfiguration ) currentInstanceModel.Configuration.TargetConfiguration ).ExternalRepository;
			if ( indexerIds.Count == 0 || string.IsNullOrEmpty( repository?.RepositoryConnectionId ) )
			{
				lock ( InstanceModelManager.InstanceModels )
				{
					currentInstanceModel.State.RunState = RunStateEnum.Stop;
				}
				return;
			}

			//Reset Indexer's status to prevent immediate termination of the indexer.
			lock ( InstanceModelManager.InstanceModels )
			{
				// Stale completion or resume flags from a previous run would make the timer finish
				// or resume this instance right away. They are cleared before the indexers are
				// reset.
				state.IsIndexingComplete = false;
				state.ResumeJob = false;
			}

			// Clear the scheduled jobs and evaluated objects of the indexers.
			ResetLists(
				indexerIds );

			// Scheduled-job and evaluated-object lists are cleared before the server-side reset.
			// This way the refreshed indexers do not skip objects recorded by an earlier run.
			this.ApplicationContext.ServerAccess.ObjectIndexes.ResetAndRefreshObjectIndexers(
				indexerIds );

			// The broadcast always passes notifyEmptyObjectSets false, whatever value this method
			// received. The requested value reaches the indexers only through
			// GetIndexerIdsByInstanceId.
			this.Application.BroadcastResetAndRefreshIndexers(
				instanceId, notifyEmptyObjectsSet: false );
		}

		/// <summary>
		/// Starts / Resumes a migration operation.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="currentInstanceModel">Current instance model.</param>
		/// <param name="state">Current instance state.</param>
		internal void RunMigration(
			IOperationContext operationContext,
			MigrationInstanceModel currentInstanceModel,
			MigrationInstanceState state )
		{
			try
			{
				string instanceId = currentInstanceModel.InstanceId;

				var configuration = currentInstanceModel.Configuration as SmartMigrationMultiConfiguration;
				var migrationConfiguration = configuration.TargetConfiguration as MigrationConfiguration;

				SmartMigrationComponent component = ComponentsByInstance[ instanceId ];

				component.Logger.Reset();

				// Start batch counts
				state.JobComplete = false;
				// A run counts as "after dry run" only if the evaluation finished within
				// EvaluationIsOldHours (24) hours. For example, an evaluation completed 25 hours
				// ago gives false. With DryRunCompletionTime at DateTime.MinValue the difference
				// is huge, so the result is false.
				state.StartedAfterDryRun = DateTime.Now - state.DryRunCompletionTime <= TimeSpan.FromHours( EvaluationIsOldHours );

				//forget previous evaluation runs but not the actual instance's state or evalConfig.
				currentInstanceModel.PrepFreshMigration();

				// Vault objects are migrated entirely within this call. External-repository
				// objects also start indexers, and cleanup follows when indexing completes.
				if ( migrationConfiguration.ObjectType == ObjectType.Managed
					|| migrationConfiguration.ObjectType == ObjectType.Both )
				{
					//capture a list of all the managed object versions
					List<ObjectVersionAndProperties> dryRunManagedObjectVersions = ObjectTypeUtilities.GetManagedObjects(
						state.Vault,
						this.Application.ApplicationContext,
						currentInstanceModel,
						shouldStoreObjId: false,
						(
							ObjectVersionAndProperties ovap,
							ITargetConfiguration configuration,
							InstanceState instanceState,
							bool isDryRunning
						) => CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components.DuplicateUtilities.PassesDuplicateCheck(
							ovap,
							( MigrationConfiguration ) configuration,
							( MigrationInstanceState ) instanceState,
							isDryRunning )
					);

					MigrationUtilities.MigrateQueue(
						this.Application,
						dryRunManagedObjectVersions,
						currentInstanceModel,
						component,
						this.ApplicationContext,
						operationContext,
						 configuration.AllowIncompleteMetadata
						);

					lock ( currentInstanceModel )
					{
						state.ManagedObjectsOperationComplete = true;
					}

					// Start indexing procedure only for external repository objects. Clean up will be invoked when all indexer operations complete.
					if ( migrationConfiguration.ObjectType == ObjectType.Both )
					{
						lock ( currentInstanceModel )
						{
							state.IndexingCleanupTriggered = false;
							state.IsIndexingComplete = false;
						}

						//notify empty object sets unless only one object is migrated.
						StartIndexer(
							currentInstanceModel,
							notifyEmptyObjectSets: configuration.ExecutionMode != ExecutionModeType.RunIndefinitely );
					}
					else //finish up with the current management action and migration.
					{
						AddMsg(
							currentInstanceModel.State.InstanceId,
							"Migration complete." );

						lock ( InstanceModelManager.InstanceModels )
						{
							state.JobComplete = true;
							state.CompletionTime = DateTime.Now;

							component.Logger.ProduceReport(
								currentInstanceModel,
								( state.RunState == RunStateEnum.DryRun ) );

							state.RunState = RunStateEnum.Stop;

							AnalyticsService
								.CreateEvent(
									AnalyticsEvents.MigrationComplete )
								.WithMetric( AnalyticsMetrics.Duration, ( state.DryRunCompletionTime - state.DryRunStartTime ).TotalSeconds )
								.WithMetric( AnalyticsMetrics.ManagedCount, state.ManagedObjectCount )
								.WithMetric( AnalyticsMetrics.UnmanagedCount, state.ManagedObjectCount )
								.WithMetric( AnalyticsMetrics.DuplicateCount, state.DuplicatesCount )
								.WithMetric( AnalyticsMetrics.PropertiesAddedViaIML, state.IntelligenceServicesPropertiesAdded )
								.WithMetric( AnalyticsMetrics.ObjectsFiltered, state.FilteredObjectCount )
								.Send();

							currentInstanceModel.CleanUpMigration();
						}
					}
				}
				else
				{
					//notify empty object sets unless only one object is migrated.
					StartIndexer(
						currentInstanceModel,
						notifyEmptyObjectSets: configuration.ExecutionMode != ExecutionModeType.RunIndefinitely );
				}
			}
			catch ( Exception ex )
			{
				LogException( currentInstanceModel, ex, $"Error during the Migration." );
				throw;
			}
		}

		/// <summary>
		/// Resumes migration.
		/// </summary>
		/// <param name="instanceModel">
		/// Current instance model.
		/// </param>
		/// <param name="state">
		/// Current instance state.
		/// </param>
		internal void ResumeMigration( MigrationInstanceModel instanceModel,
			MigrationInstanceState state,
			IOperationContext operationContext )
		{
			string instanceId = instanceModel.InstanceId;

			AddMsg(
				instanceId,
				"Migration resumed." );

			lock ( InstanceModelManager.InstanceModels )
			{
				// Allows the indexer to be resumed.
				instanceModel.RestartBatchCounting();

				instanceModel.State.RunState = RunStateEnum.Run;

				// Resume always forces the batch size to 20, replacing the configured value for
				// the rest of this model's lifetime.
				instanceModel.Configuration.BatchSize = 20;

				state.ResumeJob = false;
			}

			RunMigration(
				operationContext,
				instanceModel,
				state );
		}

		/// <summary>
		/// Triggers FinishIndexingWork on the indexers of the instance when all indices are complete.
		/// </summary>
		/// <param name="instanceModel">The current instance model.</param>
		internal void FinishIndexing( MigrationInstanceModel instanceModel )
		{
			var instanceState = instanceModel.State as MigrationInstanceState;

			//Clean Up indexers once & only once.
			if ( instanceState.IndexingCleanupTriggered == false )
			{
				lock ( instanceModel )
				{
					instanceState.IndexingCleanupTriggered = true;
					// Clearing IsIndexingComplete stops the periodic check from calling
					// FinishIndexing again on the next tick.
					instanceState.IsIndexingComplete = false;
				}

				string instanceId = instanceModel.InstanceId;
				uint maxObjectInBatch = ( uint ) instanceModel.Configuration.BatchSize;

				// The returned ids are discarded. The call only pushes the batch size and
				// NotifyEmptyObjectSets = true onto the instance's active indexers before they are
				// finished.
				GetIndexerIdsByInstanceId(
					instanceId,
					notifyEmptyObjectSets: true,
					maxObjectInBatch );

				foreach ( ObjectIndexer indexer in ObjectIndexers )
				{
					// Indexer ids are matched on the text before the first underscore, so an
					// indexer named "abc_1" belongs to instance "abc". An instance id that itself
					// contains an underscore would never match here.
					if ( indexer.Id.Split( '_' )[ 0 ] == instanceId )
					{
						indexer.FinishIndexingWork();
					}
				}
			}
		}

		/// <summary>
		/// Announces that this extension is connected to a Vault.
		/// </summary>
		/// <param name="operationContext">
		/// The operation context.
		/// </param>
		public void Connect( IOperationContext operationContext )
		{
			foreach ( SmartMigrationComponent component in ComponentsByInstance.Values )
			{
				component.Connect();
			}
		}

		/// <summary>
		/// Announces that this extension is disconnected from a Vault.
		/// </summary>
		/// <param name="operationContext">
		/// The operation context.
		/// </param>
		public void Disconnect( IOperationContext operationContext )
		{
			foreach ( SmartMigrationComponent component in ComponentsByInstance.Values )
			{
				component.Disconnect();
			}
		}

		/// <summary>
		/// Adds a message to the current state.
		/// </summary>
		/// <param name="msg">
		/// Message to be added.
		/// </param>
		public void AddMsg( string instanceId, string msg )
		{
			// Unknown instances are ignored, so messages for removed instances are dropped without
			// error.
			if ( this.InstanceModelManager.GetInstanceModel( instanceId ) is not IInstanceModel currentInstanceModel )
			{
				return;
			}

			lock ( currentInstanceModel )
			{
				// Dashboard messages go through the model's DashboardData with 50 as the size
				// argument. The model lock serialises concurrent writers such as the timer and
				// commands.
				currentInstanceModel.DashboardData.AddMsg(
					msg,
					50 );
			}
		}

		/// <summary>
		/// Returns SmartMigrationComponent that represents the external indexer service as defined in the
		/// MFile.ExtensibilityFramework.
		/// </summary>
		/// <param name="instanceId">
		/// Instance Id of the Indexer or Service.
		/// </param>
		/// <returns></returns>
		public SmartMigrationComponent AccessServiceExtension( string d, string instanceId )
		{
			return ComponentsByInstance[ instanceId ];
		}

		/// <summary>
		/// Refreshes and resets Object Indexing.
		/// </summary>
		/// <param name="instanceId">Instance Id of the Indexer or Service</param>
		public void ResetAndRefreshIndexers( string instanceId )
		{
			SmartMigrationComponent component = ComponentsByInstance[ instanceId ];

			if ( component is not null )
			{
				List<string> indexersToReset = new List<string>()
				{
					instanceId,
				};

				foreach ( string indexerIds in component.IndexerIds )
				{
					indexersToReset.Add(
						indexerIds );
				}

				this.ApplicationContext.ServerAccess.ObjectIndexes.ResetAndRefreshObjectIndexers(
					indexersToReset );
			}

			ResetLists(
				instanceId );
		}

		/// <summary>
		/// Refreshes the ObjectIndexer.
		/// </summary>
		internal void RefreshIndexers()
		{
			this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
		}

		void ResetLists( List<string> indexersToReset )
		{
			foreach ( string indexerId in indexersToReset )
			{
				ResetLists(
					indexerId );
			}
		}

		void ResetLists( string indexerId )
		{
			if ( Application.JobsAlreadyScheduled.ContainsKey( indexerId ) )
			{
				Application
					.JobsAlreadyScheduled[ indexerId ]
					.Clear();
			}

			if ( Application.EvaluatedObjects.ContainsKey( indexerId ) )
			{
				Application
					.EvaluatedObjects[ indexerId ]
					.Clear();
			}
		}

		/// <summary>
		/// Get List of indexerIds by instance id.
		/// </summary>
		/// <param name="instanceId">The Extension id.</param>
		/// <returns>The List of indexer ids.</returns>
		public List<string> GetIndexerIdsByInstanceId( string instanceId,
			bool notifyEmptyObjectSets,
			uint? maxObjectInBatch = null )
		{
			// With no batch size given, the local falls back to 1, but it is only applied when a
			// value was passed. Passing null therefore leaves each indexer's MaxObjectsInBatch and
			// NotifyEmptyObjectSets untouched.
			uint maxObjectsInBatch = maxObjectInBatch ?? 1;

			List<string> indexerIds = new List<string>();

			// This walks only the active indexers (Run or DryRun state). An instance must be set
			// to Run or DryRun before this is called, or it returns an empty list.
			foreach ( IObjectIndexer serviceObjectIndexer in ObjectIndexers )
			{
				// Ownership is decided by the prefix before the first underscore in the indexer
				// id. This is the same rule FinishIndexing uses.
				if ( serviceObjectIndexer.Id.Split( '_' )[ 0 ] == instanceId )
				{
					if ( maxObjectInBatch is not null )
					{
						serviceObjectIndexer.Configuration.MaxObjectsInBatch = maxObjectsInBatch;
						serviceObjectIndexer.Configuration.NotifyEmptyObjectSets = notifyEmptyObjectSets;
					}

					indexerIds.Add(
						serviceObjectIndexer.Id );
				}
			}

			return indexerIds;
		}

		/// <summary>
		/// Creates Intelligence Component and adds it to the Components Dictionary.
		/// </summary>
		/// <param name="instanceId">Instance Id of the Intelligence Component.</param>
		/// <param name="configuration">Configuration to be associated with the Intelligence Component.</param>
		protected override ConfigurableIntelligenceComponent<SmartMigrationMultiConfiguration> CreateIntelligenceComponent( string instanceId, SmartMigrationMultiConfiguration configuration )
		{
			// A missing migration section is filled with defaults, so later code can read
			// MigrationConfiguration without a null check.
			if ( configuration.MigrationConfiguration is null )
			{
				configuration.MigrationConfiguration = new MigrationConfiguration();
			}

			// The model is obtained with the configuration passed in. The component and the model
			// are then registered under the same instance id.
			var instanceModel = InstanceModelManager.GetInstanceModel( instanceId, configuration );

			SmartMigrationComponent component =
				new SmartMigrationComponent(
					Application,
					instanceId,
					instanceModel,
					configuration,
					this );

			AddOrReplace( component );

			return component;
		}

		/// <summary>
		/// Adds or replaces a component in dictionary by instance.
		/// </summary>
		/// <param name="component">Intelligence Component to be added.</param>
		void AddOrReplace( SmartMigrationComponent component )
		{
			// Replacing removes the old entry first, because Dictionary.Add throws on a duplicate
			// key. The check itself runs outside the lock.
			if ( ComponentsByInstance.TryGetValue(
				component.InstanceId,
				out SmartMigrationComponent iC ) )
			{
				lock ( ComponentsByInstance )
				{
					ComponentsByInstance.Remove(
						component.InstanceId );
				}
			}

			lock ( ComponentsByInstance )
			{
				ComponentsByInstance.Add(
					component.InstanceId,
					component );
			}
		}

		/// <summary>
		/// Do not send specific stacktrace to the client!
		/// </summary>
		/// <param name="currentInstanceModel"></param>
		/// <param name="exception"></param>
		/// <param name="message"></param>
		void LogException(
			MigrationInstanceModel currentInstanceModel,
			Exception exception,
			string message )
		{
			string instanceId = currentInstanceModel.InstanceId;

			// The lookup throws if the instance has no component, which would replace the original
			// exception being logged.
			SmartMigrationComponent component = ComponentsByInstance[ instanceId ];
			LogException(
				component,
				exception,
				message );
		}

		/// <summary>
		/// Do not send specific stacktrace to the client!
		/// </summary>
		/// <param name="instanceId"></param>
		/// <param name="exception"></param>
		/// <param name="message"></param>
		void LogException( string instanceId,
			Exception exception,
			string message )
		{
			SmartMigrationComponent component = ComponentsByInstance[ instanceId ];
			LogException(
				component,
				exception,
				message );
		}

		/// <summary>
		/// Do not send specific stacktrace to the client!
		/// </summary>
		/// <param name="component"></param>
		/// <param name="exception"></param>
		/// <param name="message"></param>
		void LogException( SmartMigrationComponent component,
			Exception exception,
			string message )
		{
			// Only the component's diagnostics receive the exception. Callers rethrow the original
			// exception themselves.
			component.ReportDiagnosticsMessage(
				exception,
				message );
		}
	}
}
