using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// A dashboard generator that works through <see cref="MultiInstanceConfigurableService{TConfig}"/>'s overrideable methods.
    /// </summary>
    /// <typeparam name="TConfig">The type of the configuration.</typeparam>
    public class ConfigurableServiceDashboardGenerator<TConfig> where TConfig : class, IInstanceConfiguration, new()
    {
        /// <summary>
        /// The instance ID. [0] is used to place the instance count into.
        /// </summary>
        protected virtual string ConfigurationInstancesHeader => "Configurations ({0})";
        /// <summary>
        /// The configuration location header.
        /// </summary>
        protected virtual string ConfigurationLocationPanelHeader => "Configuration";
        /// <summary>
        /// "ID: " title
        /// </summary>
        protected virtual string InstanceIdTitle => "ID: ";

        /// <summary>
        /// The configurable service this object is servicing.
        /// </summary>
        protected MultiInstanceConfigurableService<TConfig> ConfigurableService { get; }

        /// <summary>
        /// Creates a new dashboard 
        /// </summary>
        /// <param name="configurableService">The service for this dashboard generator.</param>
        public ConfigurableServiceDashboardGenerator(MultiInstanceConfigurableService<TConfig> configurableService)
        {
            this.ConfigurableService = configurableService;
        }

        /// <summary>
        /// Returns the dashboard for the given configuration ID (or the summary dashboard).
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public StatusDashboard GetDashboard(IOperationContext operationContext, string instanceId)
        {
            // config stays null here and is passed as is, so the service must load the
            // configuration itself for each instance ID.
            TConfig config = null;
            StatusDashboard dashboard;
            var instances = ConfigurableService.ConfigurationManager.GetAvailableConfigurations(operationContext, ConfigurableService);
            // An instance ID that is not among the stored configurations, including null or empty,
            // falls through to the summary of all instances.
            if (instances.Contains(instanceId))
            {
                // Get the config data for this instance
                var statusData = ConfigurableService.GetConfiguredInstanceData(operationContext, instanceId, config);
                dashboard = this.CreateInstanceDashboard(statusData);
            }
            else
            {
                List<ConfiguredInstanceData<TConfig>> statuses = new List<ConfiguredInstanceData<TConfig>>();
                // Each listed instance is loaded in turn, so one failing instance makes the whole
                // summary fail.
                foreach (var instance in instances)
                {
                    statuses.Add(ConfigurableService.GetConfiguredInstanceData(operationContext, instance, config));
                }
                dashboard = CreateSummaryDashboard(statuses);
            }
            return dashboard;
        }

        /// <summary>
        /// Creates a summary dashboard for multiple instances.
        /// </summary>
        /// <param name="instanceStatuses">The dashbaords.</param>
        /// <returns>A panels dashboard for multiple configurations.</returns>
        public virtual StatusDashboard CreateSummaryDashboard(IEnumerable<ConfiguredInstanceData<TConfig>> instanceStatuses)
        {
            var dashboard = new StatusDashboard();

            // Add service description
            dashboard.Contents.Add(this.CreateServiceDescription());

            // List configurations
            dashboard.Contents.Add(CreateInstanceListing(instanceStatuses));

            return dashboard;
        }

        /// <summary>
        /// Returns panels for a single instance.
        /// </summary>
        /// <param name="instanceData">Data.</param>
        /// <returns>The panels.</returns>
        public virtual StatusDashboard CreateInstanceDashboard(ConfiguredInstanceData<TConfig> instanceData)
        {
            var dashboard = new StatusDashboard();

            dashboard.Contents.AddRange(CreateInstancePanels(instanceData));

            return dashboard;
        }

        /// <summary>
        /// Creates the integration's description.
        /// </summary>
        /// <returns>The description widget.</returns>
        protected virtual IDashboardContent CreateServiceDescription()
        {
            // An empty custom content still takes a slot in the summary, so subclasses override
            // this rather than removing it.
            return new DashboardCustomContent("");
            // Default implementation does not create a service description.
        }

        /// <summary>
        /// On the summary panel, lists all configurations and their statuses.
        /// </summary>
        /// <param name="instanceDataSets">Status data.</param>
        /// <returns>A list widget.</returns>
        protected virtual DashboardList CreateInstanceListing(IEnumerable<ConfiguredInstanceData<TConfig>> instanceDataSets)
        {
            var listing = new DashboardList();
            // Count() enumerates the sequence before the null check below, so a null sequence
            // throws here; the header for three instances reads "Configurations (3)".
            listing.Title = string.Format(this.ConfigurationInstancesHeader, instanceDataSets.Count().ToString());

            // Create the "add configuration" commnand.
            listing.Commands.Add(DashboardHelper.CreateDomainCommand(
                ConfigurableService.AddConfigurationLabel, 
                "AddConfiguration"
                ));

            if(instanceDataSets != null)
            {
                // Instances with no configuration sort and display under "???", so the listing
                // still shows them.
                foreach(var d in instanceDataSets.OrderBy(data => data.Configuration?.DisplayName ?? "???"))
                {
                    listing.Items.Add(this.CreateInstanceListingItem(d));
                }
            }

            return listing;
        }

        /// <summary>
        /// Creates the listing item for the configured instance that is provided.
        /// </summary>
        /// <param name="instanceData">Status data for the instance</param>
        /// <returns>An item.</returns>
        protected virtual DashboardListItem CreateInstanceListingItem(ConfiguredInstanceData<TConfig> instanceData)
        {
            var item = new DashboardListItem();
            // The display name is shown as given and not HTML encoded, unlike the description
            // below.
            item.Title = instanceData.Configuration?.DisplayName ?? "???";
            item.TreePath = instanceData.InstanceId;
            item.StatusSummary = instanceData.DomainStatusSummary;
            // This overwrites the label on the summary object held by the instance data, not on a
            // copy made here.
            item.StatusSummary.Label = this.GetStatusText(item.StatusSummary.Status);
            item.Commands.Add(DashboardHelper.CreateSelectConfigurationNodeCommand(ConfigurableService.GetDomainId(instanceData.InstanceId), "Configure"));
            item.Commands.Add(DashboardHelper.CreateDomainCommand(this.ConfigurableService.RemoveConfigurationInstanceLabel, MultiInstanceConfigurableService<TConfig>.MultiInstanceConfigurableServiceMethods.GetRemoveConfigurationInstance(instanceData.InstanceId)));
            // The description is HTML encoded because it is user text placed into raw HTML.
            item.InnerContent = new DashboardCustomContent($"<span>{WebUtility.HtmlEncode(instanceData.Configuration?.Description ?? "???")}</span>");
            return item;
        }

        /// <summary>
        /// The status panel for the instance.
        /// </summary>
        /// <param name="instanceData"></param>
        /// <returns></returns>
        public virtual DashboardPanel CreateStatusPanel(ConfiguredInstanceData<TConfig> instanceData)
        {
            var statusPanel = new DashboardPanel() { Title = "Status" };

            string statusText;
            // Warning is shown as enabled; any status other than the four handled ones throws.
            if (instanceData.DomainStatusSummary.Status == DomainStatus.Enabled || instanceData.DomainStatusSummary.Status == DomainStatus.Warning)
            {
                statusText = $"This configuration is <span class='status-ok'>enabled</span>.";
            }
            else if (instanceData.DomainStatusSummary.Status == DomainStatus.Disabled)
            {
                statusText = $"This configuration is <span class='status-disabled'>disabled</span>.";
            }
            else if (instanceData.DomainStatusSummary.Status == DomainStatus.Error)
            {
                statusText = $"The configuration is <span class='status-error'>not active</span> due to one or more issues.";
            }
            else
            {
                throw new NotSupportedException();
            }

            statusPanel.InnerContent = new DashboardCustomContent(statusText);

            return statusPanel;
        }

        /// <summary>
        /// A panel to view. Default implementation is empty.
        /// </summary>
        /// <param name="instanceData">The data associated with this instance.</param>
        /// <returns>The instance panels.</returns>
        protected virtual IEnumerable<DashboardPanel> CreateInstancePanels(ConfiguredInstanceData<TConfig> instanceData)
        {
            // The remove command here carries no instance ID, unlike the listing command, so the
            // service must resolve the instance from its own context.
            var configurationPanel = new DashboardPanel
            {
                Title = this.ConfigurationLocationPanelHeader,
                Background = PanelBackground.Primary,
                Commands =
                {
                    // Create the "remove configuration" commnand.
                    DashboardHelper.CreateDomainCommand(this.ConfigurableService.RemoveConfigurationLabel, "RemoveConfiguration")
                }
            };
            string locationHtml = this.CreateLocationPanelHtml(instanceData);
            configurationPanel.InnerContent = new DashboardCustomContent(locationHtml);

            yield return configurationPanel;

        }

        /// <summary>
        /// The HTML to use inside the author-created panels.
        /// </summary>
        /// <param name="instanceData"></param>
        /// <returns>The HTML</returns>
        protected virtual string CreateLocationPanelHtml(ConfiguredInstanceData<TConfig> instanceData)
        {
            // The ID is encoded because instance names come from user input.
            return $"{InstanceIdTitle}<span style='font-style:italic'>{WebUtility.HtmlEncode(instanceData.InstanceId)}</span>";
        }

        /// <summary>
        /// Returns the localized display name for a given enum based status identifier.
        /// </summary>
        /// <param name="status">The identifier of the status.</param>
        /// <returns>A displayable text for the status.</returns>
        protected virtual string GetStatusText(DomainStatus status)
        {
            switch (status)
            {
                case DomainStatus.Enabled: return "Enabled";
                case DomainStatus.Disabled: return "Disabled";
                case DomainStatus.Warning: return "Warning";
                case DomainStatus.Error: return "Error";
            }
            // Statuses not handled above get a fixed "Unknown" label instead of throwing.
            return "Unknown";
        }
    }
}
