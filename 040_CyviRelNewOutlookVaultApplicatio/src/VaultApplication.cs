/*
 * Runs the vault application that connects the vault to Microsoft Graph and Outlook through a set
 * of task queues, a license check and a client-facing extension method. InitializeApplication
 * builds the Graph client from configuration and sets the license flag. StartApplication creates
 * the helpers, queues a subscription validation task and starts a background loop that keeps
 * re-checking the license. StartOperations re-queues conversation handling when saved
 * conversations exist in named value storage. OnConfigurationUpdated rebuilds the client and
 * records federated authentication configurations that are no longer active.
 * UninitializeApplication stops the license loop and waits for it before the base teardown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Graph;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using CyviRel.NewOutlook.VaultApplication.Data;
using CyviRel.NewOutlook.VaultApplication.Dashboards;
using CyviRel.NewOutlook.VaultApplication.Factory;
using CyviRel.NewOutlook.VaultApplication.Util;
using SolviVio;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Core;
using SolviVio.MultiserverMode;
using Newtonsoft.Json;
using SolviVio.AppTasks;
using MFilesAPI;
using CyviRel.NewOutlook.VaultApplication.Configuration.FederatedAuthenticationConfigurations;
using JsonSerializer = System.Text.Json.JsonSerializer;
using System.Security.Cryptography;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using CyviRel.NewOutlook.VaultApplication.Data.FederateAuthenticationScope;
using static CyviRel.NewOutlook.VaultApplication.Data.ClientConfigurationsResponse;


namespace CyviRel.NewOutlook.VaultApplication
{
	/// <summary>
	/// Vault application class; this class is instantiated by M-Files and manages the configuration and background operations.
	/// </summary>
	/// <remarks>Running on M-Files Server 24.2 or newer it is recommended to inherit from SolviVio.Extensions.ConfigurableVaultApplicationBase for multiserver mode support.</remarks>
	public partial class VaultApplication : ConfigurableVaultApplicationBase<VaultAppConfiguration>
	{
		/// <summary>
		/// Null whenever Authorization is not configured; otherwise rebuilt on initialization and
		/// when the timeout, authorization or tenant changes, with the previous instance disposed
		/// first.
		/// </summary>
		private GraphServiceClient graphClient;
		private const string Separator = ";";
		/// <summary>
		/// Feature value passed to DoesLicenseHaveFeature; the license counts as valid only when
		/// the call returns exactly this value.
		/// </summary>
		private const uint Outlook = 1024;
		private const string NotificationUrl = "new_message_notification";
		private const string LifecycleUrl = "subscription_lifecycle_management";
		private const string Webhook = "webhook/";
		private const int SubscriptionLifeTime = 4230;
		/// <summary>
		/// Assigned in StartApplication, and StartOperations reads it, so it stays null until
		/// StartApplication has run.
		/// </summary>
		public Util.NamedValueStorageHelper NamedValueStorageHelper { get; set; }

		#region taskQueues

		public const string SavedToMFilesCategory = "Saved to M-Files";

		/// <summary>
		/// Tag Category Queue
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential, MaxConcurrency = 5)]
		public const string CategoryTaggingQueueId = $"NewOutlook.VaultApplication.CategoryTagging";

		/// <summary>
		/// StartApplication adds one ValidateSubscription task to this queue on every application
		/// start.
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
		public const string SubscriptionValidationQueueId = $"NewOutlook.VaultApplication.SubscriptionValidation";
		
		/// <summary>
		/// Handles the Life Cycle notifications from Microsoft
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
		public const string LifeCycleNotificationsQueueId = $"NewOutlook.VaultApplication.LifeCycleNotifications";
		
		/// <summary>
		/// Handles notifications about new email messages from Microsoft
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
		public const string MessageNotificationsQueueId = $"NewOutlook.VaultApplication.MessageNotifications";

		/// <summary>
		/// Handles notification when new attachment on message appears
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
		public const string NotificationHandlingQueueId = $"NewOutlook.VaultApplication.NotificationHandling";

		public const string ValidateSubscriptionsTaskType = "ValidateSubscription";

		/// <summary>
		/// Used on backend to process tasks of transferring emails to M-files
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
		public const string MessageSavingQueueId = $"NewOutlook.VaultApplication.MessageSaving";

		/// <summary>
		/// Used on backend to process tasks of transferring conversations to m-files
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
		public const string ConversationHandlingQueueId = $"NewOutlook.VaultApplication.ConversationHandlingQueueId";


		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
		public const string ConversationSavingQueueId = $"NewOutlook.VaultApplication.ConversationSavingQueueId";

		/// <summary>
		/// Resolves all groups as a list of email addresses, because direct export to calendar does not support it.
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
		public const string ResolveGroupsAsRecipientQueueId = $"NewOutlook.VaultApplication.ResolveGroupsAsRecipientQueueId"; 


		/// <summary>
		/// Paired with ConversationHandlingQueueId in StartOperations when saved conversations are
		/// found at startup.
		/// </summary>
		public const string ConversationHandlingTaskType = "ConversationHandlingTaskType";
		public const string ConversationSavingTaskType = "ConversationSavingTaskType";
		public const string MessageSavingTaskType = "MessageSaving";
		public const string UpdateEmailCategoryTagTaskType = "UpdateEmailCategoryTag";
		public const string LifeCycleNotificationsTaskType = "LifeCycleNotifications";
		public const string MessageNotificationsTaskType = "MessageNotifications";
		public const string NotificationHandlingTaskType = "NotificationHandling";
		public const string ResolveGroupsAsRecipientTask = "ResolveGroupsAsRecipient";
		#endregion
		
		
		/// <summary>
		/// Written by InitializeApplication and by the background license loop.
		/// GetClientConfigurations refuses every request while it is false, and the loop uses it to
		/// choose its next delay.
		/// </summary>
		private bool ValidLicense { get; set; }
		/// <summary>
		/// Kept so UninitializeApplication can block until the loop has ended after cancellation.
		/// </summary>
		private Task LicenseValidationTask { get; set; }
		private CancellationTokenSource CancellationTokenSource { get; set; }
		/// <summary>
		/// Static, so the value is shared by every instance of this class in the process; set in
		/// InitializeApplication.
		/// </summary>
		private static string VaultGuid { get; set; }
		private AvsAddInSettingsDashboardRenderer AddInSettingsDashboardRenderer { get; set; }
		private string Version { get; set; }

		/// <summary>
		/// The base install runs first; any exception from writing the add-in settings is
		/// swallowed, so installation finishes without them.
		/// </summary>
		protected override void InstallApplication(Vault vault)
		{
			base.InstallApplication(vault);
			
			try
			{
				AvsHelper.AddAddInSettings(vault.NamedValueStorageOperations);
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// The base uninstall runs first; a failure to remove the add-in settings is ignored and
		/// does not stop uninstallation.
		/// </summary>
		protected override void UninstallApplication(Vault vault)
		{
			base.UninstallApplication(vault);
			
			try
			{
				AvsHelper.RemoveAddInSettings(vault.NamedValueStorageOperations);
			}
			catch (Exception)
			{
			}
		}

		public void StartBackgroundTask(Vault vault, CancellationToken token)
		{
			Logger.Info($"Que validate license local task.");
			// The token is also passed to Task.Run, so a token that is already cancelled prevents
			// the loop from starting at all.
			LicenseValidationTask = Task.Run(async () => await ValidateLicenseLocalTask(vault, token), token);
		}

		private async Task ValidateLicenseLocalTask(Vault vault, CancellationToken token)
		{
			Logger.Info($"Start {nameof(ValidateLicenseLocalTask)}");
			// Each pass validates at once, then waits. If it is licensed, the next check is 24
			// hours later; if not, 1 hour later, so a newly added license is noticed within about
			// an hour.
			while (true)
			{
				if (token.IsCancellationRequested)
				{
					break;
				}

				ValidateLicense(vault);

				try
				{
					if (ValidLicense)
					{
						Logger.Info($"Scheduling next run of {nameof(ValidateLicenseLocalTask)} at {DateTime.UtcNow.AddHours(24)}");
						await Task.Delay(TimeSpan.FromHours(24), token);
					}
					else
					{
						Logger.Info($"Scheduling next run of {nameof(ValidateLicenseLocalTask)} at {DateTime.UtcNow.AddHours(1)}");
						await Task.Delay(TimeSpan.FromHours(1), token);
					}	
				}
				
				catch (TaskCanceledException)
				{
					Logger.Info($"{nameof(ValidateLicenseLocalTask)} was canceled.");
					break;
				}
				catch (Exception e)
				{
					Logger.Error($"{nameof(ValidateLicenseLocalTask)} error: {e}");
				}
			}

			Logger.Info($"End {nameof(ValidateLicenseLocalTask)}");
		}

		private void ValidateLicense(Vault vault)
		{
			try
			{
				// On any exception the flag becomes false, so client requests are refused until a
				// later pass succeeds.
				ValidLicense = vault.DoesLicenseHaveFeature(Outlook) == Outlook;
				Logger.Info($"Task {nameof(ValidLicense)}: {ValidLicense}");
			}
			catch (Exception e)
			{
				ValidLicense = false;
				Logger.Error(e, $"Error in license validation.");
			}
		}


		protected override void InitializeApplication(Vault vault)
		{
			base.InitializeApplication(vault);

			Logger?.Info($"InitializeApplication from vault (ID: {vault?.GetGUID()})");

			// The old client is disposed before a new one is built, so a re-initialization never
			// keeps two clients alive.
			graphClient?.Dispose();
			graphClient = null;

			// ServicePointManager.SecurityProtocol is process-wide, so this affects every outgoing
			// connection in the process. It is not reset when the option is later turned off.
			if (Configuration.EnforceTls12)
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				Logger?.Debug($"Enforced securityProtocol to TLS 1.2");
			}

			if (Configuration.Authorization.IsConfigured)
			{
				graphClient = ClientFactory.CreateGraphClient(Configuration.TenantId, Configuration.Authorization, Configuration.RequestTimeout, Logger);
			}

			VaultGuid = vault.GetGUID();

			// Sets the initial license flag at once, so requests can be served before the
			// background loop's first pass.
			if (vault.DoesLicenseHaveFeature(Outlook) == Outlook)
			{
				ValidLicense = true;
				Logger.Info($"Validate: true");
			}
			else
			{
				ValidLicense = false;
				Logger.Info($"Validate: false");
			}

			Util.FederatedAuthenticationScopeHelper.UpdateCurrentStates(vault.NamedValueStorageOperations, true);
		}

		public override void StartOperations(Vault vaultPersistent)
		{
			base.StartOperations(vaultPersistent);

			// Reads the saved conversation entries from the permanent vault; a null result counts
			// as zero in the log and queues nothing.
			var namedValues = NamedValueStorageHelper.GetAllConversations(PermanentVault.NamedValueStorageOperations);

			Logger.Info($"Active conversation saving count: {namedValues?.Names.Count ?? 0}");

			if (namedValues != null)
			{
				if (namedValues.Names.Count > 0)
				{
					Logger.Info($"Start conversation saving task queue.");

					// Runs before AddTask, so restarting does not add a second conversation
					// handling task next to one that is already queued.
					CancelFutureExecutions(ConversationHandlingQueueId,ConversationHandlingTaskType);

					TaskManager.AddTask(PermanentVault, ConversationHandlingQueueId, ConversationHandlingTaskType);
				}
			}
		}
		

		/// <summary>
		/// Exceptions from queueing or from starting the loop are logged rather than thrown, so
		/// base.StartApplication still runs.
		/// </summary>
		protected override void StartApplication()
		{
			FederatedAuthenticationScopeDashboardContentRenderer = new FederatedAuthenticationScopeDashboardContentRenderer(PermanentVault);
			NamedValueStorageHelper = new Util.NamedValueStorageHelper();
			CancellationTokenSource = new CancellationTokenSource();
			AddInSettingsDashboardRenderer = new AvsAddInSettingsDashboardRenderer(PermanentVault);

			
			try
			{
				TaskManager.AddTask(PermanentVault, SubscriptionValidationQueueId, ValidateSubscriptionsTaskType);
				StartBackgroundTask(PermanentVault, CancellationTokenSource.Token);
			}
			catch (Exception ex)
			{
				Logger.Error($"Could not start tasks: {ex}");
			}
			base.StartApplication();
		}

		protected override void OnConfigurationUpdated(VaultAppConfiguration oldConfiguration, bool isValid, bool updateExternals)
		{
			base.OnConfigurationUpdated(oldConfiguration, isValid, updateExternals);
			
			Logger.Info($"Entering OnConfigurationUpdated");
			if (isValid & updateExternals)
			{
				// Runs only when the new configuration is valid and external updates were
				// requested. Changing the timeout, authorization or tenant ID rebuilds the client;
				// other setting changes keep the current one.
				if (oldConfiguration.RequestTimeout != Configuration.RequestTimeout || !oldConfiguration.Authorization.Equals(Configuration.Authorization) || (!string.Equals(Configuration.TenantId, oldConfiguration?.TenantId)))
				{
					graphClient?.Dispose();
					graphClient = null;

					if (Configuration.Authorization.IsConfigured)
					{
						graphClient = ClientFactory.CreateGraphClient(Configuration.TenantId, Configuration.Authorization, Configuration.RequestTimeout, Logger);
					}
				}
			}

			// True when exactly one of the old and new tenant IDs is null, or both are set and
			// differ. Example: "A" to null gives true, null to null gives false, and "A" to "A"
			// gives false.
			bool tenantSwitch = (oldConfiguration?.TenantId == null) != (Configuration?.TenantId == null) ||
			                    (oldConfiguration?.TenantId != null && Configuration?.TenantId != null && !oldConfiguration.TenantId.Equals(Configuration.TenantId));

			// The stale-configuration bookkeeping below runs only when the federated
			// authentication list changed in length or content, or the tenant switched.
			if (Configuration.FederatedAuthenticationConfigurations.Count != oldConfiguration.FederatedAuthenticationConfigurations.Count
			    || !Configuration.FederatedAuthenticationConfigurations.SequenceEqual(oldConfiguration.FederatedAuthenticationConfigurations)
			    || tenantSwitch)
			{
				var foundStalerConfigs = new List<System.Tuple<System.String, FederatedAuthenticationConfiguration>>();
				// Stored stale entries are pairs of tenant ID and configuration; the copy taken
				// before any edits is compared at the end to decide whether to write.
				var stales = Util.NamedValueStorageHelper.GetStaleConfigs(PermanentVault.NamedValueStorageOperations) ?? new List<Tuple<string, FederatedAuthenticationConfiguration>>();
				var originalStalesBefore = stales.ToList();

				// A configuration that appears again in the new list is active again, so its
				// stored stale entry is collected and removed. Exists stops at the first equal
				// entry, and that entry is captured through foundStale.
				foreach (var newConfig in Configuration.FederatedAuthenticationConfigurations)
				{
					Tuple<string, FederatedAuthenticationConfiguration> foundStale = null;
					if (stales?.Exists((staleConfig) =>
					    {
						    if (staleConfig.Item2.Equals(newConfig))
						    {
							    foundStale = staleConfig;
							    return true;
						    }

						    return false;
					    }) ?? false)
					{
						foundStalerConfigs.Add(foundStale);
					}
				}

				foundStalerConfigs.ForEach((stale) => stales.Remove(stale));

				// On a tenant switch, every Entra ID configuration is marked stale under the old
				// tenant ID, with "" standing for a missing old tenant.
				if (tenantSwitch)
				{
					foreach (var config in Configuration.FederatedAuthenticationConfigurations)
					{
						if (config.IdpType == "Entra ID")
						{
							stales.Add(Tuple.Create(oldConfiguration?.TenantId ?? "", config));
						}
					}
				}

				// Loads the federated authentication scope stored under the "*:Windows:Outlook"
				// key, which the next loop checks old configurations against.
				var fedAuthenticationScopeData = JsonConvert.DeserializeObject<FederatedAuthenticationScope>(Util.NamedValueStorageHelper.GetFederatedAuthenticationSettings(PermanentVault.NamedValueStorageOperations).Value["*:Windows:Outlook"].ToString());

				// An old configuration becomes stale only if it is absent from the new list and
				// still present in the Outlook scope.
				foreach (var oldConfig in oldConfiguration.FederatedAuthenticationConfigurations)
				{
					if (!(Configuration?.FederatedAuthenticationConfigurations?.Exists((newConfig) => oldConfig?.Equals(newConfig) ?? false) ?? false)
					    && Util.FederatedAuthenticationScopeHelper.FindConfigurationInOutlookScope(fedAuthenticationScopeData, oldConfig, oldConfiguration))
					{
						stales.Add(Tuple.Create(oldConfiguration?.TenantId ?? "", oldConfig));
					}
				}

				// Stale entries may belong to one tenant only. If two or more distinct tenant IDs
				// appear, nothing is written and an error is logged.
				bool multipleTenantsFound = stales.Select((stale) => stale.Item1).Distinct().Count() > 1;
				if (multipleTenantsFound)
				{
					Logger.Error($"Failed to update stale federated authentication configurations, because", $" two different tenant IDs were found in them.");
				}
				else
				{
					// Writes only when the list differs from what was read, in order or content.
					// Distinct drops duplicate pairs, because Tuple compares its items by value.
					if (!stales.SequenceEqual(originalStalesBefore))
					{
						this.GetTransactionRunner().Run((Vault transactionalVault) =>
						{
							Util.NamedValueStorageHelper.SetStaleConfigs(stales.Distinct().ToList(), transactionalVault.NamedValueStorageOperations);
						});
					}
				}
				
				// Set whenever this branch runs, including when the tenant check blocked the write
				// or nothing changed.
				VaultApplicationState.FaConfigurationUpdated = true;
			}
		}

		/// <summary>
		/// Concat is lazy: the base findings, the configuration's own findings and, only when
		/// authorization is configured, the authorization findings are produced when the caller
		/// enumerates them.
		/// </summary>
		protected override IEnumerable<ValidationFinding> CustomValidation(Vault vault, VaultAppConfiguration config)
		{
			IEnumerable<ValidationFinding> validationFindings = base.CustomValidation(vault, config);

			validationFindings = validationFindings.Concat(config.Validate());
			
			if (config.Authorization.IsConfigured)
			{
				validationFindings = validationFindings.Concat(config.Authorization.ValidateConfiguration());
			}

			return validationFindings;
		}

		protected override void UninitializeApplication(Vault vault)
		{
			Logger.Info($"UninitializeApplication from vault (ID: {vault?.GetGUID()})");
			graphClient?.Dispose();
			graphClient = null;
			
			// Cancel must come before Wait; otherwise Wait would block until the loop's current
			// delay ends, which can be up to 24 hours.
			CancellationTokenSource?.Cancel();
			LicenseValidationTask?.Wait();
			CancellationTokenSource?.Dispose();
			CancellationTokenSource = null;
			
			base.UninitializeApplication(vault);
		}

		/// <summary>
		/// Callable without vault access and run as the vault identity. It throws when the license
		/// flag is false or the configuration is invalid; otherwise it returns the client settings
		/// as JSON.
		/// </summary>
		[VaultExtensionMethod("get_client_configurations", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.Vault)]
		private string GetClientConfigurations(EventHandlerEnvironment env)
		{
			if (!ValidLicense)
			{
				Logger.Warn($"No valid license.");
				throw new Exception(ErrorMessages.InvalidLicense);
			}

			if (!IsValid(env.Vault))
			{
				throw new Exception(ErrorMessages.InvalidConfiguration);
			}

			return JsonSerializer.Serialize(new ClientConfigurationsResponse
			{
				TitleDatePrefixEnabled = Configuration.TitleDatePrefixEnabled,
				ClientLogLevel = Configuration.ClientLogLevel,
				EmailClasses = Configuration.EmailClasses.Select(emailClass => new EmailClass
				{
					ClassId = emailClass.Class.ID,
					Properties = emailClass.OptionalProperties?.Select(propertyDef => propertyDef.ID).ToList() ?? new List<int>(),
					MandatoryProperties = emailClass.MandatoryProperties?.Select(propertyDef => propertyDef.ID).ToList() ?? new List<int>(),
				}).ToList(),
				EmailFieldMappings = Configuration.EmailPropertyMappings.CollectPropertyDefinitions(),
				Version = ApplicationDefinition.Version.ToString(),
				ApplicationAuthorizationClientId = Configuration.Authorization?.ClientId,
				OboFlowEnabled = Configuration.OnBehalfOfFlowEnabled,
				DefaultUserSettings = new DefaultUserSettings { NotifyAboutUnsavedEmailExternalRecipients = Configuration.DefaultUserSettings?.NotifyAboutUnsavedEmailExternalRecipients ?? false, NotifyAboutUnsavedEmailInternalRecipients = Configuration.DefaultUserSettings?.NotifyAboutUnsavedEmailInternalRecipients ?? false },
			});
		}

		/// <summary>
		/// Each call creates and initializes a new analytics service. Failures are logged with the
		/// exception message only and are not rethrown.
		/// </summary>
		public void SetAnalyticsConnectionString(string globalProperties, string advancedConfig, string connectionString)
		{
			Logger.Trace($"Getting instrumentation key.");

			
			try
			{
				analyticsService = new Analytics.AnalyticsService(this);
				analyticsService.Initialize(connectionString, advancedConfig, globalProperties);
				Logger.Trace($"Analytics Service created.");
			}
			catch (Exception ex)
			{
				Logger.Error($"{ex.Message}");
			}
		}
	}
}
