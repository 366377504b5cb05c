/*
 * Builds the configuration panel of a discovery instance's dashboard. It picks a status circle
 * colour from the instance's enabled flag and the two error flags, and collects label and message
 * pairs that describe the configuration. Both go to a page renderer, whose output becomes the
 * panel's custom content. A missing configuration yields an empty panel, and a configuration or
 * crawler error reduces the content to a single message.
 */
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.PageRender.Models;
using CyviRel.Discovery.BatchProcessor;
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.BatchProcessor.Configuration;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Logging.NLog.Configuration;
using CyviRel.Extensibility.Framework.Applications;
using System.Collections.Generic;

namespace CyviRel.Discovery.Dashboards
{
    internal class DiscoveryDashboardPanelConfiguration
    {
        /// <summary>
        /// Always returns a non-null panel; when the instance data or its configuration is null,
        /// the panel has no inner content.
        /// </summary>
        internal static DashboardPanel CreateConfigPanel(
            DiscoveryInstanceModel instanceModel,
            ConfiguredInstanceData<DiscoveryConfiguration> instanceData,
            bool configHasErrors,
            bool crawlerCantRun)
        {
            DashboardPanel panel = new DashboardPanel();

            if (instanceData?.Configuration == null)
                return panel;

            // The trailing space separates the base class from the colour class, giving for
            // example "ui-icon circle-red".
            string iconClass = "ui-icon ";
            // A disabled instance without configuration errors shows yellow even when
            // crawlerCantRun is true; a disabled instance with errors falls through to red, and an
            // enabled one is red on either flag and green otherwise.
            if (!instanceData.Configuration.Enabled && !configHasErrors)
            {
                iconClass += "circle-yellow";
            }
            else
            {
                if (configHasErrors || crawlerCantRun)
                {
                    iconClass += "circle-red";
                }
                else
                {
                    iconClass += "circle-green";
                }
            }

            var configurationContent = GenerateConfigurationContent(instanceData, configHasErrors, crawlerCantRun);
            var panelContent = global::Discovery.PageRender.DashboardRender.RenderConfigurationPanel(new ConfigPanelModel
            {
                CircleClass = iconClass,
                ConfigurationContent = configurationContent
            });

            panel.InnerContent = new DashboardCustomContent(panelContent);

            return panel;
        }

        /// <summary>
        /// Keys are labels and values are messages; Add throws on a repeated key, so each path adds
        /// every key at most once.
        /// </summary>
        private static Dictionary<string, string> GenerateConfigurationContent(ConfiguredInstanceData<DiscoveryConfiguration> instanceData, bool configHasErrors, bool crawlerCantRun)
        {
            var configurationContent = new Dictionary<string, string>();

            if (instanceData?.Configuration == null)
            {
                configurationContent.Add("Error", "Configuration is incomplete.");
                return configurationContent;
            }

            // This is computed before the error checks but only read in the branch reached when
            // both flags are false.
            var isAtLeastOneRepoExists = DiscoveryDashboardGenerator.IsAtLeastOneRepoActive(instanceData.Configuration);

            var domainStatusSummary = instanceData.DomainStatusSummary;

            // Configuration errors win over crawler availability, and either one returns one entry
            // without the execution mode or overwrite rows.
            if (configHasErrors)
            {
                configurationContent.Add("ERROR", "Configuration is incomplete.");
                return configurationContent;
            }

            if (crawlerCantRun)
            {
                configurationContent.Add("ERROR", "No crawler node is available. Please contact support if this issue persists.");
                return configurationContent;
            }

            // A Disabled, Error or Warning domain status reports the instance as disabled and
            // suppresses the repository and monitoring notes.
            if (domainStatusSummary.Status == global::SolviVio.Configuration.Domain.DomainStatus.Disabled ||
                domainStatusSummary.Status == global::SolviVio.Configuration.Domain.DomainStatus.Error ||
                domainStatusSummary.Status == global::SolviVio.Configuration.Domain.DomainStatus.Warning)
            {
                configurationContent.Add("NOTE", "Instance is disabled");
            }
            else
            {
                if (!isAtLeastOneRepoExists)
                {
                    configurationContent.Add("NOTE", "No target repository to use for analysis.");
                }
                else
                {
                    if (instanceData.Configuration.ExecutionMode == ExecutionModeType.RunIndefinitely)
                    {
                        configurationContent.Add("NOTE", "If you use the processing mode \"Monitor for new items after analysis is complete\", stop the service to get an updated report.");
                    }
                }
            }

            // A null LogConfig adds no warning; only a present config whose Enabled flag is false
            // does.
            if (instanceData.Configuration.LogConfig != null && !((LoggingConfigurationBase)instanceData.Configuration.LogConfig).Enabled)
            {
                configurationContent.Add("WARNING", "Logging is disabled.");
            }

            // Any mode other than RunIndefinitely is shown as stopping after analysis.
            if (instanceData.Configuration.ExecutionMode == ExecutionModeType.RunIndefinitely)
            {
                configurationContent.Add("Execution mode", "Monitor for new items");
            }
            else
            {
                configurationContent.Add("Execution mode", "Stop after analysis is complete");
            }

            // Example: an enabled status, an active repository, RunIndefinitely, logging on and
            // OverwriteValues true give three entries: the monitoring NOTE, "Monitor for new
            // items" and "Yes".
            configurationContent.Add("Overwrite existing property values", instanceData.Configuration.OverwriteValues ? "Yes" : "No");

            return configurationContent;
        }
    }
}
