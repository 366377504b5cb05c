/*
 * Builds the status dashboard for a classifier provider instance out of stacked panels.
 * CreateInstanceDashboard adds an optional warning panel and a description panel, then either
 * statistics and log panels or a single service-not-available panel when there is no provider. The
 * statistics panel is written as HTML with HtmlTextWriter from the provider's dashboard data, and
 * the log panel is rendered from entries held by an in-memory log target.
 */
using System;
using System.IO;
using System.Web.UI;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.SmartClassifier.PageRender;
using CyviRel.SmartClassifier.PageRender.Models;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.ExternalConnectors.SmartClassifier.Interactive
{
    internal class ClassifierDashboardGenerator
    {
        public static int DefaultRefreshInterval { get; } = 10;

        /// <summary>
        /// Creates a dashboard for an instance of an intelligence service
        /// </summary>
        /// <param name="provider">The intelligence service provider instance the dashboard is for</param>
        /// <param name="description">The description to include on the status page</param>
        /// <param name="warningMessage">A message to show as a warning (will be yellow panel on dashboard)</param>
        /// <returns>The dashboard object</returns>
        public static StatusDashboard CreateInstanceDashboard(
            IDashboardEnabledIntelligenceProvider provider, string description = "", string warningMessage = "")
        {
            var dashboard = new StatusDashboard();

            // A null, empty or whitespace-only warning adds no panel; otherwise the warning
            // becomes the first panel shown.
            if (!string.IsNullOrWhiteSpace(warningMessage))
                dashboard.Contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(warningMessage));

            // Added even when the description is empty, so the dashboard always has this panel.
            dashboard.Contents.Add(CreateStatusPanel("Description", description));

            // A null provider has no data to show, so one explanatory panel replaces both the
            // statistics and log panels.
            if (provider == null)
                dashboard.Contents.Add(CreateNoProviderPanel());
            else
            {
                dashboard.Contents.Add(CreateStatisticsPanel(provider));
                dashboard.Contents.Add(CreateLogPanel(provider));
            }

            // The refresh interval comes from IntelligenceServiceDashboardGenerator's default.
            dashboard.RefreshInterval = IntelligenceServiceDashboardGenerator.DefaultRefreshInterval;

            return dashboard;
        }

        private static DashboardPanel CreateStatusPanel(string title, string body)
        {
            var panel = new DashboardPanel();
            panel.Title = title;
            panel.InnerContent = new DashboardCustomContent(body);
            return panel;
        }

        /// <summary>
        /// Produces a bordered box with a grey title bar above a two-column table of five rows,
        /// each a label cell and a value cell taken from provider.DashboardData.
        /// </summary>
        private static DashboardPanel CreateStatisticsPanel(IDashboardEnabledIntelligenceProvider provider)
        {
            var panel = new DashboardPanel();
            var sw = new StringWriter();
            using (var writer = new HtmlTextWriter(sw))
            {
                writer.AddStyleAttribute("border-width", "1px");
                writer.AddStyleAttribute("border-style", "solid");
                writer.AddStyleAttribute("border-color", "#dadada");
                // Each AddStyleAttribute applies to the next RenderBeginTag, so the style calls
                // must come just before the tag they style.
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                writer.AddAttribute("class", "title");
                writer.AddStyleAttribute("background-color", "#f0f0f0");
                writer.AddStyleAttribute("padding", "12px");
                writer.AddStyleAttribute("line-height", "22px");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                // Only the title goes through WriteEncodedText; row labels and values are written
                // as they are.
                writer.WriteEncodedText("Current Period Statistics");
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.AddStyleAttribute("padding", "12px");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.RenderBeginTag(HtmlTextWriterTag.Table);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write("Period Started");
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                // Dates and numbers use ToString with the current culture, so their format follows
                // the server's settings.
                writer.Write(provider.DashboardData.CreatedDateTime.ToString());
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write("Number of Completed Tasks");
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write(provider.DashboardData.Counter.ToString());
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write("Average Number of Tasks per Day");
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write(provider.DashboardData.UsagePerDay().ToString());
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write("Average Task Time");
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                // Rounded to three decimals, e.g. 2.71828 is shown as 2.718.
                writer.Write(Math.Round(provider.DashboardData.AvgDuration, 3).ToString());
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write("Most Recent Task Completed");
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                // Hours since the last task use local time, rounded to two decimals, e.g. a task
                // finished 90 minutes ago shows "(1.5 hours ago)".
                writer.Write(provider.DashboardData.MostRecentAccessDateTime.ToString() + " (" + Math
                    .Round((DateTime.Now - provider.DashboardData.MostRecentAccessDateTime).TotalHours, 2).ToString() +
                             " hours ago)");
                writer.RenderEndTag();
                writer.RenderEndTag();

                // Closes the table, the padded div and the outer bordered div, in that order.
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderEndTag();
            }

            // The HTML text is taken from the StringWriter after the using block has ended.
            panel.InnerContent = new DashboardCustomContent(sw.ToString());

            return panel;
        }

        private static DashboardPanel CreateNoProviderPanel()
        {
            return CreateStatusPanel("Service Not Available",
                "The service is not started because it is not enabled or the configuration is invalid.");
        }

        internal static DashboardPanel CreateLogPanel(IDashboardEnabledIntelligenceProvider provider)
        {
            var intelligenceProvider = provider as IntelligenceProvider;
            var panel = new DashboardPanel();
            // If the provider is not an IntelligenceProvider, or has no custom or log
            // configuration, this chain yields null.
            var target = intelligenceProvider?.CustomConfiguration?.LogConfig?.DashboardTargetConfiguration
                .AsNLogTarget();
            // Only a FilteredMemoryTarget supplies entries; any other target type, or no target,
            // leaves the panel with an empty log list.
            var filteredMemoryTarget = target as FilteredMemoryTarget;
            var logEntries = filteredMemoryTarget?.GetDashboardLogs() ?? new System.Collections.Generic.List<LogEntry>();
            var output = DashboardRender.RenderLogPanel(new LogPanelModel { Logs = logEntries });
            panel.InnerContent = new DashboardCustomContent(output);

            return panel;
        }
    }
}
