/*
 * Builds the dashboard panel that shows the federated authentication scope configurations, grouped
 * by their current state. GetDashboardContent gets (state, name) pairs from
 * FederatedAuthenticationScopeHelper.UpdateCurrentStates, turns each pair into a styled HTML
 * paragraph and collects the paragraphs in one string per state. It then joins the non-empty
 * groups, with their headings, into a single HTML body. The panel carries two buttons, which run
 * GenerateFederatedAuthenticationConfigurationsCommand and RemoveOutlookScopeDashboardCommand
 * through their CommandId constants. Those commands change what is stored, refresh the dashboard,
 * and so cause this renderer to run again.
 */
using Microsoft.Graph;
using CyviRel.NewOutlook.VaultApplication.Util;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Policy;
using SolviVio.Common;
using Newtonsoft.Json;
using SolviVio.Core;
using CyviRel.NewOutlook.VaultApplication.Util.Enums;

namespace CyviRel.NewOutlook.VaultApplication.Dashboards
{
    internal class FederatedAuthenticationScopeDashboardContentRenderer
    {
        #region constants
        /// <summary>
        /// Icon shown beside entries in every state except InSync; it is embedded as a data URI, so
        /// no separate file has to be found.
        /// </summary>
        private const string NotFoundIcon = @"data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iMTYiIGhlaWdodD0iMTYiIHZpZXdCb3g9IjAgMCAxNiAxNiIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0dHA6Ly93d3cudzMub3JnLzIwMDAvc3ZnIj4KPGcgY2xpcC1wYXRoPSJ1cmwoI2NsaXAwXzQzMDVfMTE3NzMpIj4KPHBhdGggZD0iTTExLjA3MTQgMTEuMDcxNEw2IDUuNSIgc3Ryb2tlPSIjOEE4ODg2IiBzdHJva2UtbGluZWNhcD0icm91bmQiLz4KPHBhdGggZD0iTTQgOC41TDYuMzQyNzggMTAuOTgwNkM2LjM4OTc2IDExLjAzMDMgNi40Njg1NCAxMS4wMzE1IDYuNTE2OTIgMTAuOTgzMUw4LjUgOSIgc3Ryb2tlPSIjOEE4ODg2IiBzdHJva2UtbGluZWNhcD0icm91bmQiLz4KPHBhdGggZD0iTTEwLjE0NjQgNi42NDY0NUw5Ljc5Mjg5IDdMMTAuNSA3LjcwNzExTDEwLjg1MzYgNy4zNTM1NUwxMC4xNDY0IDYuNjQ2NDVaTTEyLjg1MzYgNS4zNTM1NUMxMy4wNDg4IDUuMTU4MjkgMTMuMDQ4OCA0Ljg0MTcxIDEyLjg1MzYgNC42NDY0NUMxMi42NTgzIDQuNDUxMTggMTIuMzQxNyA0LjQ1MTE4IDEyLjE0NjQgNC42NDY0NUwxMi44NTM2IDUuMzUzNTVaTTEwLjg1MzYgNy4zNTM1NUwxMi44NTM2IDUuMzUzNTVMMTIuMTQ2NCA0LjY0NjQ1TDEwLjE0NjQgNi42NDY0NUwxMC44NTM2IDcuMzUzNTVaIiBmaWxsPSIjOEE4ODg2Ii8+CjwvZz4KPGRlZnM+CjxjbGlwUGF0aCBpZD0iY2xpcDBfNDMwNV8xMTc3MyI+CjxyZWN0IHdpZHRoPSIxNiIgaGVpZ2h0PSIxNiIgZmlsbD0id2hpdGUiLz4KPC9jbGlwUGF0aD4KPC9kZWZzPgo8L3N2Zz4K";
        /// <summary>
        /// Icon shown only beside InSync entries.
        /// </summary>
        private const string FoundIcon = @"data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iMTYiIGhlaWdodD0iMTYiIHZpZXdCb3g9IjAgMCAxNiAxNiIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0dHA6Ly93d3cudzMub3JnLzIwMDAvc3ZnIj4KPGcgY2xpcC1wYXRoPSJ1cmwoI2NsaXAwXzQzMDFfMTE3NDQpIj4KPHBhdGggZD0iTTQgOC41TDYuMzQyNzggMTAuOTgwNkM2LjM4OTc2IDExLjAzMDMgNi40Njg1NCAxMS4wMzE1IDYuNTE2OTIgMTAuOTgzMUwxMi41IDUiIHN0cm9rZT0iIzA4QTE0RSIgc3Ryb2tlLWxpbmVjYXA9InJvdW5kIi8+CjwvZz4KPGRlZnM+CjxjbGlwUGF0aCBpZD0iY2xpcDBfNDMwMV8xMTc0NCI+CjxyZWN0IHdpZHRoPSIxNiIgaGVpZ2h0PSIxNiIgZmlsbD0id2hpdGUiLz4KPC9jbGlwUGF0aD4KPC9kZWZzPgo8L3N2Zz4K";
        #endregion

        /// <summary>
        /// Template for one entry: {0} is the text colour, {1} is an icon data URI used as the
        /// background image and {2} is the text. The icon sits 20px from the left and the text is
        /// padded to 40px so that the text clears the icon.
        /// </summary>
        private const string ConfigField = @"<p style=""padding-top: 4px;color: {0};background-image:url({1});background-repeat:no-repeat;background-position: top 4px left 20px;padding-left:40px;"" class=""icon"">{2}</p>";

        #region constructors
        /// <summary>
        /// The vault whose named value storage is read each time content is rendered.
        /// </summary>
        private MFilesAPI.Vault Vault { get; set; }
        public FederatedAuthenticationScopeDashboardContentRenderer(MFilesAPI.Vault vault)
        {
            this.Vault = vault;
        }
        #endregion

        public IDashboardContent GetDashboardContent()
        {
            // Each tuple holds a state (Item1) and a configuration name (Item2); the tuple order
            // follows from how the switch below reads them.
            var configStates = FederatedAuthenticationScopeHelper.UpdateCurrentStates(Vault.NamedValueStorageOperations, false);

            string inSyncText = "";
            string notInSyncText = "";
            string staleText = "";
            string notManagedText = "";
            string invalidText = "";

            // Entries keep the order the helper returns within their group. For example, (InSync,
            // "Mail") adds a green paragraph with the found icon, followed by a blank line.
            foreach(var config in configStates)
            {
                switch (config.Item1)
                {
                    case ConfigurationState.InSync:
                        inSyncText += string.Format(ConfigField, "green", FoundIcon, config.Item2) + "\n\n";
                        break;
                    case ConfigurationState.NotInSync:
                        notInSyncText += string.Format(ConfigField, "orange", NotFoundIcon, config.Item2) + "\n\n";
                        break;
                    case ConfigurationState.Stale:
                        staleText += string.Format(ConfigField, "orange", NotFoundIcon, config.Item2) + "\n\n";
                        break;
                    case ConfigurationState.NotManaged:
                        // Only unmanaged entries get a fallback label for an empty or null name;
                        // in the other states an empty name renders as an empty paragraph.
                        notManagedText += string.Format(ConfigField, "black", NotFoundIcon, string.IsNullOrEmpty(config.Item2) ? "Nameless Configuration" : config.Item2) + "\n\n";
                        break;
                    case ConfigurationState.Invalid:
                        invalidText += string.Format(ConfigField, "red", NotFoundIcon, config.Item2) + "\n\n";
                        break;
                    // Values not listed above are left out of the panel.
                    default:
                        break;
                }
            }

            var container = new DashboardContentCollection();
            var panel = new DashboardPanel()
            {
                Title = DashboardTexts.Fa_Panel_Title
            };

            // Opens the wrapper div that gives the whole body a left border; it is closed after
            // all sections have been added.
            var bodyString = "<div style=\"border-left: 1px solid #eeeeee; margin-left: 10px;\">";
            bodyString += $"<p style=\"color: #808080; font-size: 12px; padding-left: 12px; font-weight: 400;\">{DashboardTexts.Fa_Panel_InfoText}</p>";
            // Holds only an opening tag, so each use must be followed by the text and a closing
            // "</p>".
            var infoString = $"<p style =\"color: #808080; font-size: 12px; margin-left: 14px; margin-top: 10px; font-weight: 400;\">";

            // A section and its heading are added only when that section has at least one entry.
            // They appear in a fixed order: in sync, not in sync, stale, unmanaged, then invalid.
            if (inSyncText != "")
            {
                bodyString += infoString + DashboardTexts.Fa_InSync_InfoText + "</p>";
                bodyString += inSyncText;
            }
            if (notInSyncText != "")
            {
                bodyString += infoString + DashboardTexts.Fa_NotInSync_InfoText + "</p>";
                bodyString += $"<p style=\"color: #808080; font-size: 12px; margin-left: 20px; font-weight: 400;\">{DashboardTexts.Fa_NotInSync_UpdateText}</p>";
                bodyString += notInSyncText;
            }
            if (staleText != "")
            {
                bodyString += infoString + DashboardTexts.Fa_Stale_InfoText + "</p>";
                bodyString += $"<p style=\"color: #808080; font-size: 12px; margin-left: 20px; font-weight: 400;\">{DashboardTexts.Fa_Stale_UpdateText}</p>";
                bodyString += staleText;
            }
            if (notManagedText != "")
            {
                bodyString += infoString + DashboardTexts.Fa_NotManaged_Infotext + "</p>";
                bodyString += notManagedText;
            }
            if (invalidText != "")
            {
                // Invalid entries are appended directly, with no info line before them.
                bodyString += invalidText;
            }
            // The no-configurations text depends on these five sections.
            if (inSyncText == "" && notInSyncText == "" && staleText == "" && notManagedText == "" && invalidText == "")
            {
                bodyString += infoString + DashboardTexts.Fa_NoConfigs_InfoText + "</p>";
            }
            
            bodyString += "</div>";

            // Each button points to a command by its CommandId; the command's Create method sets
            // the action that runs.
            DashboardDomainCommand updateConfigsCommand = new DashboardDomainCommand()
            {
                Title = DashboardTexts.Fa_UpdateConfigs_Title,
                ToolTip = DashboardTexts.Fa_UpdateConfigs_Tooltip,
                DomainCommandID = GenerateFederatedAuthenticationConfigurationsCommand.CommandId
            };
            panel.Commands.Add(updateConfigsCommand);

            DashboardDomainCommand removeOutlookScopeCommand = new DashboardDomainCommand()
            {
                Title = DashboardTexts.Fa_DeleteConfigs_Title,
                ToolTip = DashboardTexts.Fa_DeleteConfigs_Tooltip,
                DomainCommandID = RemoveOutlookScopeDashboardCommand.CommandId
            };
            panel.Commands.Add(removeOutlookScopeCommand);

            // The body is handed over as raw HTML, so the markup built above is what the dashboard
            // renders.
            panel.InnerContent = new DashboardCustomContent(bodyString);
            container.Add(panel);

            return container;
        }

        /// <summary>
        /// Static, so one value is shared across all renderer instances.
        /// </summary>
        public static TimeSpan FaRefreshInterval { get; set; } = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Starts 20 minutes in the past, which is already older than the 5-minute default
        /// interval.
        /// </summary>
        public static DateTime FaLatestStateRefresh { get; set; } = DateTime.Now.AddMinutes(-20);
    }    
}
