using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.Linq;

using MFilesAPI;

using CyviRel.NewOutlook.VaultApplication.Util;
using Newtonsoft.Json.Linq;

namespace CyviRel.NewOutlook.VaultApplication.Dashboards
{
    /// <summary>
    /// Renderer for the add-in settings dashboard. 
    /// </summary>
    internal class AvsAddInSettingsDashboardRenderer
    {
        /// <summary>
        /// Shared inline style for the two info paragraphs so they render alike.
        /// </summary>
        private const string TextStyleBasic = "font-size: 12px; color: #808080; font-weight: 500;";

        /// <summary>
        /// Vault
        /// </summary>
        private Vault Vault { get; set; }

        /// <summary>
        /// Time between refreshes of the add-in settings state.
        /// </summary>
        public TimeSpan RefreshInterval { get; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The latest time the add-in settings state was refreshed. This is compared with the RefreshInterval to decide when
        /// the state should be refreshed again.
        /// </summary>
        public DateTime LatestStateRefresh { get; set; } = DateTime.UtcNow.AddMinutes(-20);

        /// <summary>
        /// Constructor need the Vault interface object.
        /// </summary>
        /// <param name="vault"></param>
        public AvsAddInSettingsDashboardRenderer(Vault vault)
        {
            this.Vault = vault;
        }

        /// <summary>
        /// Gets the dashboard content.
        /// </summary>
        public IDashboardContent GetDashboardContent()
        {
            // Update the currently verified state
            this.UpdateVerifiedState(this.Vault.NamedValueStorageOperations);

            // The leading "data:" prefix makes the URL an inline SVG
            const string checkMarkSvgObjectInlineSvg = "data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iMTYiIGhlaWdodD0iMTYiIHZpZXdCb3g9IjAgMCAxNiAxNiIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0dHA6Ly93d3cudzMub3JnLzIwMDAvc3ZnIj4KPGcgY2xpcC1wYXRoPSJ1cmwoI2NsaXAwXzQzMDFfMTE3NDQpIj4KPHBhdGggZD0iTTQgOC41TDYuMzQyNzggMTAuOTgwNkM2LjM4OTc2IDExLjAzMDMgNi40Njg1NCAxMS4wMzE1IDYuNTE2OTIgMTAuOTgzMUwxMi41IDUiIHN0cm9rZT0iIzA4QTE0RSIgc3Ryb2tlLWxpbmVjYXA9InJvdW5kIi8+CjwvZz4KPGRlZnM+CjxjbGlwUGF0aCBpZD0iY2xpcDBfNDMwMV8xMTc0NCI+CjxyZWN0IHdpZHRoPSIxNiIgaGVpZ2h0PSIxNiIgZmlsbD0id2hpdGUiLz4KPC9jbGlwUGF0aD4KPC9kZWZzPgo8L3N2Zz4K";
            // Each icon is drawn as a background image, and the 20px left padding on the status
            // line keeps the text clear of it.
            const string warnCircleSvgObjectInlineSvg = "data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iMyIgaGVpZ2h0PSIxMCIgdmlld0JveD0iMCAwIDMgMTAiIHhtbG5zPSJodHRwOi8vd3d3LnczLm9yZy8yMDAwL3N2ZyI+DQogIDxsaW5lIHgxPSIxLjUiIHkxPSIxIiB4Mj0iMS41IiB5Mj0iNyIgc3Ryb2tlPSJyZWQiIHN0cm9rZS13aWR0aD0iMSIgc3Ryb2tlLWxpbmVjYXA9InJvdW5kIi8+DQogIDxjaXJjbGUgY3g9IjEuNSIgY3k9IjkiIHI9IjEiIGZpbGw9InJlZCIvPg0KPC9zdmc+DQoNCg0K";

            // The markup is built by plain concatenation, and each opening div is closed by the
            // two closing divs below, so any new element must keep that pairing.
            var stringBuilder = $"<div style=\"border-left: 1px solid #eeeeee; margin-left: 10px;\">";
            stringBuilder += $"<div style=\"margin-left: 10px;\">";
            stringBuilder += $"<p style=\"{TextStyleBasic}\">{DashboardTexts.Avs_AddIn_InfoTextP1}</p>";
            // The button title is formatted into the second paragraph, so that text must match the
            // command title used below.
            stringBuilder += $"<p style=\"{TextStyleBasic}\">{string.Format(DashboardTexts.Avs_AddIn_InfoTextP2, DashboardTexts.Avs_AddIn_AddConfigurationsButton)}</p>";
            // The flag read here is shared application state set by UpdateVerifiedState, so
            // between refreshes it may lag behind changes made to the vault settings.
            if (Data.VaultApplicationState.OutlookCorsAddInSettingsFound)
            {
                // Found additional CORS PlugIn settings!
                stringBuilder += $"<p style=\"background-image: url({checkMarkSvgObjectInlineSvg}); background-repeat: no-repeat;color: green; background-position: left center; padding-left: 20px;\">{DashboardTexts.Avs_AddIn_SettingsAreCorrect}</p>";
            }
            else
            {
                // Did NOT find additional CORS PlugIn settings!
                stringBuilder += $"<p style=\"background-image: url({warnCircleSvgObjectInlineSvg}); background-repeat: no-repeat;color: red; background-position: left center; padding-left: 20px;\">{DashboardTexts.Avs_AddIn_SettingsAreIncorrect}</p>";
            }
            stringBuilder += $"</div>";
            stringBuilder += $"</div>";

            // Setup the main dashboard collection
            DashboardContentCollection collection = new DashboardContentCollection();

            // The panel is built every render, so the command appears only while the settings are
            // reported missing.
            var panel = new DashboardPanel() { Title = DashboardTexts.Avs_AddIn_Title };
            // Add command to add the AVS PlugIn settings
            if (!NewOutlook.VaultApplication.Data.VaultApplicationState.OutlookCorsAddInSettingsFound)
            {
                // DomainCommandID must match the ID of the vault application command, or clicking
                // the button does nothing.
                var command = new DashboardDomainCommand
                {
                    // DomainCommandID corresponds to the ID of the Vault Application command created
                    Title = DashboardTexts.Avs_AddIn_AddConfigurationsButton,
                    ToolTip = DashboardTexts.Avs_AddIn_AddConfigurationsButtonTooltip,
                    DomainCommandID = "cmdAddAddInSettings"
                };
                panel.Commands.Add(command);
            }
            // The content is set after the commands so the panel is complete before it is added to
            // the collection.
            panel.InnerContent = new DashboardCustomContent(stringBuilder);
            collection.Add(panel);

            return collection;
        }

        /// <summary>
        /// Updates the verified state. Once each RefreshInterval this reads the current add-in settings from the vault
        /// and records whether the CORS add-in settings are present.
        /// </summary>
        public void UpdateVerifiedState(IVaultNamedValueStorageOperations vaultNamedValueStorageOperations)
        {
            var now = DateTime.UtcNow;

            // LatestStateRefresh starts 20 minutes in the past, so the first dashboard render
            // always reads the vault; after that the vault is read at most once per 5 minutes,
            // e.g. a render at 10:03 after a refresh at 10:00 reuses the cached flag.
            if ((now - this.LatestStateRefresh) > this.RefreshInterval)
            {
                // The out values namedValues and index are not used by this method.
                var namedValueStorageValues = NamedValueStorageHelper.GetCurrentAddInSettings(vaultNamedValueStorageOperations, out NamedValues namedValues);

                // When no settings come back, the flag and the refresh time stay unchanged, so the
                // next render tries the vault again instead of waiting a full interval.
                if(namedValueStorageValues is not null)
                {
                    // Verify settings are the same or not
                    Data.VaultApplicationState.OutlookCorsAddInSettingsFound = AvsHelper.FindOutlookCorsAddInSettings(namedValueStorageValues, out int index);

                    // The time is recorded only after a successful read, which keeps failed reads
                    // from delaying the retry.
                    this.LatestStateRefresh = now;
                }
            }
        }
    }
}
