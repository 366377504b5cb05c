/*
 * Builds a ConnectionStatus for each configured instance of one connector service by combining
 * that instance's loaded configuration, its validation findings and its per-user authentication
 * flags. GetConnectionStatuses asks the configuration manager for the available instance ids and
 * runs GetConnectionStatus on each in turn. For a single instance, the id is mapped to a domain
 * id, the configuration is loaded, and it is validated only if the load succeeded. Three
 * authentication flags are then queried, and the assembled status is passed through the
 * addCustomProperties hook. All connector-specific behavior arrives as delegates given to the
 * constructor, and every field is readonly.
 */
using BrariRix.DataStructures;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using SolviVio.Configuration;
using System;
using System.Collections.Generic;

namespace BrariRix
{
    public class ConnectionStatusCollector<TConfig> where TConfig : RepositoryConnectorConfiguration, new()
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IService connectorService;
        private readonly Func<string, string> getDomainId;
        private readonly Func<string, ExtensionAuthenticationSpecialUserType, bool> isExtensionAuthenticationSet;
        /// <summary>
        /// Only ever invoked with a non-null configuration; see GetInstanceValidationFindings.
        /// </summary>
        private readonly Func<IOperationContext, string, TConfig, List<ValidationFinding>> validateConfiguration;
        /// <summary>
        /// Receives the configuration even when loading failed, so it must accept a null TConfig.
        /// </summary>
        private readonly Func<ConnectionStatus, TConfig, ConnectionStatus> addCustomProperties;

        private readonly AuthenticationRequirementList authenticationRequirementList;

        private bool ConnectorSupportsPermissionRetrieval { get; }

        public ConnectionStatusCollector(IService connectorService, IConfigurationManager configurationManager, bool connectorSupportsPermissionRetrieval, Func<string, string> getDomainId, 
            Func<string, ExtensionAuthenticationSpecialUserType, bool> isExtensionAuthenticationSet,
            Func<IOperationContext, string, TConfig, List<ValidationFinding>> validateConfiguration, Func<ConnectionStatus, TConfig, ConnectionStatus>  addCustomProperties, AuthenticationRequirementList authenticationRequirementList)
        {
            this.connectorService = connectorService;
            this.getDomainId = getDomainId;
            this.isExtensionAuthenticationSet = isExtensionAuthenticationSet;
            this.validateConfiguration = validateConfiguration;
            this.addCustomProperties = addCustomProperties;

            ConnectorSupportsPermissionRetrieval = connectorSupportsPermissionRetrieval;
            this.configurationManager = configurationManager;

            this.authenticationRequirementList = authenticationRequirementList;
        }

        /// <summary>
        /// Results keep the order of the ids returned by the configuration manager; no ids gives an
        /// empty list, not null.
        /// </summary>
        public List<ConnectionStatus> GetConnectionStatuses(IOperationContext operationContext)
        {
            var instanceIds = configurationManager.GetAvailableConfigurations(operationContext, connectorService);

            var connectionStatusList = new List<ConnectionStatus>();
            foreach (var instanceId in instanceIds)
            {
                connectionStatusList.Add(GetConnectionStatus(operationContext, instanceId));
            }

            return connectionStatusList;
        }

        public ConnectionStatus GetConnectionStatus(IOperationContext operationContext, string instance)
        {
            var domainId = getDomainId(instance);

            // Null here means the load threw, and the status is still built so that the instance
            // appears with an error.
            var conf = GetConfiguration(operationContext, instance);
            var findings = GetInstanceValidationFindings(operationContext, instance, conf);

            var authenticationStatus = ResolveAuthenticationStatus(instance);

            // A null configuration yields a null Declaration, which ConnectionStatus.Status
            // reports as Error.
            var newConnection = new ConnectionStatus(instance, domainId, conf?.Declaration, findings, authenticationStatus, ConnectorSupportsPermissionRetrieval, authenticationRequirementList);

            // Callers receive whatever the hook returns, which need not be the same object as
            // newConnection.
            return addCustomProperties(newConnection, conf);
        }

        /// <summary>
        /// Makes one delegate call per special user type, that is three per instance, whether or
        /// not the connector requires that user.
        /// </summary>
        private AuthenticationStatus ResolveAuthenticationStatus(string instanceId)
        {
            var commonUserAuthenticated = isExtensionAuthenticationSet(instanceId, ExtensionAuthenticationSpecialUserType.Common);
            var permissionsRetrieverAuthenticated = isExtensionAuthenticationSet(instanceId, ExtensionAuthenticationSpecialUserType.PermissionsRetriever);
            var indexerUserAuthenticated = isExtensionAuthenticationSet(instanceId, ExtensionAuthenticationSpecialUserType.Indexer);

            return new AuthenticationStatus(commonUserAuthenticated, permissionsRetrieverAuthenticated, indexerUserAuthenticated);
        }

        private List<ValidationFinding> GetInstanceValidationFindings(IOperationContext operationContext, string instanceId, TConfig conf)
        {
            // Defaults to an empty list, so an instance whose configuration did not load has no
            // findings instead of a null list.
            var findings = new List<ValidationFinding>();

            if (conf != null)
            {
                // The validator's list replaces the default outright; ConnectionStatus.Status also
                // checks Findings for null before using it.
                findings = validateConfiguration(operationContext, instanceId, conf);
            }

            return findings;
        }

        /// <summary>
        /// Any exception from loading, of any type, is swallowed and turned into a null result.
        /// </summary>
        private TConfig GetConfiguration(IOperationContext operationContext, string instanceId)
        {
            TConfig conf;
            try
            {
                conf = configurationManager.LoadConfiguration<TConfig>(operationContext, connectorService, instanceId);
            }
            catch
            {
                conf = null;
            }

            return conf;
        }
    }
}
