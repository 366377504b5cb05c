/*
 * Builds the configuration status dashboards for an external repository connector. One dashboard
 * summarizes every connection: a service description followed by a listing sorted by name. The
 * other covers a single connection with status, location and authentication panels. Every builder
 * is virtual, so a derived class can replace any single part. By default, the service description
 * and the per-item location HTML are empty. Status values become text or HTML through DomainStatus
 * checks, and the authentication panel is built as an XML fragment that has one list item for each
 * kind of authentication the connection requires.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
    /// <summary>
    /// A component that can generate dashboards related to an external repository connector.
    /// </summary>
    public class RepositoryDashboardGenerator
    {

        /// <summary>
        /// The application context.
        /// </summary>
        public IApplicationContext ApplicationContext { get; internal set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RepositoryDashboardGenerator()
        {

        }

        /// <summary>
        /// Creates a summary dashboard for the connection instances with the specified status list.
        /// </summary>
        /// <param name="instanceStatuses">The connection statuses to display.</param>
        /// <returns>A dashboard.</returns>
        public virtual StatusDashboard CreateSummaryDashboard(IEnumerable<RepositoryConnectionStatus> instanceStatuses)
        {

            // The service description is added before the connection listing, and that order sets
            // the order of the two sections on the summary dashboard.
            StatusDashboard result = new StatusDashboard();
            result.Contents.Add(CreateServiceDescription());
            result.Contents.Add(CreateInstanceListing(instanceStatuses));
            return result;

        }

        /// <summary>
        /// Creates a dashboard for a connection instance.
        /// </summary>
        /// <param name="instanceStatus">The connection status.</param>
        /// <returns>The dashboard.</returns>
        public virtual StatusDashboard CreateInstanceDashboard(RepositoryConnectionStatus instanceStatus)
        {

            // The status panel comes first, and the location panel comes before the authentication
            // panel. An unsupported status throws from the status panel.
            StatusDashboard result = new StatusDashboard();
            result.Contents.Add(CreateStatusPanel(instanceStatus));
            result.Contents.Add(CreateLocationPanel(instanceStatus));
            result.Contents.Add(CreateAuthenticationPanel(instanceStatus));
            return result;

        }

        /// <summary>
        /// Creates a panel that displays basic information of the service.
        /// </summary>
        protected virtual IDashboardContent CreateServiceDescription()
        {

            // By default the description is an empty custom content item, so the summary keeps its
            // two-part layout even when no text is supplied.
            return new DashboardCustomContent("");

        }

        /// <summary>
        /// Creates a panel that shows a list of configured connections.
        /// </summary>
        /// <param name="instanceStatuses">The statuses.</param>
        /// <returns>The panel.</returns>
        protected virtual DashboardList CreateInstanceListing(IEnumerable<RepositoryConnectionStatus> instanceStatuses)
        {

            var result = new DashboardList();
            // Count() enumerates the statuses once, and the ordering below enumerates them again,
            // so a lazily built sequence is evaluated twice. A null argument gives the title
            // "Connections (0)" and an empty list.
            result.Title = "Connections (" + WebUtility.HtmlEncode((instanceStatuses?.Count() ?? 0).ToString()) + ")";
            // The "Add Connection" command is added whatever the number of connections, so it is
            // also present when the list is empty.
            result.Commands.Add(DashboardHelper.CreateDomainCommand("Add Connection", "AddConfiguration", ""));
            if (instanceStatuses != null)
                foreach (var status in instanceStatuses.OrderBy((status) => { return status.Name; }))
                    result.Items.Add(CreateInstanceListingItem(status));
            return result;

        }

        /// <summary>
        /// Creates an item for the instance listing.
        /// </summary>
        /// <param name="connectionStatus">The status of the instance.</param>
        /// <returns>The item.</returns>
        protected virtual DashboardListItem CreateInstanceListingItem(RepositoryConnectionStatus connectionStatus)
        {

            var result = new DashboardListItem();
            result.Title = connectionStatus.Name;
            // The TreePath and the "Configure" command both use DomainId, which ties the list item
            // to its node in the configuration tree.
            result.TreePath = connectionStatus.DomainId;
            result.StatusSummary = new DomainStatusSummary();
            result.StatusSummary.Status = connectionStatus.Status;
            // The label comes from GetStatusText. For example, a Warning status is labelled
            // "Active", the same label as Enabled.
            result.StatusSummary.Label = GetStatusText(connectionStatus.Status);
            string authTypeTitle;
            switch (connectionStatus.AuthType)
            {
                case ExtensionAuthenticationMode.NoAuthentication:
                    authTypeTitle = "No authentication";
                    break;
                case ExtensionAuthenticationMode.UseCommonAuthentication:
                    authTypeTitle = "Common authentication";
                    break;
                case ExtensionAuthenticationMode.UseUserAuthentication:
                    authTypeTitle = "User-specific authentication";
                    break;
                default:
                    // Modes not listed above are named after their enum member, so a member named
                    // X gives "X authentication". For a numeric value with no member, Enum.GetName
                    // returns null and the text becomes " authentication".
                    authTypeTitle = Enum.GetName(typeof(ExtensionAuthenticationMode), connectionStatus.AuthType) + " authentication";
                    break;
            }

            // The authentication title is HTML-encoded because it can come from an enum name. The
            // surrounding span markup stays raw so that it renders as italic text.
            var listItemInfo = @"" +
                "<span style='font-style:italic'>" +
                "(" + WebUtility.HtmlEncode(authTypeTitle) + ")" +
                "</span>";

            // The location HTML comes first and is inserted without encoding, so an override of
            // GetInstanceListingItemLocationInformationHtml has to encode any values it embeds.
            result.InnerContent = new DashboardCustomContent(
                GetInstanceListingItemLocationInformationHtml(connectionStatus) + listItemInfo);

            result.Commands.Add(DashboardHelper.CreateSelectConfigurationNodeCommand(
                connectionStatus.DomainId, "Configure"));

            // The command ID has the connection's InstanceId appended, which tells apart the
            // connections removed from the shared summary list. The single-connection panel uses
            // the plain "RemoveConfiguration" ID instead.
            result.Commands.Add(DashboardHelper.CreateDomainCommand("Remove", "RemoveConfiguration_" + connectionStatus.InstanceId, ""));

            return result;

        }

        /// <summary>
        /// Gets the HTML for the location information for the list item.
        /// </summary>
        /// <param name="connectionStatus">The connection status.</param>
        /// <returns>The HTML.</returns>
        protected virtual string GetInstanceListingItemLocationInformationHtml(RepositoryConnectionStatus connectionStatus)
        {

            return "";

        }

        /// <summary>
        /// Creates a panel for showing status information of a service connection instance.
        /// </summary>
        /// <param name="instanceStatus">The connection's status information.</param>
        protected virtual DashboardPanel CreateStatusPanel(RepositoryConnectionStatus instanceStatus)
        {

            var result = new DashboardPanel()
            {
                Title = "Status",
            };

            string desc;
            // Warning counts as active, the same as Enabled, which matches GetStatusText. Unlike
            // GetStatusText, which returns "Unknown", this panel has no fallback text for other
            // statuses.
            if (instanceStatus.Status == DomainStatus.Enabled || instanceStatus.Status == DomainStatus.Warning)
                desc = "This connection is <span class='status-ok'>active</span>.";
            else if (instanceStatus.Status == DomainStatus.Disabled)
                desc = "This connection is <span class='status-disabled'>disabled</span>.";
            else if (instanceStatus.Status == DomainStatus.Error)
                desc = "The connection is <span class='status-error'>not active</span> due to one or more issues.";
            else
                throw new NotSupportedException();

            result.InnerContent = new DashboardCustomContent(desc);

            return result;

        }

        /// <summary>
        /// Creates a panel for showing location information of a service connection instance.
        /// </summary>
        /// <param name="instanceStatus">The connection's status information.</param>
        protected virtual DashboardPanel CreateLocationPanel(RepositoryConnectionStatus instanceStatus)
        {

            var result = new DashboardPanel()
            {
                Title = "Connection",
                Background = PanelBackground.Standard,
                Commands =
                {
                    DashboardHelper.CreateDomainCommand("Remove Connection", "RemoveConfiguration", ""),
                },
            };

            // The InstanceId is HTML-encoded before it goes into the markup. Only the label and
            // the italic span around it are literal HTML.
            string description = @"" +
                  "Connection ID: <span style='font-style:italic'>" + WebUtility.HtmlEncode(instanceStatus.InstanceId) + "</span>";

            result.InnerContent = new DashboardCustomContent(description);

            return result;
        }

        /// <summary>
        /// Creates a panel for showing authentication status of a service connection instance.
        /// </summary>
        /// <param name="instanceStatus">The connection's status information.</param>
        protected virtual DashboardPanel CreateAuthenticationPanel(RepositoryConnectionStatus instanceStatus)
        {

            // The panel body is built through a callback that receives an XmlDocument. Every node
            // is created from that document, because nodes created by another document cannot be
            // appended to the fragment.
            return new DashboardPanel()
            {
                Title = "Authentication",
                Background = PanelBackground.Standard,
                InnerContent = new DashboardCustomContent(new XmlContentGenerator((xml) =>
                {

                    XmlDocumentFragment result = xml.CreateDocumentFragment();
                    var p = xml.CreateElement("p");
                    // Modes other than the three handled in GetAuthenticationTypeName throw
                    // NotImplementedException here, whereas the list item falls back to the enum
                    // name for such modes.
                    var authType = GetAuthenticationTypeName(instanceStatus.AuthType);
                    // InnerText already escapes its value, so the HtmlEncode call encodes the text
                    // twice. A name containing "&" would display as "&amp;".
                    p.InnerText = "This connection uses " + WebUtility.HtmlEncode(authType) + " authentication to access content.";
                    result.AppendChild(p);
                    // The list is appended even if no authentication is required, in which case
                    // the panel holds the sentence and an empty list.
                    var ul = xml.CreateElement("ul");
                    ul.SetAttribute("style", "list-style:none;");
                    result.AppendChild(ul);
                    // The three blocks follow one pattern. Each adds a list item with a state
                    // sentence, plus a command whose ID names the authentication role and whose
                    // title depends on whether that role is already authenticated.
                    if (instanceStatus.CommonUserAuthenticationRequired)
                    {
                        var li = xml.CreateElement("li");
                        ul.AppendChild(li);
                        var command = new DashboardDomainCommand();
                        command.DomainCommandID = "AuthenticateCommon";
                        command.Attributes["style"] = "margin-left: 24px;";
                        if (instanceStatus.CommonUserAuthenticated)
                        {
                            // InnerXml parses the markup, so the span becomes an element. It must
                            // be set before the command is appended, because assigning InnerXml
                            // replaces all existing children of the item.
                            li.InnerXml = "The common user is <span class='status-ok'>authenticated</span>.";
                            command.Title = "Switch User...";
                        }
                        else
                        {
                            li.InnerXml = "The common user is <span class='status-error'>not authenticated</span>.";
                            command.Title = "Authenticate...";
                        }
                        // The command node is generated in the same document, then placed after
                        // the status text inside the list item.
                        li.AppendChild(command.Generate(xml));
                    }
                    if (instanceStatus.IndexerUserAuthenticationRequired)
                    {
                        var li = xml.CreateElement("li");
                        ul.AppendChild(li);
                        var command = new DashboardDomainCommand();
                        command.DomainCommandID = "AuthenticateIndexer";
                        command.Attributes["style"] = "margin-left: 24px;";
                        if (instanceStatus.IndexerUserAuthenticated)
                        {
                            li.InnerXml = "The indexer user is <span class='status-ok'>authenticated</span>.";
                            command.Title = "Switch User...";
                        }
                        else
                        {
                            li.InnerXml = "The indexer user is <span class='status-error'>not authenticated</span>.";
                            command.Title = "Authenticate...";
                        }
                        li.AppendChild(command.Generate(xml));
                    }
                    if (instanceStatus.PermissionsUserAuthenticationRequired)
                    {
                        var li = xml.CreateElement("li");
                        ul.AppendChild(li);
                        var command = new DashboardDomainCommand();
                        command.DomainCommandID = "AuthenticatePermissions";
                        command.Attributes["style"] = "margin-left: 24px;";
                        if (instanceStatus.PermissionsUserAuthenticated)
                        {
                            li.InnerXml = "The permissions retriever is <span class='status-ok'>authenticated</span>.";
                            command.Title = "Switch User...";
                        }
                        else
                        {
                            li.InnerXml = "The permissions retriever is <span class='status-error'>not authenticated</span>.";
                            command.Title = "Authenticate...";
                        }
                        li.AppendChild(command.Generate(xml));
                    }
                    return result;

                })),
            };

        }

        /// <summary>
        /// Gets the status text corresponding to the specified status.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>The text.</returns>
        protected virtual string GetStatusText(DomainStatus status)
        {
            // Statuses not listed return "Unknown" instead of throwing, so the summary list still
            // renders for them.
            switch (status)
            {
                case DomainStatus.Enabled:
                case DomainStatus.Warning:
                    return "Active";
                case DomainStatus.Disabled:
                    return "Disabled";
                case DomainStatus.Error:
                    return "Error";
                default:
                    return "Unknown";
            }

        }

        /// <summary>
        /// Gets the name corresponding to the specified authentication mode.
        /// </summary>
        /// <param name="authType">The authentication mode.</param>
        /// <returns>The name.</returns>
        protected virtual string GetAuthenticationTypeName(ExtensionAuthenticationMode authType)
        {

            // The names are lowercase phrases because they are inserted into the sentence "This
            // connection uses … authentication".
            switch (authType)
            {
                case ExtensionAuthenticationMode.NoAuthentication:
                    return "anonymous";
                case ExtensionAuthenticationMode.UseCommonAuthentication:
                    return "common user";
                case ExtensionAuthenticationMode.UseUserAuthentication:
                    return "user-specific";
                default:
                    throw new NotImplementedException();
            }

        }

    }

}
