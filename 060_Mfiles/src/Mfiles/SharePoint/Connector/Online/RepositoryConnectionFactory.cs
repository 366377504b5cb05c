using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Logging;
using BrariRix.DataStructures;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Interfaces.Domain;
using MFilesAPI;
using Mfiles.SharePoint.Connector.Online.DashboardGeneration;
using Mfiles.SharePoint.Connector.Online.Logging;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Mfiles.SharePoint.Connector.Core.DashboardGeneration;
using Mfiles.SharePoint.Connector.Core.Pools;
using Mfiles.SharePoint.Connector.Online.VaultAccess;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;
using RepositorySessionConfiguration = Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;

namespace Mfiles.SharePoint.Connector.Online
{
    /// <summary>
    /// The external repository connector for SharePoint Online
    /// </summary>
    public class RepositoryConnectionFactory
        : CyviRel.Extensibility.Framework.ExternalRepositories.RepositoryConnectorService<RepositoryConnectorConfiguration<
            RepositorySessionConfiguration.Configuration>>
    {
        /// <summary>
        /// Maps the connection display name to its ID.
        /// </summary>
        public Dictionary<string, string> ConnectionIdByDisplayName { get; set; }

        #region implementation


        private ExtensionAuthenticationMode[] _supportedAuthenticationModes;

        private SharePointDashboardGenerator _dashboardGenerator;

        private readonly IUserGroupCollector _userGroupCollector;

        public AuthenticationRequirementList AuthenticationRequirementList;

        private readonly ServicePool<ClientContextWithThrottlingSupport> clientContextPool;

        /// <summary>
        /// The connector service of the application: personal, common and app-only authentication,
        /// one client context pool and one dashboard for all its connections.
        /// </summary>
        public RepositoryConnectionFactory(IOperationContext operationContext, Application application)
            : base(operationContext, application)
        {
            ConnectionIdByDisplayName = new Dictionary<string, string>();
            _supportedAuthenticationModes = new[]
            {
                ExtensionAuthenticationMode.UseUserAuthentication,
                ExtensionAuthenticationMode.UseCommonAuthentication,
                ExtensionAuthenticationMode.AppOnlyPrincipal
            };
            _userGroupCollector = new UserGroupCollector(ApplicationContext.PermanentVault.UserGroupOperations);
            clientContextPool = new ServicePool<ClientContextWithThrottlingSupport>();
            _dashboardGenerator = new SharePointDashboardGenerator(
                ConfigurationManager,
                this,
                GetDomainId,
                ValidateConfiguration,
                (instance, specialUser) => ApplicationContext.ServerAccess.RepositoryConnectors.IsExtensionAuthenticationSet(instance, specialUser),
                true,
                AuthenticationRequirementList,
                new DataCollectorFromNvscs(ApplicationContext.PermanentVault.NamedValueStorageOperations));
        }


        public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
        {
            // Override this to provide custom commands that are added to the domain.
            List<IConfigurationDomainCommand> domainCommands = base.GetServiceSubDomainCommands(instance);
            // If anything here fails, such as a missing configuration, the full base command list
            // is restored. This avoids returning a half-filtered list.
            try
            {   // Remove commands that are not currently needed.
                var configuredInstanceData = GetConfiguredInstanceData(null, instance);
                var connectionDeclaration = configuredInstanceData.Configuration.Declaration;
                var configValues = configuredInstanceData.Configuration.CustomConfiguration;
                // Common authentication is needed only in the "App only principal" mode when the app principal doesn't serve the common user.
                if (connectionDeclaration.AuthenticationMode != ExtensionAuthenticationMode.AppOnlyPrincipal ||
                    (configValues.AppPrincipalSettings.IsConfigured && configValues.AppPrincipalSettings.AppOnlyPrincipalForCommonUser))
                {
                    // Find returns null when the command is absent, and List.Remove(null) then
                    // just returns false.
                    var authenticateCommonButton = domainCommands.Find(c => c.ID == "AuthenticateCommon");
                    domainCommands.Remove(authenticateCommonButton);
                }
                // If application authentication has been configured, remove indexer and permission retriever authentication buttons.
                if (configValues.AppPrincipalSettings.IsConfigured)
                {
                    var authenticateIndexerButton = domainCommands.Find(c => c.ID == "AuthenticateIndexer");
                    var authenticatePermissionsButton = domainCommands.Find(c => c.ID == "AuthenticatePermissions");
                    domainCommands.Remove(authenticateIndexerButton);
                    domainCommands.Remove(authenticatePermissionsButton);
                }
            }
            catch (Exception ex)
            {
                domainCommands = base.GetServiceSubDomainCommands(instance);
                MfLog.Warn("Failed to drop domain commands. Message: " + ex.Message + System.Environment.NewLine +
                    "Error stack:" + System.Environment.NewLine + ex.StackTrace, true, nameof(GetServiceSubDomainCommands));
            }

            // Add "Evaluate-" and "Stop-" buttons.
            domainCommands.Add(AddNewCommand("Evaluate", null, instance));
            // Evaluate and Stop are added even when the filtering above failed. Their IDs come
            // from CommandHelper.GetActionCommand, so they must match the case labels in
            // ExecuteCustomExtensionMethod.
            domainCommands.Add(AddNewCommand("Stop", null, instance));
            return domainCommands;
        }

        public override Guid Guid => new Guid("8CF5D41F-1FEF-478B-9C7C-1033944D3D85");
        public override string Name { get; } = "SharePoint";

        protected override void OnConfigurationChange(IOperationContext operationContext, string instanceId,
                RepositoryConnectorConfiguration<RepositorySessionConfiguration.Configuration> configuration)
        {
            var connectionDisplayName = configuration.DisplayName;
            using (new LoggingScope(new CyviRel.Logging.ConnectionLoggingInfo(connectionDisplayName)))
            using (var tracker = new MetricTracker().StartTracking(
                new InputInfo("Connector", connectionDisplayName)))
            {
                
                // Call the base implementation (to run specific code to handle the configuration's life cycle).
                base.OnConfigurationChange(operationContext, instanceId, configuration);

                // Save all new values to the instance state.
                _dashboardGenerator.InstanceStateCollection.GetOrAdd(instanceId,
                    new InstanceState(
                        new DataCollectorFromNvscs(ApplicationContext.PermanentVault.NamedValueStorageOperations)))
                    .SetConfiguration(configuration.CustomConfiguration, instanceId);

                // Keeps already-created pools in step with changed advanced settings. Creation
                // leaves this to the first CreateRepositoryConnection.
                clientContextPool.UpdateConnectionPoolConfiguration(instanceId, configuration.CustomConfiguration);
            }
            
        }

        protected override void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
        {
            // Call the base implementation (to run specific code to handle the configuration's life cycle).
            base.OnConfigurationRemove(operationContext, instanceId);
            // Remove an instance from our instance state dictionary
            _dashboardGenerator.InstanceStateCollection.TryRemove(instanceId, out var _);
            // Drops the instance's pooled client contexts so a removed connection holds none.
            clientContextPool.RemoveConnectionPool(instanceId);
        }

        protected override void OnConfigurationCreate(IOperationContext operationContext, string instanceId,
            RepositoryConnectorConfiguration<RepositorySessionConfiguration.Configuration> configuration)
        {
            // Call the base implementation (to run specific code to handle the configuration's life cycle).
            base.OnConfigurationCreate(operationContext, instanceId, configuration);
            // Save all new values to the instance state.
            _dashboardGenerator.InstanceStateCollection.GetOrAdd(instanceId,
                new InstanceState(
                    new DataCollectorFromNvscs(ApplicationContext.PermanentVault.NamedValueStorageOperations)))
                .SetConfiguration(configuration.CustomConfiguration, instanceId);
        }

        #region Connections

        /// <summary>
        /// Throws when no GUID-shaped connection ID is known for the display name.
        /// RunCustomValidation must have recorded it first. Only an enabled, error-free
        /// configuration resolves Azure AD awareness and gets a client-context pool. Otherwise the
        /// connection is built with a null awareness value and null pool and graph client.
        /// </summary>
        public override IRepositoryConnection CreateRepositoryConnection(
            RepositoryConnectionParameters<RepositoryConnectorConfiguration<RepositorySessionConfiguration.Configuration>> connectionParameters)
        {
            var customConfiguration = connectionParameters.Configuration.CustomConfiguration;
            var connectionDisplayName = connectionParameters.Configuration.Declaration.DisplayName;

            // Try to get the configured connection id
            ConnectionIdByDisplayName.TryGetValue(connectionDisplayName, out var connectionId);
            // Sanity checks
            if (string.IsNullOrEmpty(connectionId) || !Guid.TryParse(connectionId, out var _))
            {
                // The exception message is only the text "connectionId", not its value.
                throw new Exception(nameof(connectionId));
            }

            var instanceState = _dashboardGenerator.InstanceStateCollection.GetOrAdd(connectionId,
                new InstanceState(
                    new DataCollectorFromNvscs(ApplicationContext.PermanentVault.NamedValueStorageOperations)));

            // These stay null for disabled or misconfigured connections and are passed through to
            // SharePointConnection as null.
            bool? hasAzureADAwareness = null;
            Lazy<IGraphClient> graphClientCollector = null;
            ConnectionPool<ClientContextWithThrottlingSupport> connectionPool = null;
            
            if (!connectionParameters.HasConfigurationErrors && connectionParameters.Configuration.Enabled)
            {
                // Azure AD awareness setting is required before client host can be used. Use already known value or read/resolve it on the fly.
                hasAzureADAwareness = CheckIfConnectionIsAzureAdAware(
                    customConfiguration.AppPrincipalSettings,
                    connectionId);

                // Use graph client only if it will be needed. Create a shared lazy GraphClient instance. It is needed
                // to handle potential GraphExceptions on initialization.
                if (hasAzureADAwareness.Value)
                {
                    // Lazy defers GraphClient construction, and any exception it throws, to first
                    // use. One instance is shared by every user of this connection.
                    graphClientCollector = new Lazy<IGraphClient>(() =>
                        new GraphClient(customConfiguration, instanceState.SiteRealm));
                }

                // Done after the awareness check, so a throw there leaves the instance state
                // unchanged.
                instanceState.SetConfiguration(customConfiguration, connectionId);
                
                // Fetch "client context host" from the pool. It is handled separately whether the connection directly targets the root site or any subsite.
                connectionPool = clientContextPool.GetOrCreateConnectionPool(
                    connectionId: connectionId,
                    maxClientContextAge: customConfiguration.AdvancedSettings.MaxClientContextAge,
                    authenticationSyncPeriod: customConfiguration.AdvancedSettings.AuthenticationSyncPeriod);
                
            }

            // Disabled connections still reach this point, so the authentication requirement list
            // is refreshed for them too.
            var connection = new SharePointConnection(connectionParameters, instanceState.SiteRealm,
                _userGroupCollector, graphClientCollector, hasAzureADAwareness, connectionPool);
			
            // Gather different kind of authentication information
            var onlineAuths = connection.GetSupportedAuthentications(AuthenticationReason.Online);
            var personalAuths = connection.GetSupportedAuthentications(AuthenticationReason.Personal);
            var commonAuths = connection.GetSupportedAuthentications(AuthenticationReason.Common);

            // Check what kind of authentication types are supported and build a cumulative bit mask
            AuthenticationRequirementList requirementList = 0;
            // The three checks can combine, e.g. online and common together give OnlinePersonal |
            // Common. An empty or null list adds no flag.
            if (onlineAuths != null && onlineAuths.Count > 0)
                requirementList |= AuthenticationRequirementList.OnlinePersonal;
            if (personalAuths != null && personalAuths.Count > 0)
                requirementList |= AuthenticationRequirementList.Personal;
            if (commonAuths != null && commonAuths.Count > 0)
                requirementList |= AuthenticationRequirementList.Common;

            // Save the authentication requirement list to the dashboard generator
            _dashboardGenerator.SetAuthenticationRequirementList(requirementList);

            // Wrap this connection into another wrapper which provides tracing
            if (connectionParameters.Configuration?.CustomConfiguration?.EnableLogging == true &&
                connectionParameters.Configuration?.Declaration?.Enabled == true)
            {
                // Tracing wraps the connection only when logging is on and the declaration is
                // enabled. The null-conditional checks treat a missing configuration as off.
                return new TrackedRepositoryConnection(connectionParameters, connection);
            }

            // Return the connection
            return connection;
        }

        #endregion

        #region Dashboard

        public override string GetDashboardContent(IOperationContext operationContext, string instance)
        {
            // A null or empty instance means the summary dashboard across all connections.
            bool isSummaryDashboard = string.IsNullOrEmpty(instance);

            if (!isSummaryDashboard)
            {
                // Update dashboard's data at least once before trying to visualize it.
                var instanceState = _dashboardGenerator.InstanceStateCollection.GetOrAdd(instance,
                    new InstanceState(
                        new DataCollectorFromNvscs(ApplicationContext.PermanentVault.NamedValueStorageOperations)));

                // Check if data is initialized or permissions have not been authoried the app
                if (!instanceState.HasInitialized || !instanceState.HasApplicationAuthorizationConfigured)
                {
                    // Read configuration
                    var configuredInstanceData = GetConfiguredInstanceData(operationContext, instance);

                    // Update values to dashboard generator (best to do as soon as possible)
                    instanceState.SetConfiguration(configuredInstanceData.Configuration.CustomConfiguration, instance);
                }
            }

            // Generate a dashboard (pass application context in case configured instance data is needed
            return isSummaryDashboard
                ? _dashboardGenerator.GenerateSummaryDashboard(operationContext).ToString()
                : _dashboardGenerator.GenerateInstanceDashBoard(instance, operationContext).ToString();
        }

        #endregion

        #region Configuration

        public override DomainStatusSummary GetServiceSubDomainStatus(IOperationContext operationContext,
            string instance)
        {
            // Call base implementation to get the base status first.
            var status = base.GetServiceSubDomainStatus(operationContext, instance);

            // This matching depends on the exact wording of the base warning text. If that wording
            // changes, the refinement silently stops applying.
            string applicationAccountWarning = "The permissions retriever account has not been authenticated.";

            // Refine the status: If this instance uses app-only-principal for "Session Authorization" during login, return OK status.
            if (status.Status == DomainStatus.Warning && status.Description == applicationAccountWarning)
            {
                // Read the current configuration of the instance
                var currentConfiguration = GetConfiguredInstanceData(operationContext, instance).Configuration;

                // Replaces the warning with a default summary, which this code treats as the OK
                // status.
                if (currentConfiguration.CustomConfiguration.AppPrincipalSettings.ShallUseAppPrincipalForSessionAuthorization(AuthenticationReason.Personal))
                    status = new DomainStatusSummary();
            }

            return status;
        }

        /// <summary>
        /// Validates the configuration during configuration changes.
        /// </summary>
        /// <param name="instance">The configured instance ID.</param>
        /// <param name="newConfiguration">The new configuration that's being used.</param>
        public override IEnumerable<ValidationFinding> RunCustomValidation(
            IOperationContext operationContext,
            string instance,
            RepositoryConnectorConfiguration<RepositorySessionConfiguration.Configuration> newConfiguration)
        {
            // Keep a consistent track of Connection ID per display name (only latest stored).
            var displayName = newConfiguration.Declaration.DisplayName;
            // Entries are never removed here, so a renamed connection leaves its old display name
            // mapped to the same instance.
            if(ConnectionIdByDisplayName.ContainsKey(displayName))
            {   // Should not happen
                ConnectionIdByDisplayName[displayName] = instance;
            }
            else
            {   // The normal path
                ConnectionIdByDisplayName.Add(displayName, instance);
            }                        

            // Run the base validation, which includes license validation, XSD validation, etc.
            var baseValidations = base.RunCustomValidation(operationContext, instance, newConfiguration);
            // This is an iterator, so nothing in it runs until the caller enumerates. The
            // name-to-ID map above is updated only on enumeration.
            foreach (var val in baseValidations)
                yield return val;

            // Read the old configuration from configuration manager. Configuration manager's implementation cache is
            // updated after this call. It is used still by securityProvider
            var oldCustomConfiguration = ConfigurationManager.LoadConfiguration<
                RepositoryConnectorConfiguration<RepositorySessionConfiguration.Configuration>>(operationContext, this, instance).CustomConfiguration;
            // Shall not change location after creation
            if (oldCustomConfiguration?.Location != null && oldCustomConfiguration.Location != newConfiguration.CustomConfiguration.Location)
            {
                const string field = nameof(newConfiguration.CustomConfiguration.Location);
                const string message = "You can't change the value of the Location setting after it has been saved. Please create a new connection.";
                yield return new ValidationFinding(ValidationFindingType.Error, field, message);
            }

            // Check the authentication mode type.
            var authenticationMode =
                newConfiguration?.Declaration?.AuthenticationMode ?? ExtensionAuthenticationMode.Basic;
            // A missing declaration falls back to Basic, so it fails here unless Basic is in the
            // supported list.
            if (!_supportedAuthenticationModes.Contains(authenticationMode))
            {
                const string field = "Configuration";
                string message =
                    $"The authentication type {authenticationMode} is not supported. " +
                    "Use Personal or Common authentication instead.";
                yield return new ValidationFinding(ValidationFindingType.Error, field, message);
            }

            var isUserAuthorizationEnabled = newConfiguration.CustomConfiguration?.EnableOauth ?? false;
            if (isUserAuthorizationEnabled)
            {
                // Check session authorization application type.
                var oAuthAuthorization = newConfiguration.CustomConfiguration.OAuthAuthorization;
                // Only checked when user authorization is enabled. A forced Azure AD setting with
                // another application type is rejected.
                if (oAuthAuthorization.ForceAzureAdApplicationUsage && oAuthAuthorization.ApplicationType != ApplicationType.AzureAd )
                {
                    const string field = "User Authorization";
                    string message =
                        $"The application type \"{oAuthAuthorization.ApplicationType}\" can't be used for a new connection configuration. " + 
                        "Please register an application in Azure AD and then select \"Azure AD\" as the value of the Application Type setting.";
                    yield return new ValidationFinding(ValidationFindingType.Error, field, message);
                }

                // Check that all required OAuth 2.0 settings are valid.
                if (!oAuthAuthorization.ValidateConfiguration())
                {
                    const string field = "User Authorization";
                    const string message = "The OAuth 2.0 settings for user authorization are invalid.";
                    yield return new ValidationFinding(ValidationFindingType.Error, field, message);
                }
            }

            // If we are editing an old configuration, make the following checks only if old configuration
            // did not specify a Location.
            var oldConfigHadLocation = (oldCustomConfiguration?.Location != null);

            // Session Authorization--App Principal Authentication
            var appPrincipalSettings = newConfiguration.CustomConfiguration.AppPrincipalSettings;

            // A true first argument means either a new configuration or an old one without a
            // Location, which turns on the stricter checks.
            foreach (var validationFinding in appPrincipalSettings.ValidateConfiguration(!oldConfigHadLocation, oldCustomConfiguration))
                yield return validationFinding;

            // Read and check the value of the actual Awareness property (not just the cached value). This
            // always clears any stale (wrong) NVS values
            var isAzureAdAwareApp = CheckIfConnectionIsAzureAdAware(appPrincipalSettings, instance, false) ?? false;

            // Get LoginGroupAssociation
            var loginGroupAssociation = newConfiguration.Declaration.AssociationOptions.LoginGroupAssociation;

            // Warn that session authorization AzureAD application can't be used when LoginGroupAssociation is not "None"
            if (isAzureAdAwareApp && loginGroupAssociation != LoginGroupAssociation.No)
            {
                const string field = "Login Group Association";
                const string message = "\"User Association with User Group during Login\" in General Settings > Automatic Association must be disabled for Azure AD aware configurations. Otherwise, the user can be removed from populated Azure AD user groups, which can cause limited access to documents in the external repository.";
                yield return new ValidationFinding(ValidationFindingType.Error, field, message);
            } // Warn that session authorization AzureAD application will not be used when LoginGroupAssociation is not "Create groups"
            else if (loginGroupAssociation != LoginGroupAssociation.Yes && !appPrincipalSettings.IsConfigured && !appPrincipalSettings.ForceAzureADAppPrincipalUsage)
            {
                const string field = "Login Group Association";
                const string message = "'User Association with User Group during Login' must be enabled when application authorization is not configured. Otherwise, groups skipped during synchronzation, would not be created to M-Files when user logs into the external repository. This could cause limited access to some documents in the external repository.";
                yield return new ValidationFinding(ValidationFindingType.Info, field, message);
            }            
        }

        /// <summary>
        /// Returns null both when the key is absent and when the stored text is empty or not a
        /// valid boolean, so callers treat all three as "unresolved". Read failures are logged and
        /// rethrown, not swallowed.
        /// </summary>
        private bool? ReadAzureADAwarenessFromNVS(string connectionId)
        {
            try
            {
                // Must match the namespace in WriteAzureADAwarenessToNVS, or a stored value will
                // never be found. The key string below must match too.
                string nameSpace = "M-Files.SharePointOnline.Connection." + connectionId;
                NamedValues nvs = VaultApplication.ApplicationContext.PermanentVault.NamedValueStorageOperations
                    .GetNamedValues(MFNamedValueType.MFSystemTemporaryForVault, nameSpace);
                string key = "hasAzureAdAwareness";
                string hasAzureADAppPrincipalS = null;
                if (nvs.Contains(key))
                    hasAzureADAppPrincipalS = nvs[key].ToString();
                if (string.IsNullOrEmpty(hasAzureADAppPrincipalS))
                    return null;

                if (bool.TryParse(hasAzureADAppPrincipalS, out var hasAzureADAppPrincipal))
                    return hasAzureADAppPrincipal;
                return null;
            }
            catch (Exception ex)
            {
                MfLog.Error(ex, "Could not read Azure AD awareness setting from NVS for connection id: " + connectionId, true, nameof(ReadAzureADAwarenessFromNVS));
                throw;
            }
        }

        /// <summary>
        /// Write failures are only logged. The caller still returns the resolved value, so the next
        /// call simply resolves again.
        /// </summary>
        private void WriteAzureADAwarenessToNVS(bool hasAzureADAwareness, string connectionId)
        {
            try
            {
                NamedValues namedValues = new NamedValues();
                // Stored as bool.ToString(), "True" or "False", which bool.TryParse on the read
                // side accepts case-insensitively.
                namedValues["hasAzureAdAwareness"] = hasAzureADAwareness.ToString();
                string nameSpace = "M-Files.SharePointOnline.Connection." + connectionId;
                VaultApplication.ApplicationContext.PermanentVault.NamedValueStorageOperations
                    .SetNamedValues(MFNamedValueType.MFSystemTemporaryForVault, nameSpace, namedValues);
            }
            catch (Exception ex)
            {
                MfLog.Error(ex, "Could not store Azure AD awareness setting to NVS for connection id: " +
                    connectionId, true, nameof(WriteAzureADAwarenessToNVS));
            }
        }

        public override string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
        {
            string suggestedName;

            // Check if this instance is already configured.
            if (string.IsNullOrEmpty(instance))
            {   // If instance is not configured...

                // Create suggested configuration name.
                var connectionDisplayNames = this.GetRepositoryConnectionIds(operationContext, false).Select(connectionId =>
                    GetDisplayName(operationContext, connectionId).ToLower()).ToList();
                // Starts at 1 and counts up to the first free name. With "SharePoint Online (1)"
                // taken, the suggestion is "SharePoint Online (2)". The compare is
                // case-insensitive, and the names were also lowercased above.
                var i = 1;
                do
                {
                    suggestedName = $"SharePoint Online ({i})";
                    i++;
                } while (connectionDisplayNames.Exists(s => s.EqualsCaseInsensitive(suggestedName)));
            }
            else
            {   // If instance is configured already.

                // Create a suggested configuration name that's the current name.
                suggestedName = GetDisplayName(operationContext, instance);
            }

            // Create a new default configuration.
            return Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration.Configuration.GetDefaultConfiguration()
                .Replace("%%DISPLAY_NAME%%", suggestedName);
        }

        #endregion

        #region Methods

        public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance,
            string method, Dictionary<string, object> inputs)
        {
            // Handle the command and respond.
            switch (method)
            {
                // These strings must equal what CommandHelper.GetActionCommand produces for
                // "Evaluate" and "Stop", or the buttons fall through to the base class.
                case "ActionEvaluateCmd": // Start Evaluate
                    return StartSiteEvaluationExtensionMethodImpl(operationContext, instance, inputs);
                case "ActionStopCmd": // Stop Evaluate
                    return StopSiteEvaluationExtensionMethodImpl(operationContext, instance, inputs);
            }

            // For any other command that gets thrown at us, pass it to the base class.
            return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
        }

        #region Methods implementations

        /// <summary>
        /// The ID and method call use the action-command form of the name. The display name is the
        /// raw command text. A null or empty message leaves no confirmation prompt.
        /// </summary>
        private ConfigurationDomainCommand AddNewCommand(string command, string message, string instanceId)
        {
            // The VAF extended extension method source for fetching the data.
            var methodDefinition = new ExtendedVaultExtensionMethodSource
            {
                Read = GetExtendedVaultExtensionMethodCall(instanceId, CommandHelper.GetActionCommand(command))
            };

            var newCommand = new ConfigurationDomainCommand()
            {
                ID = CommandHelper.GetActionCommand(command),
                ExtensionMethod = new MethodSourceDefinition(methodDefinition),
                DisplayName = command,
                Locations = new List<ICommandLocation>()
            };

            // Set the confirmation message if defined.
            if (!string.IsNullOrEmpty(message))
            {
                newCommand.ConfirmMessage = message;
            }

            return newCommand;
        }

        /// <summary>
        /// GetOrAdd builds a fresh InstanceState if none exists, so starting works even before the
        /// dashboard has been opened. The response asks the client to refresh this instance's
        /// dashboard.
        /// </summary>
        private string StartSiteEvaluationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            var instanceState = _dashboardGenerator.InstanceStateCollection.GetOrAdd(instance,
                    new InstanceState(
                        new DataCollectorFromNvscs(ApplicationContext.PermanentVault.NamedValueStorageOperations)));

            // Start the evaluation of the instanceState
            instanceState.StartEvaluation(instance);

            // Create a response.
            ConfigurationDomainCommandResponse response =
                new ConfigurationDomainCommandResponse();
            response.Directives.Add(new SolviVio.Configuration.Domain.ClientDirective.RefreshDashboard()
            {
                DomainId = this.GetDomainId(instance)
            });

            // Serialize the response message and return it to the caller.
            return ConfigurationManager.SerializeObject(this, response);
        }

        /// <summary>
        /// Like starting, this creates the state on demand. Stopping an evaluation that never
        /// started still returns a refresh directive.
        /// </summary>
        private string StopSiteEvaluationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            var instanceState = _dashboardGenerator.InstanceStateCollection.GetOrAdd(instance,
                    new InstanceState(
                        new DataCollectorFromNvscs(ApplicationContext.PermanentVault.NamedValueStorageOperations)));

            // Stop the evaluation of the instance
            instanceState.StopEvaluation();

            // Create a response.
            ConfigurationDomainCommandResponse response =
                new ConfigurationDomainCommandResponse();
            response.Directives.Add(new SolviVio.Configuration.Domain.ClientDirective.RefreshDashboard()
            {
                DomainId = this.GetDomainId(instance)
            });

            // Serialize the response message and return it to the caller.
            return ConfigurationManager.SerializeObject(this, response);
        }

        #endregion

        #endregion
        
        /// <summary>
        /// AutoDetect maps to null, meaning the caller must look further. Any value outside the
        /// three handled members throws.
        /// </summary>
        private static bool? ConvertAzureAdAwarenessEnumToBool(AzureAdAwareness azureAdAwareness)
        {
            switch (azureAdAwareness)
            {
                case AzureAdAwareness.Unknown:
                    return null;
                case AzureAdAwareness.AzureADAware:
                    return true;
                case AzureAdAwareness.NotAwareOfAzureAD:
                    return false;
            }
            throw new ArgumentException(nameof(azureAdAwareness));
        }

        /// <summary>
        /// Checks configuration store for the connection's Azure AD awareness. If not available there,  check
        /// user association setting from LookupCache configuration & store in NVS
        /// </summary>
        private bool? CheckIfConnectionIsAzureAdAware(
            ApplicationAuthorizationSettings appPrincipalSettings,
            string connectionId,
            bool canResolve = true)
        {
            // Check the app-only-Principal settings first
            var azureAdAwareness = ConvertAzureAdAwarenessEnumToBool(appPrincipalSettings.Awareness);

            // Is awareness is still unresolved...
            if (!azureAdAwareness.HasValue)
            {
                // Check NVS.
                azureAdAwareness = ReadAzureADAwarenessFromNVS(connectionId);
            }

            // If still unresolved, we need to resolve it.
            if (!azureAdAwareness.HasValue && canResolve)
            {
                // Resolve the value of Azure AD awareness. It should always be either true or false.
                azureAdAwareness = null;

                // If not using app principal, the connection can't be Azure AD aware.
                if (!appPrincipalSettings.IsConfigured)
                    azureAdAwareness = false;
                else
                {
                    // Get exernal user/group IDs from the instance.
                    var extUserIds = _userGroupCollector.ReadExternalUsersOrUserGroups(connectionId);

                    // Happens if chached data doesn't exists
                    if (extUserIds is null || !extUserIds.Any())
                        azureAdAwareness = true; // We can not confirm that users or groups are not Azure AD users or groups.
                    else
                    {
                        // Use cached user data. This avoids re-association.
                        // Get the first external user/group ID that will be checked.
                        var extUserId = extUserIds.First();

                        // Try to resolve extUserId as an integer.
                        if (OnlinePrincipalAdaptor.ExtractId(extUserId, out var _))
                        {
                            // The connected external repository is not Azure AD aware if the ID resolves
                            // as an integer.
                            azureAdAwareness = false;
                        }
                        else
                        {
                            // The connected external repository is Azure AD aware if the ID
                            // doesn't resolve as an integer.
                            azureAdAwareness = true;
                        }
                    }
                }
                
                // Reaching this point, every branch above has set a value, so .Value cannot throw.
                // The result is cached so later connections skip the user-group lookup.
                WriteAzureADAwarenessToNVS(azureAdAwareness.Value, connectionId);
            }

            // Throw, if still unresolved.
            if (canResolve && !azureAdAwareness.HasValue)
                    throw new ConnectorException("Azure AD awareness is not resolved.");

            // With canResolve false, this can return null and never writes to NVS. Validation
            // relies on this and maps null to false.
            return azureAdAwareness;
        }

        /// <summary>
        /// Drops every pooled client context across all connections.
        /// </summary>
        public void StopService()
        {
            clientContextPool.ClearAll();
        }
        #endregion
    }
}
