/*
 * Builds the status dashboards for services that provide external object type connections: a
 * summary dashboard that lists the connections, and a per-connection dashboard with a location
 * panel and, if the service supports authentication, an authentication panel. There are two sets
 * of listing and summary methods. One works from ConfiguredInstanceData and reuses the base
 * listing with its add command removed. The other works from ExternalObjectTypeConnectionStatus
 * and builds each item itself. All methods read the inherited ConfigurableService and cast it to
 * the more specific service type they need. Dynamic values are HTML-encoded before they go into
 * the markup strings.
 */
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
	/// <summary>
	/// Class for dashboard generation for external object type connections.
	/// </summary>
	/// <typeparam name="TConfig">Configuration type of the object type source.</typeparam>
    public class ExternalObjectTypeDashboardGenerator<TConfig>
        : ConfigurableServiceDashboardGenerator<TConfig> where TConfig : ExternalObjectTypeConfiguration, IInstanceConfiguration, new()
    {
        /// <inheritdoc />
        protected override string ConfigurationInstancesHeader
        {
            get
            {
                // The {0} slot is not filled in this class, so whatever uses this header has to
                // format it.
                return "Configured Connections ({0})";
            }
        }

        /// <inheritdoc/>
        protected override string ConfigurationLocationPanelHeader
        {
            get
            {
                // Used as the title of the panel that CreateLocationPanel builds.
                return "External object type source";
            }
        }

        /// <inheritdoc />
        protected override string InstanceIdTitle => "Connection ID: ";

        /// <summary>
        /// Creates an instance of external object type connections dashboard generator.
        /// </summary>
        /// <param name="service">The object type service this generator belongs to.</param>
        public ExternalObjectTypeDashboardGenerator(IExternalObjectTypeService service) : base(service as MultiInstanceConfigurableService<TConfig>)
        {
        }

        /// <inheritdoc />
        public override StatusDashboard CreateSummaryDashboard(IEnumerable<ConfiguredInstanceData<TConfig>> instanceStatuses)
        {
            // Parts are added in this order: service description, service GUID line, then the
            // listing from the ConfiguredInstanceData override below, which has no add command.
            var statusDashboard = new StatusDashboard();
            statusDashboard.Contents.Add(this.CreateServiceDescription());
            // The service GUID is put into the div through string.Format.
            statusDashboard.Contents.Add(new DashboardCustomContent(string.Format("<div class='content'>Service ID: {0}</div>", this.ConfigurableService.Guid)));
            statusDashboard.Contents.Add(this.CreateInstanceListing(instanceStatuses));

            return statusDashboard;
        }

        /// <summary>
        /// Creates a status dashboard for external object type connections.
        /// </summary>
        /// <param name="instanceStatuses">Statuses for connections.</param>
        /// <returns>Status dashboard.</returns>
        public virtual StatusDashboard CreateSummaryDashboard(IEnumerable<ExternalObjectTypeConnectionStatus> instanceStatuses)
        {
            // Unlike the overload above, this one has no service ID line, and its listing comes
            // from the connection-status overload of CreateInstanceListing.
            var statusDashboard = new StatusDashboard();
            statusDashboard.Contents.Add(this.CreateServiceDescription());
            statusDashboard.Contents.Add(this.CreateInstanceListing(instanceStatuses));
            return statusDashboard;
        }

        /// <inheritdoc />
        public override StatusDashboard CreateInstanceDashboard(ConfiguredInstanceData<TConfig> instanceData)
        {
            var statusDashboard = new StatusDashboard();
            // The location panel is always added; the authentication panel is added only when the
            // checks below pass.
            statusDashboard.Contents.Add(this.CreateLocationPanel(instanceData.InstanceId));

            // The interface check comes before the cast to
            // ExternalObjectTypeServiceWithAuthentication<TConfig>, which supplies both calls used
            // below.
            if (this.ConfigurableService is IAuthenticationDataSupport)
            {
                var service = this.ConfigurableService as ExternalObjectTypeServiceWithAuthentication<TConfig>;
                AuthenticationInfoCollection supportedAuthentications = service.GetSupportedAuthentications(instanceData.Configuration, instanceData.InstanceId, AuthenticationReason.Authentication);
                // A null or empty collection means there are no authentication options for this
                // connection, so no panel is added.
                if (supportedAuthentications != null && supportedAuthentications.Count > 0)
                {
                    // Only the common user's state is asked for, keyed by this connection's
                    // instance ID.
                    var commonUserAuthenticated = service.IsCommonUserAuthenticated(instanceData.InstanceId);
                    statusDashboard.Contents.Add(CreateAuthenticationPanel(commonUserAuthenticated));
                }
            }

            return statusDashboard;
        }

        /// <summary>
        /// Creates an authentication panel.
        /// </summary>
        /// <param name="commonUserAuthenticated">Whether common user is authenticated or not.</param>
        /// <returns>Dashboard panel.</returns>
        protected virtual DashboardPanel CreateAuthenticationPanel(bool commonUserAuthenticated)
        {
            // The body is produced by a callback that receives the XML document to create nodes
            // in; the fragment it returns becomes the panel content.
            return new DashboardPanel()
            {
                Title = "Authentication",
                Background = PanelBackground.Standard,
                InnerContent = new DashboardCustomContent(new XmlContentGenerator((xml) =>
                {
                    // The fragment holds a paragraph followed by an unbulleted list with a single
                    // item that carries the status text and the command.
                    var xmlContent = xml.CreateDocumentFragment();
                    var paragraphElement = xml.CreateElement("p");
                    string commonUserText = "common user";
                    paragraphElement.InnerText = "This connection uses " + WebUtility.HtmlEncode(commonUserText) + " authentication to access content.";
                    xmlContent.AppendChild(paragraphElement);

                    var authenticationList = xml.CreateElement("ul");
                    authenticationList.SetAttribute("style", "list-style:none;");
                    xmlContent.AppendChild(authenticationList);

                    var listItem = xml.CreateElement("li");
                    authenticationList.AppendChild(listItem);

                    // The command ID "AuthenticateCommon" stays the same in both states; only its
                    // title changes.
                    var authenticateCommand = new DashboardDomainCommand()
                    {
                        DomainCommandID = "AuthenticateCommon"
                    };
                    authenticateCommand.Attributes["style"] = "margin-left: 24px;";

                    // For example, true gives an "authenticated" span with class status-ok and a
                    // "Switch User..." command; false gives "not authenticated" with status-error
                    // and "Authenticate...".
                    if (commonUserAuthenticated)
                    {
                        // InnerXml parses the string, so the span becomes a real element rather
                        // than escaped text.
                        listItem.InnerXml = "The common user is <span class='status-ok'>authenticated</span>.";
                        authenticateCommand.Title = "Switch User...";
                    }
                    else
                    {
                        listItem.InnerXml = "The common user is <span class='status-error'>not authenticated</span>.";
                        authenticateCommand.Title = "Authenticate...";
                    }

                    // The command is generated in the same document, which lets it be appended to
                    // the list item.
                    listItem.AppendChild(authenticateCommand.Generate(xml));

                    return xmlContent;
                }))
            };
        }

        /// <summary>
        /// Creates dashboard location panel. 
        /// </summary>
        /// <param name="instanceId">The instance id of the object type source.</param>
        /// <returns>Dashboard panel.</returns>
        protected virtual DashboardPanel CreateLocationPanel(string instanceId)
        {
            // The panel carries one command, "RemoveConfiguration", labelled with the service's
            // RemoveConfigurationLabel.
            var objectTypePanel = new DashboardPanel()
            {
                Title = this.ConfigurationLocationPanelHeader,
                Background = PanelBackground.Standard,
                Commands =
                {
                    DashboardHelper.CreateDomainCommand(this.ConfigurableService.RemoveConfigurationLabel, "RemoveConfiguration", "")
                }
            };
            // Only the instance ID is encoded. For example, "a<b" becomes "Connection ID: <span
            // style='font-style:italic'>a&lt;b</span>".
            string html = this.InstanceIdTitle + "<span style='font-style:italic'>" + WebUtility.HtmlEncode(instanceId) + "</span>";
            objectTypePanel.InnerContent = new DashboardCustomContent(html);

            return objectTypePanel;
        }

        /// <summary>
        /// Creates a listing of configured object type source instances.
        /// </summary>
        /// <param name="instanceStatuses">The object type source connection statuses list.</param>
        /// <returns>Dashboard list.</returns>
        virtual protected DashboardList CreateInstanceListing(IEnumerable<ExternalObjectTypeConnectionStatus> instanceStatuses)
        {
            var instanceListing = new DashboardList();
            // A null sequence gives "Connections (0)" and no items; three statuses give
            // "Connections (3)".
            instanceListing.Title = "Connections (" + WebUtility.HtmlEncode((instanceStatuses?.Count() ?? 0).ToString()) + ")";
            if (instanceStatuses != null)
            {
                // Items are sorted by Name; equal names keep their input order because LINQ
                // OrderBy is stable.
                foreach (var status in instanceStatuses.OrderBy((status) => status.Name))
                {
                    instanceListing.Items.Add(this.CreateInstanceListingItem(status));
                }
            }
            return instanceListing;
        }

        /// <summary>
        /// Creates an item of the external object type connection list.
        /// </summary>
        /// <param name="connectionStatus">The connection status whose name is a basis for the item.</param>
        /// <returns>List item of object type connection.</returns>
        virtual protected DashboardListItem CreateInstanceListingItem(ExternalObjectTypeConnectionStatus connectionStatus)
        {
            var listItem = new DashboardListItem();
            // The title comes from the connection name and the tree path from its DomainId.
            listItem.Title = connectionStatus.Name;
            listItem.TreePath = connectionStatus.DomainId;
            listItem.StatusSummary = new DomainStatusSummary();
            listItem.StatusSummary.Status = connectionStatus.Status;
            // The label comes from GetStatusText below, so a Warning status is labelled "Enabled"
            // while StatusSummary.Status still holds Warning.
            listItem.StatusSummary.Label = this.GetStatusText(connectionStatus.Status);
            // The remove command's ID is built from this connection's InstanceId, so each item's
            // command refers to its own instance.
            listItem.Commands.Add(DashboardHelper.CreateDomainCommand(this.ConfigurableService.RemoveConfigurationInstanceLabel, MultiInstanceConfigurableService<TConfig>.MultiInstanceConfigurableServiceMethods.GetRemoveConfigurationInstance(connectionStatus.InstanceId), ""));
            // A missing configuration or description shows "???"; the text is HTML-encoded before
            // it goes into the span.
            listItem.InnerContent = new DashboardCustomContent("<span>" + WebUtility.HtmlEncode(connectionStatus.Configuration?.Description ?? "???") + "</span>");
            return listItem;
        }

        /// <inheritdoc/>
        protected override DashboardList CreateInstanceListing(IEnumerable<ConfiguredInstanceData<TConfig>> instanceDataSets)
        {
            // Starts from the base listing and removes only the commands whose DomainCommandID is
            // "AddConfiguration". Commands that are not DashboardDomainCommand give null from the
            // cast, so they never match and are kept.
            var instanceList = base.CreateInstanceListing(instanceDataSets);

            var addCommandId = "AddConfiguration";
            instanceList.Commands.RemoveAll(c => (c as DashboardDomainCommand)?.DomainCommandID == addCommandId);

            return instanceList;
        }

        /// <inheritdoc/>
        protected override IDashboardContent CreateServiceDescription()
        {
            // Fixed description text shared by both summary dashboards.
            return new DashboardCustomContent("<div class='content'>This service provides an external object types data source service.</div>");
        }

        /// <inheritdoc/>
        protected override string CreateLocationPanelHtml(ConfiguredInstanceData<TConfig> instanceData)
        {
            // Adds a paragraph holding the service's custom info message after the base location
            // HTML.
            string content = base.CreateLocationPanelHtml(instanceData);

            // The data is wrapped again with ExternalObjectTypeConfiguration as its type argument,
            // because that is the type GetCustomInfoMessage is given here.
            var typedData = new ConfiguredInstanceData<ExternalObjectTypeConfiguration>(instanceData.InstanceId, instanceData.Configuration, instanceData.DomainStatusSummary);
            string infoMessage = (this.ConfigurableService as ExternalObjectTypeService<TConfig>).GetCustomInfoMessage(typedData);
            // The message is HTML-encoded, and a line break separates it from the base content.
            content = content + "<p><br/>" + WebUtility.HtmlEncode(infoMessage) + "</p>";
            return content;
        }

        /// <inheritdoc/>
        protected override string GetStatusText(SolviVio.Configuration.Domain.DomainStatus status)
        {
            // Enabled and Warning both map to "Enabled", Disabled maps to "Disabled" and Error
            // maps to "Error". Any other value, including ones added to the enum later, falls to
            // "Unknown".
            switch (status)
            {
                case SolviVio.Configuration.Domain.DomainStatus.Enabled:
                    return "Enabled";
                case SolviVio.Configuration.Domain.DomainStatus.Disabled:
                    return "Disabled";
                case SolviVio.Configuration.Domain.DomainStatus.Warning:
                    return "Enabled";
                case SolviVio.Configuration.Domain.DomainStatus.Error:
                    return "Error";
                default:
                    return "Unknown";
            }
        }
    }
}
