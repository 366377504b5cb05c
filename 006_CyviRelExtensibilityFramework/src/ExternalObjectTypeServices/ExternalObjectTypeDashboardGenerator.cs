/*
 * Builds the status dashboards for the external object type plugin from a list of connection
 * status objects. The summary dashboard shows the plugin description, its ID and a sentence for
 * the configuration mode. It lists connections only when separate connection configurations are
 * allowed. The per-instance dashboard shows a single panel with that connection's ID. Every
 * building block is a protected virtual method, so a subclass can replace one piece without
 * rebuilding the whole dashboard.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalObjectTypes;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypeServices
{
    /// <summary>
    /// This class is used to create dashboards for the external objects type server.
    /// </summary>
    public class ExternalObjectTypeDashboardGenerator
    {
        public virtual StatusDashboard CreateSummaryDashboard(
            IEnumerable<ExternalObjectTypeConnectionStatus> instanceStatuses,
            IService service,
            ConfigurationMode configMode)
        {
            var dashboard = new StatusDashboard();
            // The service GUID is placed into raw HTML content next to the description block.
            dashboard.Contents.Add(this.CreateServiceDescription());
            dashboard.Contents.Add(
                new DashboardCustomContent("<div class='content'>Plugin ID: " + service.Guid + "</div>"));


            // Add statuses.
            if (configMode == ConfigurationMode.ServiceOnly)
                dashboard.Contents.Add(
                    new DashboardText("The plugin works with a single configuration."));
            else if (configMode == ConfigurationMode.Required)
                dashboard.Contents.Add(
                    new DashboardText("The plugin needs a connection configuration to function."));
            else if (configMode == ConfigurationMode.Optional)
                dashboard.Contents.Add(
                    new DashboardText("The plugin works with and without separate connection configuration."));

            // Instance listing.
            if (configMode == ConfigurationMode.Optional
                || configMode == ConfigurationMode.Required)
                dashboard.Contents.Add(CreateInstanceListing(instanceStatuses));

            return dashboard;
        }

        public virtual StatusDashboard CreateInstanceDashboard(ExternalObjectTypeConnectionStatus instanceStatus)
        {
            var dashboard = new StatusDashboard();
            // The instance dashboard holds only the connection panel that shows the ID.
            dashboard.Contents.Add(CreateLocationPanel(instanceStatus));

            return dashboard;
        }

        protected virtual IDashboardContent CreateServiceDescription()
        {
            return
                new DashboardCustomContent(
                    "<div class='content'>This plugin provides external object types data source.</div>");
        }

        protected virtual DashboardList CreateInstanceListing(
            IEnumerable<ExternalObjectTypeConnectionStatus> instanceStatuses)
        {
            // The title embeds the count of statuses. For example, three statuses give
            // "Connections (3)".
            var list = new DashboardList {Title = $"Connections ({instanceStatuses.Count()})"};

            // The add command is attached to the list itself, so it appears even when there are no
            // connections.
            list.Commands.Add(DashboardHelper.CreateDomainCommand("Add Connection", "AddConfiguration"));

            if (null != instanceStatuses)
                foreach (var instanceStatus in instanceStatuses.OrderBy(status => status.Name))
                {
                    var item = new DashboardListItem();
                    item.Title = instanceStatus.Name;
                    // TreePath and the select command both use DomainId, which ties the list row
                    // to that connection's configuration node.
                    item.TreePath = instanceStatus.DomainId;
                    item.StatusSummary = new DomainStatusSummary();
                    item.StatusSummary.Status = instanceStatus.Status;
                    item.StatusSummary.Label = this.GetStatusText(instanceStatus.Status);

                    item.Commands.Add(DashboardHelper.CreateSelectConfigurationNodeCommand(instanceStatus.DomainId));
                    // The command name carries the instance ID, so each row's remove command is
                    // distinct. For example, instance "abc" gives "RemoveConfiguration_abc".
                    item.Commands.Add(DashboardHelper.CreateDomainCommand("Remove",
                        "RemoveConfiguration_" + instanceStatus.InstanceId));

                    list.Items.Add(item);
                }

            return list;
        }

        protected virtual DashboardPanel CreateStatusPanel(ExternalObjectTypeConnectionStatus instanceStatus)
        {
            var panel = new DashboardPanel
            {
                Title = "Status"
            };

            string text;
            // Enabled and Running both count as active. Any status other than the four tested here
            // throws NotSupportedException instead of producing text.
            if (instanceStatus.Status == DomainStatus.Enabled || instanceStatus.Status == DomainStatus.Running)
                text = "This connection is <span class='status-ok'>active</span>.";
            else if (instanceStatus.Status == DomainStatus.Disabled)
                text = "This connection is <span class='status-disabled'>disabled</span>.";
            else if (instanceStatus.Status == DomainStatus.Error)
                text = "The connection is <span class='status-error'>not active</span> due to one or more issues.";
            else
                throw new System.NotSupportedException();


            panel.InnerContent = new DashboardCustomContent(text);

            return panel;
        }

        protected virtual DashboardPanel CreateLocationPanel(ExternalObjectTypeConnectionStatus instanceStatus)
        {
            var panel = new DashboardPanel
            {
                Title = "Connection",
                Background = PanelBackground.None,
                Commands = {DashboardHelper.CreateDomainCommand("Remove Connection", "RemoveConfiguration")}
            };

            // HtmlEncode makes characters such as < or & in the instance ID show as text inside
            // the HTML span instead of being read as markup.
            var content =
                $"Connection ID: <span style='font-style:italic'>{WebUtility.HtmlEncode(instanceStatus.InstanceId)}</span>"; ;

            panel.InnerContent = new DashboardCustomContent(content);

            return panel;
        }

        protected virtual string GetStatusText(DomainStatus status)
        {
            // Turns a status into the short label shown in list rows. Any value without its own
            // case returns "Unknown".
            switch (status)
            {
                case DomainStatus.Enabled:
                    return "Active";
                case DomainStatus.Disabled:
                    return "Disabled";
                case DomainStatus.Enabled:
                    return "Active";
                case DomainStatus.Error:
                    return "Error";
                default:
                    return "Unknown";
            }
        }
    }
}
