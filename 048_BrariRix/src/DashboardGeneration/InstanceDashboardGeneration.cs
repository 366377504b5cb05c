/*
 * Builds the dashboard for a single connection. It first adds a list of missing required user
 * authentications and then lets the caller append its own contents.
 */
using System;
using System.Net;
using BrariRix.DataStructures;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;

namespace BrariRix.DashboardGeneration
{
    public static class InstanceDashboardGeneration
    {
        public static StatusDashboard GenerateInstanceDashBoard(ConnectionStatus connectionStatus, Action<StatusDashboard, ConnectionStatus> addCustomInstanceDashboardContents)
        {
            var dashboard = new StatusDashboard();

            dashboard.Contents.Add(CreateAuthenticationIssuesInfo(connectionStatus));

            // Runs after the authentication list is added, so custom contents always appear below
            // it.
            addCustomInstanceDashboardContents(dashboard, connectionStatus);

            return dashboard;
        }

        /// <summary>
        /// The Required flags were already narrowed by the instance's authentication mode in
        /// ConnectionStatus, so each entry below appears only when that mode actually needs the
        /// user. A missing common user or permissions retriever is an Error, while a missing
        /// indexer user is only a Warning, matching the precedence used in ConnectionStatus.Status.
        /// </summary>
        private static IDashboardContent CreateAuthenticationIssuesInfo(ConnectionStatus connection)
        {
            var list = new DashboardList();
            if (connection.CommonUserAuthenticationRequired && !connection.CommonUserAuthenticated)
            {
                list.Items.Add(new DashboardListItem
                {
                    Title = "Common user not authenticated",
                    StatusSummary = new DomainStatusSummary
                    {
                        Status = DomainStatus.Error
                    }
                });
            }
            if (connection.PermissionsRetrieverAuthenticationRequired && !connection.PermissionsRetrieverAuthenticated)
            {
                list.Items.Add(new DashboardListItem
                {
                    Title = "Permissions retriever user not authenticated",
                    StatusSummary = new DomainStatusSummary
                    {
                        Status = DomainStatus.Error
                    }
                });
            }
            if (connection.IndexerUserAuthenticationRequired && !connection.IndexerUserAuthenticated)
            {
                list.Items.Add(new DashboardListItem
                {
                    Title = "Indexer user not authenticated",
                    StatusSummary = new DomainStatusSummary
                    {
                        Status = DomainStatus.Warning
                    }
                });
            }
            // The list is added even when empty, so its title then reads "Authentication issues
            // (0)"; with the common and indexer users both missing it reads "Authentication issues
            // (2)".
            list.Title = $"Authentication issues ({WebUtility.HtmlEncode(list.Items.Count.ToString())})";
            return list;
        }
    }
}
