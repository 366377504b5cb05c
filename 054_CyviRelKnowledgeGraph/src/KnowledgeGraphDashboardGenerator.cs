/*
 * Builds the status dashboard for the knowledge graph service from three read-only sources: the
 * configuration, the shared state model (run state, server and key-vault status, counters,
 * timestamps) and the service's dashboard data (log file path and recent message queue).
 * CreateInstanceDashboard puts the panels in a fixed order: an optional .NET Framework warning, a
 * static description, the overall progress panel and, only when enabled, the recent-messages
 * panel. The two dynamic panels are written as HTML through an HtmlTextWriter over a StringWriter
 * and wrapped as custom content. Command links carry a data-command id for the dashboard host to
 * act on. Nothing here changes the model.
 */
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.UI;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.Utilities;
using CyviRel.KnowledgeGraph.Model;

namespace CyviRel.KnowledgeGraph
{
    internal static class KnowledgeGraphDashboardGenerator
    {
        /// <summary>
        /// Adds the panels in display order, so reordering the Add calls reorders the dashboard.
        /// </summary>
        internal static StatusDashboard CreateInstanceDashboard(
            KnowledgeGraphService service,
            KnowledgeGraphConfiguration config,
            KnowledgeGraphSharedState model)
        {
            // A fast refresh is used only while running and not idle. For example, Running with
            // the last object analyzed 10 s ago gives 1, Running with the last analysis 45 s ago
            // gives 10, and Paused always gives 10.
            var dashboard = new StatusDashboard
            {
                RefreshInterval = (model.RunState == RunState.Running && !IsIdle(model) ? 1 : 10),
            };

            // Required Dot Net Framework version.
            var requiredDotNetFrameworkVersion = KnowledgeGraphApplication.MinimumRequiredDotNetFrameworkVersion;
            // The direct cast throws InvalidCastException if VaultApplication is any other type.
            var installedDotNetFrameworkVersion = ((KnowledgeGraphApplication) service.VaultApplication).InstalledDotNetFrameworkVersion;
            // This compares enum members by their underlying values, so it depends on
            // DotNetVersion being declared in ascending version order.
            if (installedDotNetFrameworkVersion < requiredDotNetFrameworkVersion)
            {
                // The oldest detectable level, FrameworkNetOlder4_5, has no exact version string,
                // so the message says "older than 4.5" for it and names the detected version in
                // every other case.
                dashboard.Contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(
                    $"{service.Name} requires Microsoft .NET Framework {DotNetFrameworkDetection.GetDotNetFrameworkAsString(requiredDotNetFrameworkVersion)} or later. The newest version found on this computer is {(installedDotNetFrameworkVersion == DotNetFrameworkDetection.DotNetVersion.FrameworkNetOlder4_5 ? "older than Microsoft .NET Framework 4.5. " : "Microsoft .NET Framework " + DotNetFrameworkDetection.GetDotNetFrameworkAsString(installedDotNetFrameworkVersion) + ". ")}Please refer to the \"{service.Name} - Getting Started\" document on how to upgrade."));
            }

            // The description.
            dashboard.Contents.Add(CreateDescriptionPanel());

            // The overall progress
            dashboard.Contents.Add(CreateOverallProgressPanel(service, config, model));

            // The queue monitoring.
            if (config.Enabled) {
                // The message panel follows the same Enabled flag that hides the commands and
                // detail table in the progress panel.
                dashboard.Contents.Add(CreateMsgQueuePanel(service));
            }

            return dashboard;
        }

        private static bool IsIdle(KnowledgeGraphSharedState model)
        {
            // Idle means no object has been analyzed for at least 30 seconds (0.5 minutes). For
            // example, an analysis 20 s ago gives 0.33 minutes, which is not idle. DateTime.Now is
            // local time, so ObjectAnalyzedLastTime must be local too for the difference to hold.
            return (DateTime.Now - model.ObjectAnalyzedLastTime).TotalMinutes >= 0.5;
        }

        /// <summary>
        /// Renders a bordered box with a title bar holding a status icon and word. When the service
        /// is enabled, the title bar also holds the command links, and a detail table follows
        /// below.
        /// </summary>
        private static DashboardPanel CreateOverallProgressPanel(
            KnowledgeGraphService service,
            KnowledgeGraphConfiguration config,
            KnowledgeGraphSharedState model)
        {
            var result = new DashboardPanel
            {
                Title = ""
            };

            var stringWriter = new StringWriter();
            using (var writer = new HtmlTextWriter(stringWriter))
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                writer.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                writer.AddStyleAttribute("line-height", "22px");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                var iconClass = "ui-icon ";
                string status;
                // This flag decides whether key-vault status takes part in both the Error check
                // and the health check below.
                var use_key_vault = new ApplicationFlaggedFeatures(service.ApplicationContext).V69710_CustomerKeyVaultInKnowledgeGraph;
                // The branches are checked in order, and the first match wins. When config is
                // null, the null-conditional makes this comparison false, so a null config falls
                // through to Error. OnlineNotAuthenticated also shows Error here, even though the
                // health check below counts it as healthy.
                if (config?.Enabled == false)
                {
                    iconClass += "circle-grey";
                    status = "Disabled";
                }
                else if (config == null ||
                         model.ServerStatus == ServerConnectionStatus.Offline ||
                         model.ServerStatus == ServerConnectionStatus.OnlineNotAuthenticated ||
                         model.ServerStatus == ServerConnectionStatus.NotStarted)
                {
                    iconClass += "circle-red";
                    status = "Error";
                }
                else if(use_key_vault && (config == null ||
                         model.KeyVaultStatus == KeyVaultStatus.FailedVerification ||
                         model.KeyVaultStatus == KeyVaultStatus.NotConfigured))
                {
                    iconClass += "circle-red";
                    status = "Error";
                }
                else
                {
                    iconClass += "circle-green";
                    status = "Enabled";
                }

                // The icon span stays empty; its look comes entirely from the ui-icon and circle
                // classes.
                writer.AddAttribute(HtmlTextWriterAttribute.Class, iconClass);
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.RenderEndTag();

                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "16px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "33.33%");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText(status);
                writer.RenderEndTag();
                // This closes the span that holds the icon and status word; the title div stays
                // open, and each branch below closes it itself.
                writer.RenderEndTag();

                if (config.Enabled)
                {
                    // Do we have a healthy status?
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Top, "-2px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "right");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                    writer.AddStyleAttribute("float", "right");
                    writer.RenderBeginTag(HtmlTextWriterTag.Span);
                    
                    // Health accepts OnlineNotAuthenticated, so an invalid API key still offers
                    // commands. With the key-vault flag on, only Configured or Disabled key-vault
                    // states count as healthy.
                    var healthy = (model.ServerStatus == ServerConnectionStatus.Online ||
                                  model.ServerStatus == ServerConnectionStatus.OnlineNotAuthenticated) &&
                                  (!use_key_vault || model.KeyVaultStatus == KeyVaultStatus.Configured || model.KeyVaultStatus == KeyVaultStatus.Disabled);
                    // Resulting commands: healthy and NotSet gives Start; healthy and Running
                    // gives Pause and Restart; healthy and Paused or ConnectionInterrupted gives
                    // Continue and Restart; unhealthy and Running gives Pause only.
                    if (healthy)
                    {
                        // Start or continue?
                        if (model.RunState == RunState.Paused || model.RunState == RunState.ConnectionInterrupted)
                        {
                            // Continue always.
                            WriteCommand(writer, "ActionPlayCmd", "Continue", "Continues batch processing, according to the current processing mode and settings.");
                        }
                    }

                    // Should we pause?
                    if (model.RunState == RunState.Running)
                    {
                        // Pause does not depend on health, so a running job can always be paused,
                        // even after the connection degrades.
                        WriteCommand(writer, "ActionPauseCmd", "Pause", "Pauses batch processing, according to the current processing mode and settings.");
                    }

                    // Should be able to restart
                    if (healthy && (model.RunState != RunState.NotSet))
                    {
                        WriteCommand(writer, "ActionRestartCmd", "Restart", "Restarts batch processing, according to the current processing mode and settings.");
                    }

                    if (healthy && (model.RunState == RunState.NotSet))
                    {
                        WriteCommand(writer, "ActionStartCmd", "Start", "Starts batch processing, according to the current processing mode and settings.");
                    }

                    // This closes the command span; the next call closes the title div that was
                    // left open above.
                    writer.RenderEndTag();

                    writer.RenderEndTag();

                    writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "16px");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "small");
                    // The rows are status, progress and last start, plus the log file row only
                    // when logging is enabled.
                    writer.RenderBeginTag(HtmlTextWriterTag.Table);
                    writer.RenderBeginTag(HtmlTextWriterTag.Tbody);

                    // Status
                    WriteStatusRow(config, model, writer);

                    // Processing progress
                    WriteProgressRow(model, writer);

                    // Last time analysis ran.
                    WriteLastTriggerRow(model, writer);

                    // Log file.
                    if (config.LoggingConfiguration.Enabled)
                    {
                        WriteLogFileRow(service, writer);
                    }

                    writer.RenderEndTag();
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                }
                else
                {
                    // When disabled, only the title div is closed here; the shared closing call
                    // that follows ends the outer bordered div in both branches.
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }
            
            // The StringWriter is read after the using block has disposed the HtmlTextWriter and
            // with it the StringWriter; StringWriter still returns its accumulated text after
            // disposal.
            result.InnerContent = new DashboardCustomContent(stringWriter.ToString());

            return result;
        }

        /// <summary>
        /// Writes one command link. Pending attributes apply to the next RenderBeginTag, so the
        /// anchor gets the class and data-command id, the inner empty span gets the title tooltip
        /// and the offset, and the encoded label follows inside the anchor.
        /// </summary>
        static void WriteCommand(HtmlTextWriter writer, string id, string label, string title)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "command");
            writer.AddAttribute("data-command", id);
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.AddAttribute(HtmlTextWriterAttribute.Title, title);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Top, "3px");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.RenderEndTag();
            writer.WriteEncodedText(label);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes a two-cell row: a bold "Status:" label and a status text.
        /// </summary>
        static void WriteStatusRow(KnowledgeGraphConfiguration config,
            KnowledgeGraphSharedState model, HtmlTextWriter writer)
        {
            // Status
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText("Status:");
            writer.RenderEndTag();
            writer.RenderEndTag();

            var status = "";
            // The checks go from most to least basic: a disabled config, then an invalid API key,
            // then the run state. The run state is only consulted once the first two pass.
            if (!config.Enabled)
            {
                status = "Disabled or invalid configuration";
            }
            else if (model.ServerStatus == ServerConnectionStatus.OnlineNotAuthenticated)
            {
                status = "Invalid API key";
            }
            else
            {
                // A run state not listed here leaves status empty, which renders an empty value
                // cell.
                switch (model.RunState)
                {
                    case RunState.NotSet:
                        {
                            status = "Not started";
                            break;
                        }
                    case RunState.Running:
                        {
                            // The same 30-second idle rule used for the refresh interval picks
                            // between "Waiting for objects" and "Running".
                            status = IsIdle(model) ? "Waiting for objects" : "Running";
                            break;
                        }
                    case RunState.Paused:
                        {
                            status = "Paused";
                            break;
                        }
                    case RunState.ConnectionInterrupted:
                        {
                            status = "No server connection";
                            break;
                        }
                }
            }

            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            if (!string.IsNullOrEmpty(status))
            {
                writer.WriteEncodedText(status);
            }
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes the counters since restart as one line. For example, analyzed 120, indexed 100,
        /// index failures 3, delete failures 2 and deleted 10 render as "120 (100 added, 5 failed,
        /// 10 deleted)".
        /// </summary>
        static void WriteProgressRow(KnowledgeGraphSharedState model, HtmlTextWriter writer)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText("Analyzed:");
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText(model.ObjectsAnalyzedSinceRestart.ToString());
            writer.RenderEndTag();
            writer.WriteEncodedText(" (");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText(model.ObjectsIndexedSinceRestart.ToString());
            writer.RenderEndTag();
            writer.WriteEncodedText(" added, ");
            // The failed segment appears only when either failure counter is positive; with both
            // at zero the line reads "120 (100 added, 10 deleted)".
            if (model.ObjectsIndexedFailedSinceRestart > 0 || model.ObjectsDeletedFailedSinceRestart > 0)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText((model.ObjectsDeletedFailedSinceRestart + model.ObjectsIndexedFailedSinceRestart).ToString());
                writer.RenderEndTag();
                writer.WriteEncodedText(" failed, ");
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText(model.ObjectsDeletedSinceRestart.ToString());
            writer.RenderEndTag();
            writer.WriteEncodedText(" deleted)");
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        static void WriteLastTriggerRow(KnowledgeGraphSharedState model, HtmlTextWriter writer)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText("Last started:");
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // A year of 9999 means no analysis has started yet. Any other value uses the invariant
            // culture format, month/day/year with 24-hour time, so it doesn't change with the
            // server's locale.
            writer.WriteEncodedText(model.LastAnalysisRestartTime.Year == 9999 ? "Not started yet" : model.LastAnalysisRestartTime.ToString(CultureInfo.InvariantCulture));
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        static void WriteLogFileRow(KnowledgeGraphService service,
            HtmlTextWriter writer)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText("Logging to:");
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // The log file path is HTML-encoded like every other dynamic text in the table.
            writer.WriteEncodedText(service.DashboardData.LogFile);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Creates the description panel.
        /// </summary>
        private static DashboardPanel CreateDescriptionPanel()
        {
            // This HTML is fixed text and is passed through raw, with no encoding step.
            return new DashboardPanel
            {
                Title = "Description",
                InnerContent = new DashboardCustomContent("<p>M-Files Knowledge Graph is a collection of interconnected insights that are automatically discovered and extracted from documents and other objects in the vault.  Stored in the M-Files Cloud, M-Files Knowledge Graph is a foundational component used to add intelligence and improve metadata, searching, personalization, recommendations, and more.</p>")
            };
        }

        /// <summary>
        /// Creates the list dashboard panel.
        /// </summary>
        private static DashboardPanel CreateMsgQueuePanel(KnowledgeGraphService service)
        {
            // Renders a bordered box whose heading reports the queue length, followed by each
            // queued message with its timestamp.
            var result = new DashboardPanel
            {
                Title = ""
            };

            var stringWriter = new StringWriter();
            using (var writer = new HtmlTextWriter(stringWriter))
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                writer.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                writer.AddStyleAttribute("line-height", "22px");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText($"{service.DashboardData.QueueLength} Most Recent Diagnostic Log Messages (Sorted From Newest to Oldest)");
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                // Enumerable.Reverse buffers the queue before yielding it, so the loop walks a
                // snapshot from last-enqueued to first, which matches the heading's
                // newest-to-oldest order.
                foreach (var item in service.DashboardData.MsgQueue.Reverse())
                {
                    // The T is written literally, giving a sortable local-time stamp with no
                    // offset and a trailing space.
                    string dateString = item.DateTime.ToString("yyyy-MM-ddTHH:mm:ss ");
                    string text = item.Message;
                    // An exception while writing one message is swallowed and the loop moves on to
                    // the next. For example, a null Message makes the Replace call below throw.
                    try
                    {
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "gray");
                        writer.RenderBeginTag(HtmlTextWriterTag.Span);
                        writer.WriteEncodedText(dateString);
                        writer.RenderEndTag();
                        writer.WriteBreak();
                        
                        // The text is encoded before the line breaks are swapped in, so the
                        // inserted br tags survive while markup inside the message stays inert.
                        // Only Environment.NewLine sequences are converted, so a lone line feed in
                        // the message is left as is.
                        text = System.Net.WebUtility.HtmlEncode(text);
                        text = text.Replace(Environment.NewLine, "<br/>");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                        writer.RenderBeginTag(HtmlTextWriterTag.Span);
                        // Write is used instead of WriteEncodedText because the text is already
                        // encoded; encoding it again would show the br tags as text.
                        writer.Write(text);
                        writer.RenderEndTag();
                        writer.WriteBreak();
                        writer.WriteBreak();
                        writer.RenderEndTag();
                    }
                    catch (Exception)
                    {
                    }
                }

                writer.RenderEndTag();
                    
                writer.RenderEndTag();
                // Unlike the progress panel, the content is taken inside the using block, before
                // the writers are disposed.
                result.InnerContent = new DashboardCustomContent(stringWriter.ToString());
            }

            return result;
        }
    }
}
