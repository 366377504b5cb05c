/*
 * Builds the connector's summary dashboard in a fixed order: a description text, a list of all
 * connections, and a panel of used open source licenses. Each connection becomes a list item
 * carrying its display name, its tree path, a status summary with a label, optional
 * caller-supplied content, and select and remove commands. The list itself carries the command for
 * adding a new connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BrariRix.DataStructures;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;

namespace BrariRix.DashboardGeneration
{
    public static class SummaryDashboardGeneration
    {
        public static StatusDashboard GenerateSummaryDashboard(ConnectorInformation connectorInfo, List<ConnectionStatus> connectionStatuses,
            Func<ConnectionStatus, IDashboardContent> createCustomInstanceSummaryContent)
        {
            var dashboard = new StatusDashboard();

            dashboard.Contents.Add(CreateConnectorDescription(connectorInfo.ExternalRepositoryName));
            dashboard.Contents.Add(CreateInstanceListing(connectionStatuses, createCustomInstanceSummaryContent));

            dashboard.Contents.Add(CreateLicensePanel(connectorInfo.UsedOpenSourceLicenses));

            return dashboard;
        }

        private static DashboardText CreateConnectorDescription(string connectorName)
        {
            return new DashboardText($"This connector provides vault users access to {connectorName}.");
        }

        /// <summary>
        /// Builds raw HTML, one paragraph per license holding a project link, a license link and
        /// the license type; an empty license list yields a panel with empty content.
        /// </summary>
        private static DashboardPanel CreateLicensePanel(IReadOnlyList<LicenseInfo> usedLicenses)
        {
            var innerContent = "";

            foreach (var license in usedLicenses)
            {
                var licenseLink = new DashboardLink("License", license.LicenseUrl);
                var repoLink = new DashboardLink(license.ProjectName, license.ProjectHomepage);
                innerContent += $"<p>{DashboardHelper.ToXmlString(repoLink, false)} - {DashboardHelper.ToXmlString(licenseLink, false)} ({license.LicenseType})</p>";
            }

            return new DashboardPanel
            {
                Title = "Used open source licenses",
                InnerContent = new DashboardCustomContent(innerContent)
            };
        }

        /// <summary>
        /// The title counts every collected instance, e.g. three instances give "Connections (3)".
        /// </summary>
        private static DashboardList CreateInstanceListing(List<ConnectionStatus> instanceStatuses, Func<ConnectionStatus, IDashboardContent> createCustomInstanceSummaryContent)
        {
            var list = new DashboardList
            {
                Title = $"Connections ({WebUtility.HtmlEncode(instanceStatuses.Count().ToString())})"
            };

            // The add command is attached to the list, not to any item, so it is present even when
            // there are no connections.
            list.Commands.Add(DashboardCommands.AddConfiguration());

            foreach (var instanceStatus in instanceStatuses)
            {
                list.Items.Add(CreateInstanceSummary(instanceStatus, createCustomInstanceSummaryContent));
            }

            return list;
        }

        private static DashboardListItem CreateInstanceSummary(ConnectionStatus connection, Func<ConnectionStatus, IDashboardContent> createCustomInstanceSummaryContent)
        {
            // TreePath uses the domain id, the same value the select command targets.
            var item = new DashboardListItem
            {
                Title = connection.Name,
                TreePath = connection.DomainId,
                StatusSummary = GetGraphicalConnectionStatusSummary(connection)
            };

            var customContent = createCustomInstanceSummaryContent(connection);

            // A null from the hook leaves the item's default inner content untouched.
            if (customContent != null)
            {
                item.InnerContent = customContent;
            }

            item.Commands.Add(DashboardCommands.SelectConfiguration(connection));
            item.Commands.Add(DashboardCommands.RemoveConfiguration(connection));

            return item;
        }

        /// <summary>
        /// The status is evaluated twice, once for Status and once for the label, and each read
        /// re-runs ConnectionStatus's precedence checks.
        /// </summary>
        private static DomainStatusSummary GetGraphicalConnectionStatusSummary(ConnectionStatus connection)
        {
            return new DomainStatusSummary
            {
                Status = connection.Status,
                Label = GetStatusText(connection.Status)
            };
        }

        private static string GetStatusText(SolviVio.Configuration.Domain.DomainStatus status)
        {
            switch (status)
            {
                case SolviVio.Configuration.Domain.DomainStatus.Enabled:
                    return "Active";
                case SolviVio.Configuration.Domain.DomainStatus.Disabled:
                    return "Disabled";
                // Warning is labelled "Active" like Enabled, consistent with
                // ConnectionStatus.IsRunning treating both as running; the colored status still
                // tells the two apart.
                case SolviVio.Configuration.Domain.DomainStatus.Warning:
                    return "Active";
                case SolviVio.Configuration.Domain.DomainStatus.Error:
                    return "Error";
                default:
                    return "Unknown";
            }
        }
    }
}
