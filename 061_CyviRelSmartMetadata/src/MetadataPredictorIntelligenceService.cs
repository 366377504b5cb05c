using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using CyviRel.SmartMetadata.Analytics;
using CyviRel.SmartMetadata.Configuration;
using CyviRel.SmartMetadata.Dashboard;
using CyviRel.SmartMetadata.Dashboard.Model;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.MultiserverMode;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MFModelId = CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier;
using MFConfig = SolviVio.Configuration;

namespace CyviRel.SmartMetadata
{
	/// <summary>
	/// Represents the Metadata predictor service - the one instance per application and uses the extensions point for the startup.
	/// </summary>
	/// <seealso cref="CyviRel.Extensibility.Framework.Applications.ApplicationExtensionService{CyviRel.SmartMetadata.MetadataPredictorIntelligenceProvider, CyviRel.SmartMetadata.Configuration.MetadataPredictorConfiguration}" />
	/// <seealso cref="System.IDisposable" />
	public partial class MetadataPredictorIntelligenceService : ApplicationExtensionService<MetadataPredictorIntelligenceProvider, MetadataPredictorConfiguration>, IDisposable
	{
		/// <summary>
		/// The service dialog display name.
		/// </summary>
		internal const string ServiceDisplayName = "M-Files Smart Metadata";

		/// <summary>
		/// The guid that will be passed on as integration point guid.
		/// </summary>
		internal const string ServiceGuid = "BB76C88F-5D11-4EAE-B51D-F7FAD3AA8B4E";

		/// <summary>
		/// The command that trains model.
		/// First part of the custom extension method definition. One needs to append it with underscore ("_") and command preffix to call it.
		/// E.g. of the fully defined custom extension method withoug any preffix "ActionTrainNowCmd_"
		/// </summary>
		public static readonly string ActionTrainNowCmd = "ActionTrainNowCmd";

		/// <summary>
		/// The command that refreshes the dashboard.
		/// </summary>
		public static readonly string ActionRefreshDashboardCmd = "ActionRefreshDashboardCmd";

		/// <summary>
		/// The command that shows the status details.
		/// </summary>
		public static readonly string ActionShowStatusDetailsCmd = "ActionShowStatusDetailsCmd";

		/// <summary>
		/// The associated application provider
		/// </summary>
		public MetadataPredictorApplication Application { get; private set; }

		/// <summary>
		/// The integration point guid. Mandatory VAF Service property.
		/// </summary>
		/// <value>
		/// The unique GUID.
		/// </value>
		public override Guid Guid => new Guid(ServiceGuid);

		/// <summary>
		/// The display name of the integration point in the AppMgmt dialog. Mandatory VAF Service property.
		/// </summary>
		/// <value>
		/// The display name.
		/// </value>
		public override string Name => ServiceDisplayName;

		/// <summary>
		/// The identifier of the extension instance.
		/// </summary>
		protected override string ExtensionInstanceId { get; } = "MF_SMART_METADATA";

		private AppTaskBatchProcessor BatchProcessor { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="MetadataPredictorIntelligenceService"/> class.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="application">The application instance it belongs to.</param>
		/// <param name="batchProcessor">The task processor instance.</param>
		public MetadataPredictorIntelligenceService(IOperationContext operationContext, MetadataPredictorApplication application, AppTaskBatchProcessor batchProcessor)
			: base(operationContext, application)
		{
			this.Application = application;
			this.BatchProcessor = batchProcessor;
			this.configurationMonitorByProviderId = new Dictionary<string, ConfigurationMonitor>();
			// Analytics starts without a logger. One is attached when a provider is constructed.
			this.analyticsService = new AnalyticsService(application.ApplicationContext, null);
		}

		/// <summary>
		/// Returns the default configuration of the service.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="instance">The instance.</param>
		/// <returns>The default configuration as a string.</returns>
		public override string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
		{
			// The default configuration comes from the configuration class and ignores the
			// instance name.
			return MetadataPredictorConfiguration.GetDefaultConfiguration();
		}

		/// <summary>
		///  Returns a a dashboard content as an JSON that must comply with the dashboard template
		///  dashboard_schema.json
		/// </summary>
		/// <param name="operationContext">Operation context.</param>
		/// <param name="instance">Instance name (empty string for default).</param>
		/// <returns>A token representation of the complete dashboard.</returns>
		public override string GetDashboardContent(IOperationContext operationContext, string instance)
		{
			var stopwatch = Stopwatch.StartNew();
			// The active provider may be null here. The generator receives it as is.
			var dashboardContent = MetadataPredictorDashboardGenerator.CreateInstanceDashboard(Application, this.activeProviderCanBeNull).ToString();

			this.analyticsService.CreateEvent(AnalyticsEvents.GenerateDashboard)
				.WithMetric(AnalyticsMetrics.ProcessingTime, stopwatch.ElapsedMilliseconds)
				.Send();

			return dashboardContent;
		}

		/// <summary>
		/// Create a new service instance. This method is called for the services that are enabled in the configuration. Be sure to use
		/// ApplicationExtensionServiceRestarter to guard your service for potentially being disabled.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <param name="config">The configuration.</param>
		/// <param name="hasConfigurationErrors">
		///   if set to <c>true</c> if there are any configuration errors.
		///   Typically used for internal logging by the service.
		/// </param>
		/// <returns>A domain service instance.</returns>
		public override IIntelligenceProvider Construct(string instanceName, IntelligenceServiceConfiguration<MetadataPredictorConfiguration> config, bool hasConfigurationErrors)
		{
			// The framework entry point always starts background tasks.
			return this.Construct(instanceName, config, hasConfigurationErrors, true);
		}

		/// <summary>
		/// Construct the service with optional auto start.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <param name="config">The configuration.</param>
		/// <param name="hasConfigurationErrors">if set to <c>true</c> configuration has errors.</param>
		/// <param name="autoStart">if set to <c>true</c> the background task will be created.</param>
		/// <returns>The enw created service.</returns>
		internal MetadataPredictorIntelligenceProvider Construct(
			string instanceName,
			IntelligenceServiceConfiguration<MetadataPredictorConfiguration> config,
			bool hasConfigurationErrors,
			bool autoStart)
		{
			// Each call replaces the active provider. The previous instance is not disposed here
			// and reports its own disposal through NotifyProviderDisposed.
			this.activeProviderCanBeNull = new MetadataPredictorIntelligenceProvider(
				this,
				instanceName,
				config,
				hasConfigurationErrors,
				this.Application,
				this.analyticsService);

			// Analytics events are logged through the active provider. The link is dropped again
			// when that provider is disposed.
			this.analyticsService.Logger = this.activeProviderCanBeNull;
			

			// When false, the provider is built without starting its background tasks on the batch
			// processor.
			if (autoStart)
			{
				this.activeProviderCanBeNull.StartBackgroundTasks(this.BatchProcessor);
			}

			return this.activeProviderCanBeNull;
		}

		/// <summary>
		/// Gets the configuration monitor for the provider.
		/// </summary>
		/// <param name="providerId">
		/// The provider instance identification.
		/// </param>
		/// <returns>The configuration monitor instance.
		/// </returns>
		internal ConfigurationMonitor GetConfigurationMonitor(string providerId)
		{
			// Monitors are created lazily, one per provider ID, and reused on later calls with the
			// same ID.
			if (!configurationMonitorByProviderId.ContainsKey(providerId))
			{
				configurationMonitorByProviderId[providerId] = new ConfigurationMonitor();
			}
			return configurationMonitorByProviderId[providerId];
		}

		/// <summary>
		/// Notifies the instance upon disposal of the provider and that it can no longer be worked with.
		/// </summary>
		/// <param name="provider">The provider.</param>
		internal void NotifyProviderDisposed(MetadataPredictorIntelligenceProvider provider)
		{
			// Only the currently active provider clears the shared references. An earlier provider
			// disposed after a newer one was constructed leaves the newer one in place.
			if (this.activeProviderCanBeNull == provider)
			{
				this.analyticsService.Logger = null;
				this.activeProviderCanBeNull = null;
			}
		}

		private Dictionary<string, ConfigurationMonitor> configurationMonitorByProviderId;
		private AnalyticsService analyticsService;
	
		/// <summary>
		/// Returns a terminology that this service provider provides.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="providerId">The suggestion provider identifier if present.</param>
		/// <returns>The terminology instance.</returns>
		public override ITerminology GetTerminology(IOperationContext operationContext, string providerId)
		{
			var terminology = new TerminologyRaw();
			var terms = new List<Term>();
			var learnablePropertyDefs = Utils.DetermineLearnablePropertyDefs(operationContext.TransactionVault, new SmartMetadataFlaggedFeatures(ApplicationContext));
			foreach (var pd in learnablePropertyDefs)
			{
				// One root term is added per learnable property, keyed by its GUID and named after
				// the property.
				terms.Add(new Term(pd.GUID, null, pd.Name, null, null));
			}

			// Terms are added as root types, so the terminology is a flat list with no hierarchy.
			terminology.Thesaurus.AddRootTermsAsTypes(terms.ToArray());
			return terminology;
		}

		/// <summary>
		/// The overridden behaviour to trigger training manually on the configuration save.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="instance">The instance.</param>
		/// <param name="inputs">Custom command request data.</param>
		/// <returns>The process report.</returns>
		public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
		{
			if (this.activeProviderCanBeNull != null)
			{
				// The save inputs must contain the configuration text under "text". It is parsed
				// here to decide on syncing before the base save stores it.
				var payload = inputs["text"] as string;
				var newConfiguration = ConfigurationManager.LoadConfigurationFromData<IntelligenceServiceConfiguration<MetadataPredictorConfiguration>>(this, payload);
				if (!newConfiguration.Declaration.Enabled)
				{
					this.ValidateAndSyncConfiguration(operationContext, instance, newConfiguration);
				}
			}

			// The base save runs after the sync attempt. Statuses and commands are read afterwards
			// so that the response reflects the stored configuration.
			base.SaveConfigurationExtensionMethodImpl(operationContext, instance, inputs);
			var statuses = this.GetServiceSubDomainStatus(operationContext, instance);

			return this.ConfigurationManager.SerializeObject(
				this,
				new ConfigurationDomainCommandResponse
				{
					Directives = new List<IClientDirective>
					{
						new UpdateStatusSummary
						{
							StatusSummary = statuses
						},
						new UpdateCommands
						{
							DomainId = this.GetDomainId(""),
							Commands = this.GetServiceCommands(operationContext)
						}
					}
				});
		}

		/// <summary>
		/// Runs additional configuration tests and report validation findings if any.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="instance">The instance.</param>
		/// <param name="newConfiguration">The new configuration.</param>
		/// <returns>The validation findings if any.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Resources disposed by the caller.")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA1031:Do not catch general exception types", Justification = "Intentional. See comment below.")]
		public override IEnumerable<ValidationFinding> RunCustomValidation(
			IOperationContext operationContext,
			string instance,
			IntelligenceServiceConfiguration<MetadataPredictorConfiguration> newConfiguration)
		{
			//Validations for Metadata prediction-specific suggestions config
			//Checks for duplicate metadata suggestion configuration based on PropertyDefID
			var duplicateMetadataDeclarations = from mdsDecl in newConfiguration.Declaration.Suggestions
											  group mdsDecl by mdsDecl.PropertyDefId into g
											  where g.Count() > 1
											  select g;

			// Declarations whose property ID did not resolve share a null key and are skipped.
			// Only resolved duplicates are reported, using the property's aliases.
			foreach (var duplicateMetadataDeclaration in duplicateMetadataDeclarations)
			{
				//If two or more configuration items with the same Property Def ID exist,
				//we need to check whether they resolve to the same property because of possible alias duplication
				if (duplicateMetadataDeclaration.Key.HasValue)
				{
					var propertyDef = operationContext.TransactionVault.PropertyDefOperations.GetPropertyDefAdmin(duplicateMetadataDeclaration.Key.Value);

					yield return new ValidationFinding(
						ValidationFindingType.Warning,
						$"MetadataSuggestionDeclaration",
						propertyDef.SemanticAliases.Value,
						"Property Definition",
						$"There are duplicate properties configured with the same resolved ID: {duplicateMetadataDeclaration.Key}.");
				}
			}

			//Flag checks and initialization
			var flaggedFeatures = new SmartMetadataFlaggedFeatures(ApplicationContext);

			// This starts as true, so the class restriction check below depends only on the
			// feature flag when the custom classification property feature is off.
			bool isClassifierConfigured = true;

			//Validations for resolution of property items that are set for only specific features
			var classificationProperty = (newConfiguration.CustomConfiguration as MetadataPredictorConfiguration).ClassificationProperty;

			if (flaggedFeatures.CanUseCustomClassificationProperty)
			{
				if (classificationProperty == null ||
				   classificationProperty.IsEmpty ||
				   !classificationProperty.IsResolved)
				{
					isClassifierConfigured = false;
				}

				// GetPropertyDef throws COMException when no property definition has that ID. Such
				// an ID counts as an unresolved classifier.
				try
				{
					if (classificationProperty != null)
					{
						operationContext.TransactionVault.PropertyDefOperations.GetPropertyDef(classificationProperty.ID);
					}
				}
				catch (COMException)
				{
					isClassifierConfigured = false;
				}

				if (!isClassifierConfigured)
				{
					yield return new ValidationFinding(
						ValidationFindingType.Warning,
						instance,
						"Classification Property",
						"Classification Property",
						$"The \"Classification Property\" could not be resolved.");
				}
			}

			//Validations for Metadata prediction-specific additional property configurations
			if ((newConfiguration.CustomConfiguration as MetadataPredictorConfiguration)?.AdditionalPropertyConfigurations?.Count > 0)
			{
				//Checks existance of duplicate mandatory configuration based on 
				var duplicateMandatoryConfigurations = from mdsDecl in (newConfiguration.CustomConfiguration as MetadataPredictorConfiguration).AdditionalPropertyConfigurations
													   group mdsDecl by mdsDecl?.Property.ID ?? -1 into g
													   where g.Count() > 1
													   select g;

				// Entries that are themselves null are grouped under -1, so several null entries
				// also count as a duplicate group.
				foreach (var duplicateMetadataDeclaration in duplicateMandatoryConfigurations)
				{
					yield return new ValidationFinding(
						ValidationFindingType.Warning,
						$"AdditionalPropertyConfiguration",
						duplicateMetadataDeclaration.FirstOrDefault().Property.Alias,
						"Additional property configuration",
						$"There are duplicate properties configured with the same resolved ID: {duplicateMetadataDeclaration.Key}.");
				}

				//Additional property configuration related validations, like patterns and available data types
				foreach (var additionalPropertyConfiguration in (newConfiguration.CustomConfiguration as MetadataPredictorConfiguration).AdditionalPropertyConfigurations)
				{
					var pattern = additionalPropertyConfiguration?.Pattern;

					if (flaggedFeatures.CanLearnPatterns && !string.IsNullOrWhiteSpace(pattern))
					{
						var property = additionalPropertyConfiguration.Property;

						//We need to check the data type as Regexes are only applicable for text, lookup and multi-select lookup fields
						var dataType = operationContext.TransactionVault.PropertyDefOperations.GetPropertyDefAdmin(property.ID).PropertyDef.DataType;
						// A wrong data type only adds a warning. The pattern is still checked for
						// syntax and for the value group below.
						if (!dataType.Equals(MFDataType.MFDatatypeText) &&
							!dataType.Equals(MFDataType.MFDatatypeLookup) &&
							!dataType.Equals(MFDataType.MFDatatypeMultiSelectLookup))
						{
							yield return new ValidationFinding(
								ValidationFindingType.Warning,
								instance,
								property.ToString(),
								"Additional property configuration",
								$"Regular expression cannot be used with the property: {property}");
						}

						//We need to check the validity of the Regex pattern. From "Remarks" section of the:
						//https://docs.microsoft.com/en-us/dotnet/api/system.text.regularexpressions.regex.match?view=netframework-4.7.2#System_Text_RegularExpressions_Regex_Match_System_String_
						string regexError = null;
						try
						{
							// Matching against an empty string is enough to make the pattern
							// parse. Invalid syntax surfaces as ArgumentException, and the input
							// itself does not matter.
							Regex.Match("", pattern);
						}
						catch (ArgumentException ex)
						{
							regexError = ex.Message;
						}

						if (regexError != null)
						{
							yield return new ValidationFinding(
								ValidationFindingType.Warning,
								instance,
								property.Alias,
								"Additional property configuration",
								$"Property has an invalid regular expression: {regexError}");
						}
						//We need to check whether the given regular expression contains "(?<value> ... )" group,
						//otherwise predictions will not be able to deduce the value from the result (hence this check is done as the last)
						else if (pattern.IndexOf("(?<value>") < 0)
						{
							yield return new ValidationFinding(
								ValidationFindingType.Warning,
								instance,
								property.Alias,
								"Additional property configuration",
								$"Property has a syntactically correct pattern, but it is missing a capturing group named \"value\"");
						}
					}

					// Class restrictions are looked up in the classification property's value
					// list, so they are checked only when that property resolved above.
					if ((flaggedFeatures.CanUseCustomClassificationProperty && isClassifierConfigured)
						&& additionalPropertyConfiguration?.ClassRestrictions != null)
					{
						foreach (var mfid in additionalPropertyConfiguration.ClassRestrictions)
						{
							var valueListItemIsResolved = false;
							try
							{
								var valueListItem = operationContext.TransactionVault.ValueListItemOperations.GetValueListItemByID(operationContext.TransactionVault.PropertyDefOperations.GetPropertyDef(classificationProperty.ID).ValueList, mfid.ID);
								// A finding is raised when the value list item's GUID differs from
								// the configured GUID. A missing item gives a null GUID, which
								// also differs.
								if (valueListItem?.ItemGUID != mfid.Guid)
								{
									valueListItemIsResolved = true;
								}
							}
							catch (Exception)
							{
								// Any lookup failure, such as an unknown item ID, is reported as a
								// finding for this restriction instead of aborting validation.
								valueListItemIsResolved = true;
							}

							if (valueListItemIsResolved)
							{
								yield return new ValidationFinding(
									ValidationFindingType.Warning,
									instance,
									mfid.ToString(),
									"Additional property configuration - Class Restrictions",
									"There are invalid class restrictions.");

							}
						}
					}
				}
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "VSTHRD200:Use \"Async\" suffix in names of methods that return an awaitable type", Justification = "Such methods in API.")]
		private async Task<string> TrainNowImplAsync(IOperationContext operationContext, string instance, string method)
		{
			// While any application instance is reported as outdated, no training is started. The
			// client is only told to reload the dashboard.
			var provider = this.activeProviderCanBeNull;
			if (provider == null)
			{
				return CreateRefreshDashboardDirective(instance);
			}
			var outdatedInstances = provider.DashboardData.OutdatedApplications;
			if (outdatedInstances.Any())
			{
				return CreateRefreshDashboardDirective(instance);
			}

			var modelId = ParseModelIdentifierFromCommand(method);
			// The command's model identifier selects which model is retrained.
			await provider.TrainNowAsync(modelId);
			return CreateRefreshDashboardDirective(instance);
		}

		private string ShowStatusDetailsImpl(IOperationContext operationContext, string instance, string method)
		{
			// The command suffix identifies which model's status details are shown in the modal
			// dashboard.
			var modelId = ParseModelIdentifierFromCommand(method);
			var details = MetadataPredictorDashboardPopupGenerator.GenerateStatusDetailsContent(this.activeProviderCanBeNull, modelId);
			return ConfigurationManager.SerializeObject(this,
				new ConfigurationDomainCommandResponse
				{
					Directives = new List<IClientDirective>
					{
						new ShowModalDashboard()
						{
							Content = details
						}
					}
				});
		}

		/// <summary>
		/// Refreshes the dashboard and models status, and finally sends the updated content back to the client.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="instance">The instance.</param>
		/// <returns></returns>
		private string RefreshDashboardAndStatusImpl(IOperationContext operationContext, string instance)
		{
			// This blocks until the status update finishes, so the statuses and dashboard content
			// built below reflect the refreshed state.
			this.activeProviderCanBeNull?.UpdateStatusAsync().GetAwaiter().GetResult();
			var statuses = this.GetServiceSubDomainStatus(operationContext, instance);

			return ConfigurationManager.SerializeObject(
				this,
				new ConfigurationDomainCommandResponse
				{
					Directives = new List<IClientDirective>
					{
						new UpdateStatusSummary
						{
							StatusSummary = statuses
						},
						new UpdateCommands
						{
							DomainId = this.GetDomainId(""),
							Commands = this.GetServiceCommands(operationContext)
						},
						new UpdateDashboardContent()
						{
							Content = this.GetDashboardContent(operationContext, instance)
						}
					}
				});
		}

		/// <summary>
		/// Validates the and sync configuration (provider instance).
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="instance">The context.V.</param>
		/// <param name="currentConfig">The current configuration.</param>
		private void ValidateAndSyncConfiguration(IOperationContext operationContext, string instance, IntelligenceServiceConfiguration<MetadataPredictorConfiguration> currentConfig)
		{
			// Any warning blocks the sync, not only errors. Every finding raised in
			// RunCustomValidation is a warning, so any of them keeps the backend on its previous
			// settings.
			if (!this.ValidateConfiguration(operationContext, instance, currentConfig).Any(x => x.Type == ValidationFindingType.Error || x.Type == ValidationFindingType.Warning) &&
				this.activeProviderCanBeNull != null)
			{
				this.activeProviderCanBeNull.ConfigureRemoteServiceAsync(currentConfig).GetAwaiter().GetResult();
			}
		}

		/// <summary>
		/// Creates a response that instructs the client to refresh the dashboard (since the service outdated).
		/// </summary>
		/// <param name="instance">The instance.</param>
		/// <returns>The response command.</returns>
		private string CreateRefreshDashboardDirective(string instance)
		{
			// The refresh directive targets the default domain, which is identified by an empty
			// instance name.
			return ConfigurationManager.SerializeObject(this,
			new ConfigurationDomainCommandResponse
			{
				Directives = new List<IClientDirective>
					{
						new RefreshDashboard()
						{
							DomainId = this.GetDomainId(""),
						}
					}
			});
		}

		/// <summary>
		/// Gets the service commands. This method is called whenever the UI requests domain commands and can
		/// be freely populated with commands on the request. The commands can be either default or extension
		/// methods, domain, object or page specific. Note that the request may be external and the
		/// more information you can add to the request the better you can customize the commands.
		/// </summary>
		/// <param name="operationContext">Operation context.</param>
		/// <returns>A list containing the service commands.</returns>
		public override List<IConfigurationDomainCommand> GetServiceCommands(IOperationContext operationContext)
		{
			var commands = base.GetServiceCommands(operationContext);

			// The refresh command is always offered, even when no provider is active.
			commands.Add(CreateCommand(ActionRefreshDashboardCmd));

			// Model-specific commands exist only while a provider is active and has display
			// statuses.
			if (this.activeProviderCanBeNull != null)
			{
				var statuses = this.activeProviderCanBeNull.DashboardData.DisplayStatuses;
				// Both command kinds go into one set so that ids repeated across statuses are
				// added to the command list only once.
				var controlIds = new HashSet<string>();

				if (statuses != null && statuses.Any())
				{
					foreach (var status in statuses)
					{
						var modelId = status.GetAsModelIdentifier();
						var isUniversalLanguageId = modelId.LanguageId == MFModelId.UniversalLanguageId;

						// The train command leaves out the property ID, and the language too when
						// it is universal. Statuses that differ only in those collapse into one
						// command, and the HashSet keeps a single copy.
						controlIds.Add(Utils.CreateModelSpecificCommand(
							ActionTrainNowCmd,
							new MFModelId(isUniversalLanguageId ? null : modelId.LanguageId, null, modelId.ClassId, modelId.ClassPropertyId)));

						controlIds.Add(Utils.CreateModelSpecificCommand(
							ActionShowStatusDetailsCmd,
							modelId));
					}
				}

				foreach (var controlId in controlIds)
				{
					commands.Add(CreateCommand(controlId));
				}
			}

			return commands;
		}

		/// <summary>
		/// Executes the caller to execute the request user provided method.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="instance">The instance.</param>
		/// <param name="method">The custom method.</param>
		/// <param name="inputs">Custom command request data.</param>
		/// <returns>The process report.</returns>
		public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
		{
			if (method == ActionRefreshDashboardCmd)
			{
				return RefreshDashboardAndStatusImpl(operationContext, instance);
			}

			// Model-specific commands carry a suffix after the base name, so they are matched by
			// prefix. The refresh command has no suffix and is matched exactly above.
			if (method.StartsWith(ActionTrainNowCmd))
			{
				this.analyticsService
					.CreateEvent(AnalyticsEvents.TrainNow)
					.Send();

				return TrainNowImplAsync(operationContext, instance, method).GetAwaiter().GetResult();

			}

			if (method.StartsWith(ActionShowStatusDetailsCmd))
			{
				this.analyticsService
					.CreateEvent(AnalyticsEvents.ShowDetails)
					.Send();

				return ShowStatusDetailsImpl(operationContext, instance, method);
			}

			return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
		}

		/// <summary>
		/// Creates the command.
		/// </summary>
		/// <param name="commandId">The command identifier.</param>
		/// <returns></returns>
		private ConfigurationDomainCommand CreateCommand(string commandId)
		{
			return new ConfigurationDomainCommand()
			{
				ID = commandId,
				ExtensionMethod = new MethodSourceDefinition(
						new ExtendedVaultExtensionMethodSource()
						{
							Read = this.GetExtendedVaultExtensionMethodCall(this.activeProviderCanBeNull?.Name, commandId)
						})
			};
		}

		/// <summary>
		/// Parses the model identifier parameters from the command.
		/// </summary>
		/// <param name="commandId">The command identifier.</param>
		/// <returns>The instance of <see cref="MFModelId"/> structure.</returns>
		private MFModelId ParseModelIdentifierFromCommand(string commandId)
		{
			// Splitting on '_' expects the prefix, then language, "p" plus property ID, "c" plus
			// class ID, and optionally "cp" plus class property ID. For example,
			// "ActionTrainNowCmd__p12_c5" gives language null, property 12 and class 5. Ids with
			// fewer than four segments throw IndexOutOfRangeException.
			var cmdSplit = commandId.Split('_');

			// "universal" (empty) routes us to all other models for that class.
			var languageCode = cmdSplit[1];
			if (string.IsNullOrWhiteSpace(languageCode))
			{
				languageCode = null;
			}

			// Try to resolve the model based on the property definition and class.
			// Will be used for deletion of old model+instance combinations.
			int? propertyId = default;
			var propertyIdStr = cmdSplit[2];
			if (propertyIdStr.StartsWith("p") && propertyIdStr.Length > 1)
			{
				// The text after "p" must be an integer, otherwise Convert.ToInt32 throws
				// FormatException. A bare "p" leaves the property ID null.
				propertyId = Convert.ToInt32(propertyIdStr.Substring(1));
			}

			int? classId = default;
			var classIdStr = cmdSplit[3];
			if (classIdStr.StartsWith("c") && classIdStr.Length > 1)
			{
				classId = Convert.ToInt32(classIdStr.Substring(1));
			}

			int classPropertyPropertyId = 100; //<note> this should not be used
			// The class property segment is optional. Without it, or without a number after "cp",
			// the value stays at 100.
			if (cmdSplit.Length == 5)
			{
				var classPropertyIdStr = cmdSplit[4];
				if (classPropertyIdStr.StartsWith("cp") && classPropertyIdStr.Length > 2)
				{
					classPropertyPropertyId = Convert.ToInt32(classPropertyIdStr.Substring(2));
				}
			}

			return new MFModelId(languageCode, propertyId, classId, classPropertyPropertyId);
		}

		/// <summary>
		/// A service custom message could be handled by an application running the
		/// application framework. Handle the multi-server task.
		/// </summary>
		/// <param name="job">The job.</param>
		public void RunListSyncTask(TaskProcessorJob job)
		{
			// Without an active provider, the job is ignored.
			this.activeProviderCanBeNull?.RunTask(this.BatchProcessor, job);
		}

		#region IDisposable Support
		private bool disposed = false;

		/// <summary>
		/// Finalizes an instance of the <see cref="MetadataPredictorIntelligenceService"/> class.
		/// </summary>
		~MetadataPredictorIntelligenceService()
		{
			Dispose(false);
		}

		/// <summary>
		/// Releases all resources used by this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Explicit disposal already released everything, so the finalizer is no longer needed.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing">
		/// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// The finalizer path passes false, which skips touching the provider and the
				// analytics service, since they may already be finalized.
				if (disposing)
				{
					this.activeProviderCanBeNull?.Dispose();
					this.analyticsService.Logger = null;
					this.activeProviderCanBeNull = null;
				}

				// This is set regardless of the disposing flag, so a later Dispose call after the
				// finalizer path, or a second Dispose, does nothing.
				disposed = true;
			}
		}
		#endregion
	}
}
