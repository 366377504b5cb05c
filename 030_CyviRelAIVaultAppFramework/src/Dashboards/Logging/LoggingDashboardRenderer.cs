/*
 * Renders the logging section of a configuration dashboard as an HTML panel built from component
 * objects. When logging is disabled, the panel holds a single message. Otherwise it holds a
 * three-column table with one row per log target that passes the optional filter, or a single
 * placeholder row when none pass. Each row shows a status icon, the target's name and type, and
 * its minimum level. Default targets also get download and view buttons when a log path root is
 * set. GetDashboardContent wraps the resulting HTML for the dashboard.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.AIVaultAppFramework.Dashboards.Components;
using CyviRel.AIVaultAppFramework.Dashboards.Icons;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.Targets;
using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;

namespace CyviRel.AIVaultAppFramework.Dashboards.Logging
{
    public class LoggingDashboardRenderer
    {
        public string GetDashboardContentAsString(
            IApplicationContext applicationContext,
            ILoggingConfiguration loggingConfiguration,
            Func<ILogTargetConfiguration, bool> filter = null)
        {
            // A null configuration returns null before any panel is built, so callers must handle
            // a missing section.
            if (loggingConfiguration == null)
            {
                return null;
            }

            // Without a filter, every target is shown.
            if (filter == null)
            {
                filter = (config) => true;
            }

            // The panel title is fixed; only its Contents varies with the logging state.
            var panel = new Panel
            {
                Title = "Logging"
            };
            if (loggingConfiguration.Enabled)
            {
                var rows = new List<TableRow>();
                // The target list is fetched here and again below, so the placeholder row appears
                // only when no target passes the filter.
                if (!loggingConfiguration.GetAllLogTargetConfigurations().Any(filter))
                {
                    // The cast turns the WithStyle result back into a TableRow for the list.
                    rows.Add((TableRow)
                        new TableRow
                        {
                            // The single cell spans all three header columns and is marked as the
                            // row's last cell.
                            Cells = new List<TableCell>
                            {
                                new TableCell
                                {
                                    Content = new TextElement
                                    {
                                        Content = "No log targets configured."
                                    }.WithStyle("color", Colors.NightSky100)
                                    .WithStyles(Typography.Body2),
                                    Colspan = 3,
                                    IsLastCell = true
                                }
                            }
                        }.WithStyle("font-weight", "400")
                    );
                }
                else
                {
                    // Rows follow the order in which the configuration returns its targets.
                    rows.AddRange(
                        loggingConfiguration.GetAllLogTargetConfigurations()
                            .Where(filter)
                            .Select(config =>
                            {
                                // Targets with a blank name are listed as "Unnamed target".
                                var name = string.IsNullOrWhiteSpace(config.Name) ? "Unnamed target" : config.Name;
                                string icon;
                                // Only errors and warnings count as issues; other finding types
                                // leave the row looking healthy.
                                var hasIssues = config.GetValidationFindings().Any(f => f.Type == ValidationFindingType.Error || f.Type == ValidationFindingType.Warning);
                                // Disabled takes precedence over issues. A disabled target with an
                                // error gets the grey icon, yet its label still turns red, because
                                // the text colour depends only on hasIssues.
                                if (!config.Enabled)
                                    icon = Icons.Icons.CircleGrey;
                                else if (hasIssues)
                                    icon = Icons.Icons.CircleRed;
                                else
                                    icon = Icons.Icons.CircleGreen;
                                Component commands = null;
                                // Buttons appear only for DefaultTargetConfiguration targets when
                                // the application context has a non-blank log path root. Other
                                // rows leave the third cell's content null.
                                if (config is DefaultTargetConfiguration &&
                                    !string.IsNullOrWhiteSpace(applicationContext.LogPathRoot))
                                {                                    
                                    commands = new Fragment
                                    {
                                        Components = new List<Component>
                                        { 
                                            new Button
                                            {
                                                Label = "Download",
                                                IconFileName = Icons.Icons.Download,
                                                CommandId = "__DownloadSelectedLogs"
                                            },
                                            new Button
                                            {
                                                Label = "View latest",
                                                IconFileName = Icons.Icons.OpenLink,
                                                CommandId = "__ShowLatestLogEntriesDashboard"
                                            }.WithStyle("margin-left", "8px")
                                        }
                                    };
                                }

                                // Each row has three cells matching the Name, Log Levels and
                                // unlabelled button headers.
                                return (TableRow)new TableRow
                                {
                                    Cells = new List<TableCell>
                                    {
                                        new TableCell
                                        {
                                            Content = new Fragment
                                            {
                                                Components = new List<Component>
                                                {
                                                    new Icon
                                                    {
                                                        IconFileName = icon,
                                                    },
                                                    new TextElement
                                                    {
                                                        TagName = "span",
                                                        Content = $"{name} ({config.TypeName})"
                                                    }.WithStyle("color", hasIssues ? Colors.AlertRed : Colors.NightSky100)
                                                    .WithStyle("padding-left", "8px")
                                                    .WithStyle("vertical-align", "middle")
                                                }
                                            }
                                        },
                                        new TableCell
                                        {
                                            Content = new TextNode($"{config.MinimumLogLevel} and higher")
                                        },
                                        new TableCell
                                        {
                                            Content = commands,
                                            TextAlign = "right",
                                            IsLastCell = true
                                        }
                                    }
                                }.WithStyle("font-weight", "400");
                            }
                        )
                    );
                }

                // The third header is empty because that column holds only the optional buttons.
                panel.Contents = new Table
                {
                    Headers = new List<string>{ "Name", "Log Levels", "" },
                    Rows = rows,
                };
            }
            else
            {
                // Disabled logging replaces the table with a single message, even if targets are
                // configured.
                panel.Contents = new TextElement
                {
                    Content = "Logging is not enabled."
                }.WithStyle("color", Colors.NightSky100)
                .WithStyle("font-weight", "400")
                .WithStyles(Typography.Body2);
            }

            return
                panel.GetHtml();
        }

        public IDashboardContent GetDashboardContent(
            IApplicationContext applicationContext,
            ILoggingConfiguration loggingConfiguration,
            Func<ILogTargetConfiguration, bool> filter = null)
        {
            // A null from the string renderer, meaning no configuration, is returned as null
            // instead of being wrapped.
            var content = GetDashboardContentAsString(applicationContext, loggingConfiguration, filter);
            if (content != null)
                return new DashboardCustomContent(content);
            return null;
        }
    }
}
