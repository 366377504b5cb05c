/*
 * Builds the HTML shown on a network folder connection's dashboard: the connector description, the
 * location panel and the short location text in the instance listing. Both location renderings
 * read the same list from GetLocations, so they always agree on how many locations there are.
 * Every path and display name is HTML-encoded before it is placed in markup.
 */
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.Text;
using System.Net;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
    /// <summary>
    /// A class that holds settings for the connector instance dashboards.
	/// Override default behaviors in base class by overriding the appropriate CreateXXX/GetXXX methods.
    /// </summary>
	/// <remarks>
	/// For additional tools for this purpose, see the <see cref="SolviVio.Configuration.Domain.Dashboards.DashboardHelper"/> class.
	/// </remarks>
    class NetworkFolderConnectorDashboardGenerator : RepositoryDashboardGenerator
    {
		#region Customized methods

		/// <summary>
		/// The base class builds the dashboard from the status alone. The refresh interval and
		/// update command are then assigned to the result. Even the defaults, -1 and an empty
		/// string, replace whatever the base set.
		/// </summary>
		public StatusDashboard CreateInstanceDashboard(RepositoryConnectionStatus instanceStatus, int refreshInterval = -1, string updateCommand = "")
        {
            var result = base.CreateInstanceDashboard(instanceStatus);
            result.RefreshInterval = refreshInterval;
            result.UpdateCommand = updateCommand;
            return result;
        }

        /// <summary>
        /// Creates a default content for connector description dashboard panel, help panel area in addition to actions required to configure it.
        /// For default behavior, refer to <see cref="RepositoryDashboardGenerator.CreateServiceDescription"/>.
        /// </summary>
        /// <returns>Dashboard content for Connector description panel.</returns>
        protected override IDashboardContent CreateServiceDescription()
        {
            return new DashboardCustomContent("<div class='content'>This connector provides vault users access to network folders.</div>");
        }

        protected override string GetInstanceListingItemLocationInformationHtml(RepositoryConnectionStatus connectionStatus)
        {
            var locations = GetLocations(connectionStatus);

            string locationInformationHtml;
            // The three cases are chosen by count. One location shows its path. Several show only
            // their display names, joined by commas. None gives an empty string, so the listing
            // shows nothing.
            if (locations.Count == 1)
            {
                string displayPath = locations.First().Path;
                locationInformationHtml = $"<span>{WebUtility.HtmlEncode(displayPath)}</span>";
            }
            else if (locations.Count > 1)
            {
                StringBuilder locationHtml = new StringBuilder();
                locationHtml.Append("<span>");
                for (int i = 0; i < locations.Count; i++)
                {
                    var location = locations[i];
                    locationHtml.Append(WebUtility.HtmlEncode(location.DisplayName));
                    // The separator goes only between entries. With three locations A, B and C, it
                    // is added after i=0 and i=1 but not after i=2, which gives "<span>A, B,
                    // C</span>".
                    if (i + 1 < locations.Count)
                    {
                        locationHtml.Append(", ");
                    }
                }
                locationHtml.Append("</span>");
                locationInformationHtml = locationHtml.ToString();
            }
            else
            {
                locationInformationHtml = "";
            }

            return locationInformationHtml;
        }

        protected override DashboardPanel CreateLocationPanel(RepositoryConnectionStatus instanceStatus)
        {
            // Create a panel.
            var panel = new DashboardPanel();

            // Set the panel title.
            var locations = GetLocations(instanceStatus);
            // The title is plural only when there is more than one location. Zero locations still
            // gives "Location".
            panel.Title = locations.Count > 1 ? "Locations" : "Location";
            panel.Background = PanelBackground.Standard;

            // Add a command (button to open dialog, or a link to trigger a JS call).
            panel.Commands.Add(DashboardHelper.CreateDomainCommand(
                "Remove Connection",
                "RemoveConfiguration",
                ""));   // Command to send

            string locationInformation;
            if (locations.Count == 1)
            {
                // A single location is described by its path. Multiple locations show both the
                // display name and the path for each entry.
                string displayPath = locations.First().Path;
                locationInformation =
                $"This connection provides access to content in <span style='font-style:italic'>{WebUtility.HtmlEncode(displayPath)}</span>.";
            }
            else if (locations.Count > 1)
            {
                StringBuilder locationInformationBuilder = new StringBuilder();
                locationInformationBuilder.Append("This connection provides access to content in the following locations:");
                locationInformationBuilder.Append("<ul style='margin-bottom: 0em'>");
                foreach (LocationInfo locationInfo in locations)
                {
                    locationInformationBuilder.Append($"<li><span style='font-style:italic'>{WebUtility.HtmlEncode(locationInfo.DisplayName)} ({WebUtility.HtmlEncode(locationInfo.Path)})</span></li>");
                }
                locationInformationBuilder.Append("</ul>");
                locationInformation = locationInformationBuilder.ToString();
            }
            else
            {
                // Reached when GetLocations returns an empty list, which happens when the
                // configuration is not of the expected type.
                locationInformation = "This connection does not yet have a target location.";
            }
            // The connection ID is appended in every case, including when there is no location
            // yet.
            locationInformation += $"<br/>Connection ID: <span style='font-style:italic'>{WebUtility.HtmlEncode(instanceStatus.InstanceId)}</span>";

            panel.InnerContent = new DashboardCustomContent(locationInformation);

            return panel;
        }

        internal static List<LocationInfo> GetLocations(RepositoryConnectionStatus instanceStatus)
        {
            // The configuration must be a RepositoryConnectorConfiguration<ConfigurationRoot>. Any
            // other type, or null, fails the pattern match and falls through to the empty list.
            if (instanceStatus.Configuration is RepositoryConnectorConfiguration<ConfigurationRoot> configuration)
            {
                // Single mode yields exactly one entry, built from ConfigurationSingleLocation
                // with an empty identity. Multiple mode yields one entry per configured location,
                // in configuration order, carrying its path and identity.
                if (configuration.CustomConfiguration.LocationMode == LocationMode.Single)
                    return new List<LocationInfo>() { new LocationInfo(configuration.CustomConfiguration.ConfigurationSingleLocation, string.Empty) };
                else
                    return configuration.CustomConfiguration.Locations.Select(i => new LocationInfo(i.Path, i.Identity)).ToList();
            }
            else
            {
                return new List<LocationInfo>();
            }
        }

        #endregion
    }
}
