/*
 * Builds status dashboards for an external object type data source service: a summary dashboard
 * that lists every configured connection, and a per-connection dashboard showing its ID and a
 * message. The two public methods build a StatusDashboard from protected virtual builders, so a
 * subclass can replace any section on its own. Connection entries carry domain commands whose
 * names hold the action and, for list items, the instance ID. Apart from the ApplicationContext
 * property, which these methods never read, no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility;
using SolviVio.Configuration.Domain.Dashboards;
using System.Net;
using SolviVio.Configuration.Domain;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    public class ExternalObjectTypeDashboardGenerator
    {
        /// <summary>
        /// The application context
        /// </summary>
        public IApplicationContext ApplicationContext { get; internal set; }

        /// <summary>
        /// Creates the summary dashboard.
        /// </summary>
        /// <param name="instanceStatuses">The instance statuses.</param>
        /// <param name="service">The service.</param>
        /// <returns></returns>
        public virtual StatusDashboard CreateSummaryDashboard(IEnumerable<ExternalObjectTypeConnectionStatus> instanceStatuses, IService service)
        {
            var dashboard = new StatusDashboard();
            // Contents show in the order they are added: service description, service ID line,
            // then the connection list.
            dashboard.Contents.Add(this.CreateServiceDescription());
            dashboard.Contents.Add(new DashboardCustomContent(String.Format("<div class='content'>Service ID: {0}</div>", service.Guid)));
            dashboard.Contents.Add(this.CreateInstanceListing(instanceStatuses));
            return dashboard;
        }


        /// <summary>
        /// Creates the instance dashboard.
        /// </summary>
        /// <param name="instanceStatus">The instance status.</param>
        /// <param name="infoMessage">The info message.</param>
        /// <returns></returns>
        public virtual StatusDashboard CreateInstanceDashboard(ExternalObjectTypeConnectionStatus instanceStatus, string infoMessage)
        {
            var dashboard = new StatusDashboard();
            dashboard.Contents.Add(this.CreateConnectionInfoPanel(instanceStatus, infoMessage));
            return dashboard;
        }

        /// <summary>
        /// Creates the service description.
        /// </summary>
        /// <returns></returns>
        protected virtual IDashboardContent CreateServiceDescription()
        {
            // Returns fixed markup with no caller data, so nothing here needs encoding.
            return new DashboardCustomContent("<div class='content'>This plugin provides an external object types data source service.</div>");
        }

        /// <summary>
        /// Creates the instance listing.
        /// </summary>
        /// <param name="instanceStatuses">The instance statuses.</param>
        /// <returns></returns>
        protected virtual DashboardList CreateInstanceListing(IEnumerable<ExternalObjectTypeConnectionStatus> instanceStatuses)
        {
            DashboardList instanceListing = new DashboardList();

            // A null sequence gives a count of 0 rather than throwing, and the loop below is
            // skipped for it too. For example, three statuses give "Configured Connections (3)".
            // The sequence is enumerated here and again by the loop.
            instanceListing.Title = "Configured Connections" + " (" + WebUtility.HtmlEncode((instanceStatuses != null ? instanceStatuses.Count() : 0).ToString()) + ")";

            instanceListing.Commands.Add(DashboardHelper.CreateDomainCommand("Add Connection", "AddConfiguration"));

            if (instanceStatuses != null)
            {
                // Sorting by name keeps the listing order independent of the order the caller
                // supplies.
                foreach (ExternalObjectTypeConnectionStatus instanceStatus in instanceStatuses.OrderBy(status => status.Name))
                {
                    var newItem = new DashboardListItem();
                    newItem.Title = instanceStatus.Name;
                    // DomainId is used both as the tree path and in the select command, so the
                    // item and its command point at the same configuration node.
                    newItem.TreePath = instanceStatus.DomainId;
                    newItem.StatusSummary = new DomainStatusSummary();
                    newItem.StatusSummary.Status = instanceStatus.Status;
                    newItem.StatusSummary.Label = this.GetStatusText(instanceStatus.Status);
                    newItem.Commands.Add(DashboardHelper.CreateSelectConfigurationNodeCommand(instanceStatus.DomainId));
                    // The command name carries the instance ID so the handler can tell which
                    // connection to remove; instance "abc" gives "RemoveConfiguration_abc".
                    newItem.Commands.Add(DashboardHelper.CreateDomainCommand("Remove", "RemoveConfiguration_" + instanceStatus.InstanceId));
                    instanceListing.Items.Add(newItem);
                }
            }

            return instanceListing;
        }

        protected virtual DashboardPanel CreateConnectionInfoPanel(ExternalObjectTypeConnectionStatus instanceStatus, string infoMessage)
        {
            // The panel's Remove command has no instance suffix, because this dashboard already
            // belongs to a single connection.
            var infoPanel = new DashboardPanel()
            {
                Title = "External object type source",
                Background = PanelBackground.None,
                Commands =
                {
                    DashboardHelper.CreateDomainCommand("Remove", "RemoveConfiguration")
                }
            };

            // The instance ID and the message are HTML-encoded before they go into markup, so
            // characters like angle brackets in them show as text.
            string content = "Connection ID: <span style='font-style:italic'>" + WebUtility.HtmlEncode(instanceStatus.InstanceId) + "</span>";

            content += "<p><br/>" + WebUtility.HtmlEncode(infoMessage) + "</p>";

            infoPanel.InnerContent = new DashboardCustomContent(content);

            return infoPanel;
        }

        protected virtual string GetStatusText(DomainStatus status)
        {
            // Warning gets the same "Enabled" label as Enabled, while the item's Status field
            // still keeps the real value. Any value outside these four cases gets "Unknown".
            switch (status)
            {
                case DomainStatus.Enabled:
                    return "Enabled";
                case DomainStatus.Disabled:
                    return "Disabled";
                case DomainStatus.Warning:
                    return "Enabled";
                case DomainStatus.Error:
                    return "Error";
                default:
                    return "Unknown";
            }
        }
    }
}
