/*
 * Builds the connector status dashboard, adding a "Site information" list and a custom instance
 * summary to the base generator's output. Each instance ID maps to one InstanceState in a
 * concurrent dictionary. On each dashboard render the list is built from that state's current
 * properties: a configuration prompt, a running indicator with a Stop command, or the last count
 * and error with an Evaluate command. AddCustomProperties wraps the base status in a
 * SharePointConnectionStatus, and CreateCustomInstanceSummaryContent reads that type back. This is
 * why the authentication requirement list must be set before the dashboard is created.
 */
using BrariRix.DashboardGeneration;
using BrariRix.DataStructures;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain.Dashboards;
using Mfiles.SharePoint.Connector.Core.DashboardGeneration;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Mfiles.SharePoint.Connector.Online.VaultAccess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Security;

namespace Mfiles.SharePoint.Connector.Online.DashboardGeneration
{
    public class SharePointDashboardGenerator : DashboardGenerator<RepositoryConnectorConfiguration<Configuration>>
    {
        /// <summary>
        /// This is handed to every InstanceState created here, so counts are read from and written
        /// to the same store.
        /// </summary>
        private IDataCollectorFromNvs dataCollector;
        
        /// <summary>
        /// Needs to be set before dashboard creation
        /// </summary>
        public AuthenticationRequirementList AuthenticationRequirementList { get; set; }

        /// <summary>
        /// Keyed by connection instance ID. Entries are added on first render and never removed in
        /// this class.
        /// </summary>
        public ConcurrentDictionary<string, InstanceState> InstanceStateCollection = new ConcurrentDictionary<string, InstanceState>();

        public SharePointDashboardGenerator(
            IConfigurationManager configurationManager, 
            IService connectorService, 
            Func<string, string> getDomainId, 
            Func<IOperationContext, string, RepositoryConnectorConfiguration<Configuration>, List<ValidationFinding>> validateConfiguration, 
            Func<string, ExtensionAuthenticationSpecialUserType, bool> isExtensionAuthenticationSet, 
            bool connectorSupportsPermissionsRetrieval, 
            AuthenticationRequirementList authenticationRequirementList,
            IDataCollectorFromNvs dataCollector)
            : base(configurationManager, connectorService, getDomainId, validateConfiguration, isExtensionAuthenticationSet, connectorSupportsPermissionsRetrieval, authenticationRequirementList)
        {
            // Checked here because each InstanceState uses the collector without a null check.
            this.dataCollector = dataCollector ?? throw new ArgumentNullException(nameof(dataCollector));
        }
 
        /// <summary>
		/// Set the authentication requirement list which we have to include in the dashboard
		/// </summary>
		public void SetAuthenticationRequirementList(AuthenticationRequirementList authList)
        {
            this.AuthenticationRequirementList = authList;
        }

        protected override void AddCustomDashboardContents(StatusDashboard dashboard, ConnectionStatus connectionStatus)
        {
            // The InstanceState argument is constructed on every call, but GetOrAdd keeps the
            // existing entry when the key is present, so the extra object is discarded.
            InstanceState instanceState = this.InstanceStateCollection.GetOrAdd(connectionStatus.InstanceId, new InstanceState(this.dataCollector));

            DashboardList infoList = new DashboardList();
            infoList.Title = "Site information";

            // Both conditions are needed. Initialization supplies the site URL, and the app
            // principal settings supply the certificate and client ID that the evaluation uses.
            if (!instanceState.HasApplicationAuthorizationConfigured || !instanceState.HasInitialized)
            {
                var infoText = "The site location and application authorization settings must be configured before we can collect the site information for you. Please configure these settings and try again.";

                DashboardListItem noSiteLocationInfoMessage = new DashboardListItem()
                {
                    InnerContent = new DashboardCustomContent("<p style='font-size:15px; color: black; font-weight: 400'>" + WebUtility.HtmlEncode(infoText) + "</p>")
                };
                infoList.Items.Add(noSiteLocationInfoMessage);
            }
            else
            {
                // While a run is active, only Stop and a progress row are shown. The last count
                // and error are hidden until the run ends.
                if (instanceState.EvaluationOngoing)
                {
                    infoList.Commands.Add(
                        DashboardHelper.CreateDomainCommand(
                            "Stop",
                            Core.DashboardGeneration.CommandHelper.GetActionCommand("Stop"),
                            ""));

                    DashboardListItem loadingItem = new DashboardListItem()
                    {
                        Title = "Collecting information…"
                    };
                    infoList.Items.Add(loadingItem);
                }
                else
                {
                    // A failure is shown alongside the commands below, not instead of them, so the
                    // user can retry.
                    if (instanceState.Failure != null)
                    {
                        infoList.Items.Add(new DashboardListItem()
                        {
                            Title = "Something went wrong",
                            InnerContent = new DashboardText(WebUtility.HtmlEncode(instanceState.Failure.Message))
                        });
                    }

                    // An ItemsCount of -1 means no count is known, so only the command is offered.
                    // For example, after a failed run the error row appears with "Show
                    // information", and a run that returns 16 shows "Number of items: 16" with
                    // "Update information".
                    if (instanceState.ItemsCount == -1)
                    {
                        infoList.Commands.Add(
                            DashboardHelper.CreateDomainCommand(
                                "Show information",
                                Core.DashboardGeneration.CommandHelper.GetActionCommand("Evaluate"),
                                ""));
                    }
                    else
                    {
                        infoList.Commands.Add(
                            DashboardHelper.CreateDomainCommand(
                                "Update information",
                                Core.DashboardGeneration.CommandHelper.GetActionCommand("Evaluate"),
                                ""));

                        DashboardListItem siteSizeItem = new DashboardListItem()
                        {
                            Title = $"Number of items: {instanceState.ItemsCount}"
                        };

                        siteSizeItem.InnerContent = new DashboardText("The number includes SharePoint subsites, lists, folders, and files.");

                        infoList.Items.Add(siteSizeItem);
                    }
                }

                // A one-unit refresh interval makes the dashboard re-render, and so poll the
                // state, until EvaluationOngoing turns false.
                if (instanceState.EvaluationOngoing)
                {
                    // We will only auto refresh if we are still collecting data
                    dashboard.RefreshInterval = 1;
                }
            }

            StatusDashboardContentExtensionMethods.AddContent(dashboard, infoList);
        }


        protected override ConnectionStatus AddCustomProperties(ConnectionStatus baseStatus, RepositoryConnectorConfiguration<Configuration> config)
        {
            // The custom configuration is null when config is null, which the summary handles as
            // "Not set".
            return new Core.DashboardGeneration.SharePointConnectionStatus(
                baseStatus.InstanceId,
                baseStatus.DomainId,
                baseStatus.Declaration,
                baseStatus.Findings,
                baseStatus.AuthenticationStatus,
                baseStatus.ConnectorSupportsPermissionRetrieval,
                config?.CustomConfiguration,
                this.AuthenticationRequirementList);
        }

        protected override IDashboardContent CreateCustomInstanceSummaryContent(ConnectionStatus connectionStatus)
        {
            // The direct cast assumes the status came from AddCustomProperties; any other status
            // type throws InvalidCastException.
            var status = (Core.DashboardGeneration.SharePointConnectionStatus)connectionStatus;
            // SecurityElement.Escape replaces XML special characters, so the location can go into
            // the HTML below.
            var url = SecurityElement.Escape((status?.SharePointConfiguration?.Location) ?? "Not set");
            var instanceId = connectionStatus?.InstanceId ?? "Unknown";

            return new DashboardCustomContent(
                @"<p>Root folder location: " + url + "</p>" +
                @"<p>Instance id: " + instanceId + "</p>" +
                "");
        }

        protected override IReadOnlyList<LicenseInfo> GetUsedLicenses()
        {
            return LicenseInfoCollector.GetUsedLicenses();
        }
    }
}
