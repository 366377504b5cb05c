/*
 * Base class from which a connector's summary dashboard and per-instance status dashboards are
 * generated. A subclass supplies the used licenses, extra ConnectionStatus properties and custom
 * content for both dashboard kinds. The constructor wires the subclass's AddCustomProperties into
 * a ConnectionStatusCollector. Each Generate method collects statuses through that collector and
 * then hands them to the matching static generation class along with the subclass's content hook.
 */
using BrariRix.DataStructures;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Framework.Applications;

namespace BrariRix.DashboardGeneration
{
    public abstract class DashboardGenerator<TConfig> where TConfig : RepositoryConnectorConfiguration, new()
    {
        private readonly IService connectorService;

        private readonly ConnectionStatusCollector<TConfig> connectionStatusCollector;

        protected DashboardGenerator(IConfigurationManager configurationManager, IService connectorService, Func<string, string> getDomainId,
            Func<IOperationContext, string, TConfig, List<ValidationFinding>> validateConfiguration, Func<string, ExtensionAuthenticationSpecialUserType, bool> isExtensionAuthenticationSet, 
            bool connectorSupportsPermissionsRetrieval, AuthenticationRequirementList authenticationRequirementList)
        {
            this.connectorService = connectorService;

            // The abstract method is passed as a delegate here but is only invoked later, during
            // dashboard generation, when the derived object is fully constructed.
            connectionStatusCollector = new ConnectionStatusCollector<TConfig>(
                connectorService, configurationManager, connectorSupportsPermissionsRetrieval, getDomainId, isExtensionAuthenticationSet,
                validateConfiguration, AddCustomProperties, authenticationRequirementList);
        }

        protected abstract IReadOnlyList<LicenseInfo> GetUsedLicenses();

        /// <summary>
        /// Provides a hook for adding custom contents to the connection dashboards.
        /// </summary>
        /// <param name="dashboard">The dashboard to which the content should be added.</param>
        /// <param name="connection">Current status of the connection</param>
        protected abstract void AddCustomDashboardContents(StatusDashboard dashboard, ConnectionStatus connection);

        /// <summary>
        /// Its return value replaces the collected status, and config is null when the instance's
        /// configuration failed to load.
        /// </summary>
        protected abstract ConnectionStatus AddCustomProperties(ConnectionStatus baseStatus, TConfig config);

        /// <summary>
        /// May return null; the summary item then keeps no inner content.
        /// </summary>
        protected abstract IDashboardContent CreateCustomInstanceSummaryContent(ConnectionStatus connectionStatus);

        public StatusDashboard GenerateSummaryDashboard(IOperationContext operationContext)
        {
            // The service name becomes the repository name in the summary's description text.
            var connectorInfo = new ConnectorInformation(connectorService.Name, GetUsedLicenses());

            var instanceStatuses = connectionStatusCollector.GetConnectionStatuses(operationContext);

            return SummaryDashboardGeneration.GenerateSummaryDashboard(connectorInfo, instanceStatuses, CreateCustomInstanceSummaryContent);
        }

        public StatusDashboard GenerateInstanceDashBoard(string instanceId, IOperationContext operationContext)
        {
            var connectionStatus = connectionStatusCollector.GetConnectionStatus(operationContext, instanceId);
            return InstanceDashboardGeneration.GenerateInstanceDashBoard(connectionStatus, AddCustomDashboardContents);
        }
    }
}
