/*
 * Builds the status dashboards for the migration service. One is a summary dashboard that lists
 * every configured instance, and the other is a detailed dashboard for a single instance. Each
 * listing or header is written as nested HTML through an HtmlTextWriter over a StringWriter. The
 * finished string is then wrapped in a DashboardCustomContent panel. The instance model and its
 * state object (run state, start, pause and completion times, job flags) decide which status text,
 * progress bar and commands appear. Shared helpers format time spans, domain IDs, numbers and
 * progress bars, and both dashboards start with a framework version check that may add a warning
 * panel.
 */
using System;
using System.Web.UI;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using SolviVio.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.Applications;
using System.Net;

namespace CyviRel.ExternalConnectors.SmartMigration.Dashboard
{
    /// <summary>
    /// Holds only static helpers and no fields, so every method works purely from its arguments and
    /// the models passed in.
    /// </summary>
    internal class SmartMigrationDashboardGenerator
    {
        /// <summary>
        /// Creates a dashboard that summarizes all of the configured instances.
        /// </summary>
        /// <gendoc/>
        /// <returns>The summary dashboard.</returns>
        internal static StatusDashboard CreateSummaryDashboard
        (
            Application migrationApplication,
            List<ConfiguredInstanceData<SmartMigrationMultiConfiguration>> configuredInstanceData,            
            Guid applicationGuid,
            Guid serviceGuid,
            IInstanceModelManager instanceModelManager,
            IApplicationContext applicationContext
        )
        {
            // The summary dashboard sets a refresh interval of 10 but, unlike the instance
            // dashboard, no UpdateCommand.
            StatusDashboard dashboard = new StatusDashboard()
            {
                RefreshInterval = 10
            };

            // The version warning is added first so it sits above the header and all instance
            // panels.
            AddDotNetFrameworkWarningIfNecessary(migrationApplication, dashboard.Contents);

            dashboard.Contents.Add(CreateSummaryHeader());

            // Adds one listing per configured entry, in list order. An empty list yields a
            // dashboard with only the header and any warning. The model is fetched by InstanceId
            // for each entry and cast inside CreateInstanceListing.
            foreach (var entry in configuredInstanceData)
            {
                dashboard.Contents.Add
                (
                    CreateInstanceListing
                    (
                        entry,
                        instanceModelManager.GetInstanceModel(entry.InstanceId),
                        applicationGuid,
                        serviceGuid,
                        applicationContext
                    )
                );
            }

            return dashboard;
        }

        /// <summary>
        /// Writes a bordered grey track div with a coloured inner span whose width is the clamped
        /// percentage. HtmlTextWriter queues AddAttribute and AddStyleAttribute calls and applies
        /// them to the next RenderBeginTag. So the track's styles must all be added before the div
        /// opens, and the fill's before the span opens. The animated flag switches only the track's
        /// CSS class.
        /// </summary>
        internal static void CreateProgressBar(HtmlTextWriter writer, double barWidth, string backgroundColor, bool animated)
        {
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "20px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "WhiteSmoke");

            if (animated)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "progress-bar");
            }
            else
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "paused-progress-bar");
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            // Clamps to 0..100 and formats with the invariant culture, so the decimal separator is
            // a dot on any server culture: 42.5 gives "42.5%", 137 gives "100%" and -3 gives "0%".
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, Math.Min(100, Math.Max(0, barWidth)).ToString(CultureInfo.InvariantCulture) + "%");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, backgroundColor);

            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.RenderEndTag();

            writer.RenderEndTag();
        }

        /// <summary>
        /// Renders one right-floated element of the given tag type, flagged with data-showmodal.
        /// The data-command attribute is emitted only when command is non-empty, so null or ""
        /// yields an element with no command. Content goes through Write rather than
        /// WriteEncodedText, so markup in it stays markup, and any plain text that needs encoding
        /// must be encoded by the caller.
        /// </summary>
        internal static void AddButton(HtmlTextWriter writer, string containerClass, string content, string command, HtmlTextWriterTag tagType)
        {
            writer.AddAttribute("data-showmodal", "true");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, containerClass);
            if (!string.IsNullOrEmpty(command))
            {
                writer.AddAttribute("data-command", command);
            }
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "10px 10px 10px 0px");
            writer.AddStyleAttribute("float", "right");
            writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
            writer.RenderBeginTag(tagType);
            writer.Write(content);
            writer.RenderEndTag(); //end inner items
        }

        /// <summary>
        /// Builds one summary panel per instance. It has a title bar with a status dot, a link to
        /// the instance and a remove control, followed by the evaluation and migration step
        /// summaries. The casts to MigrationInstanceModel and MigrationInstanceState throw
        /// InvalidCastException if the model or its state is of another type.
        /// </summary>
        private static IDashboardContent CreateInstanceListing
        (
            ConfiguredInstanceData<SmartMigrationMultiConfiguration> instanceData,
            IInstanceModel instanceModel,
            Guid applicationGuid,
            Guid serviceGuid,
            IApplicationContext applicationContext
        )
        {
            var itemModel = (MigrationInstanceModel)instanceModel;
            var itemData = (MigrationInstanceState)itemModel.State;
            // A null configuration short-circuits before ConfigurationComplete is called. False
            // here turns the dot yellow and adds the "not complete" notice in the body.
            var instanceConfigurationPresent = instanceData.Configuration != null && instanceData.Configuration.ConfigurationComplete(applicationContext);
            var itemPanel = new DashboardPanel();
            var stringWriter = new StringWriter();
            using (
                HtmlTextWriter html = new HtmlTextWriter(stringWriter)
            )
            {
                // Read once into a local so that every section below tests the same run state
                // value.
                RunStateEnum runState;
                runState = itemData.RunState;

                // print out the step name
                html.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                // Opens the outer bordered container, which is closed by the last RenderEndTag
                // before the string is taken.
                html.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                html.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                html.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
                html.RenderBeginTag(HtmlTextWriterTag.Div);
                {
                    //title row
                    html.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                    html.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
                    html.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                    html.AddStyleAttribute("line-height", "22px");
                    html.RenderBeginTag(HtmlTextWriterTag.Div);
                    {

                        // Yellow marks an incomplete configuration or a running deletion. Every
                        // other case, including a running dry run or an unfinished migration, gets
                        // green.
                        var circleClass = "ui-icon ";
                        if (!instanceConfigurationPresent || runState == RunStateEnum.RunningMigrationDeletion)
                        {
                            circleClass += "circle-yellow";
                        }
                        else
                        {
                            circleClass += "circle-green";
                        }

                        html.AddStyleAttribute("line-height", "24px");
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "4px");
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "4px");
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px");
                        html.AddAttribute(HtmlTextWriterAttribute.Class, circleClass);
                        html.AddStyleAttribute("float", "left");
                        html.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                        html.RenderBeginTag(HtmlTextWriterTag.Span);
                        html.RenderEndTag();

                        //title
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                        html.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                        html.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                        html.AddStyleAttribute("float", "left");
                        html.RenderBeginTag(HtmlTextWriterTag.Span);
                        {
                            html.AddAttribute(HtmlTextWriterAttribute.Class, "command");
                            // The anchor carries the instance's dot-separated domain ID from
                            // GetDomainId. Building it throws FormatException if InstanceId is not
                            // a GUID.
                            html.AddAttribute("data-selecttreenode", GetDomainId(applicationGuid, serviceGuid, instanceData.InstanceId));
                            html.RenderBeginTag(HtmlTextWriterTag.A);
                            // DisplayName is read with a null check on Configuration, because
                            // instanceConfigurationPresent allows Configuration to be null.
                            html.WriteEncodedText(instanceData.Configuration?.DisplayName ?? string.Empty);
                            html.RenderEndTag();
                        }
                        html.RenderEndTag();

                        // display Remove this instance only if instance is inactive, allow full removal of configuration
                        html.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                        // Right-aligned span with ellipsis overflow that holds the remove control
                        // at the right of the title bar.
                        html.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                        html.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "right");
                        html.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                        html.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                        html.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                        html.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                        html.AddStyleAttribute("float", "right");
                        html.RenderBeginTag(HtmlTextWriterTag.Span);
                        // The remove command is withheld while a dry run, an unfinished migration
                        // or a deletion is running, and only grey text is shown. A migration whose
                        // JobComplete flag is set gets the live link again, as do all stopped
                        // instances.
                        if (runState == RunStateEnum.RunningDryRun ||
                            (runState == RunStateEnum.RunningMigration && !itemData.JobComplete) ||
                            runState == RunStateEnum.RunningMigrationDeletion)
                        {
                            html.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "12px");
                            html.AddStyleAttribute(HtmlTextWriterStyle.Color, "lightgrey");
                            html.RenderBeginTag(HtmlTextWriterTag.Div);
                            html.Write("Remove this instance...");
                            html.RenderEndTag();
                        }
                        else
                        {
                            html.AddAttribute(HtmlTextWriterAttribute.Class, "command");
                            // The command name embeds the instance GUID in "N" form, 32 hex digits
                            // without hyphens. A hyphenated ID and a braced ID for the same GUID
                            // therefore yield the same command string.
                            html.AddAttribute("data-command", "RemoveConfiguration_" + System.Guid.Parse(instanceData.InstanceId).ToString("N"));
                            html.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "12px");
                            html.RenderBeginTag(HtmlTextWriterTag.A);
                            html.Write("Remove this instance...");
                            html.RenderEndTag();
                        }
                        html.RenderEndTag();

                        html.AddStyleAttribute("clear", "both");
                        // Empty div with clear:both, so the title bar's height encloses the
                        // floated dot, title and remove span.
                        html.RenderBeginTag(HtmlTextWriterTag.Div);
                        html.RenderEndTag();

                    }
                    html.RenderEndTag();

                    // body
                    html.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                    // Opens the body that holds the step sections. It is closed just before the
                    // outer container.
                    html.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px");
                    html.RenderBeginTag(HtmlTextWriterTag.Div);
                    //warning message if no configuration
                    if (!instanceConfigurationPresent)
                    {
                        // Appears in addition to the yellow dot. The step sections below still
                        // render for an unconfigured instance.
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px");
                        html.RenderBeginTag(HtmlTextWriterTag.Div);
                        html.Write("Configuration is not complete.");
                        html.RenderEndTag();
                    }

                    // STEP 1 - EVALUATION
                    html.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                    html.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "14px");
                    html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px");
                    html.RenderBeginTag(HtmlTextWriterTag.Div);
                    html.Write("STEP 1 - EVALUATION");
                    html.RenderEndTag();


                    // DateTime.MinValue marks an evaluation that never finished. Stopped with no
                    // finished evaluation reads "Not yet started", and a running migration without
                    // one reads "skipped". A running dry run shows elapsed time. Every other
                    // combination, such as Stopped after an evaluation, reports completion with
                    // the dry run's completion time minus its start time.
                    if (runState == RunStateEnum.Stopped && itemData.DryRunCompletionTime == DateTime.MinValue)
                    {
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        html.RenderBeginTag(HtmlTextWriterTag.Div);
                        html.Write("Not yet started.");
                        html.RenderEndTag();
                    }
                    else if (runState == RunStateEnum.RunningMigration && itemData.DryRunCompletionTime == DateTime.MinValue)
                    {
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        html.RenderBeginTag(HtmlTextWriterTag.Div);
                        html.Write("Evaluation skipped.");
                        html.RenderEndTag();
                    }
                    else if (runState == RunStateEnum.RunningDryRun)
                    {
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        html.RenderBeginTag(HtmlTextWriterTag.Div);
                        // Elapsed time is local DateTime.Now minus the stored start, shown next to
                        // the start timestamp itself.
                        html.Write("Evaluation started {0} ago ({1})", DisplayTimeSpan(DateTime.Now - itemData.DryRunStartTime), itemData.DryRunStartTime);
                        html.RenderEndTag();

                        // loading dots
                        html.AddAttribute("style", "background: url('img/loading.gif?rnd=" + new System.Random().Next(1, 10000000) + "') no-repeat center; margin: auto; width: 50%; height: 100px; text-align: center;");
                        // The style set just above puts a random query value from 1 to 9,999,999
                        // on the loading image URL at each render. Successive refreshes therefore
                        // request a different URL.
                        html.RenderBeginTag(HtmlTextWriterTag.Div);
                        html.RenderEndTag();

                    }
                    else
                    {
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        html.RenderBeginTag(HtmlTextWriterTag.Div);
                        html.Write("Evaluation is complete ({0})", DisplayTimeSpan(itemData.DryRunCompletionTime - itemData.DryRunStartTime));
                        html.RenderEndTag();
                    }

                    // STEP 2 - MIGRATION
                    html.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                    html.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "14px");
                    html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px");
                    html.RenderBeginTag(HtmlTextWriterTag.Div);
                    html.Write("STEP 2 - MIGRATION");
                    html.RenderEndTag();

                    // The rate and its unit label come from the model in one call. They are
                    // computed for every state, though only the two running branches with progress
                    // bars print them.
                    var migrationRate = itemModel.MigrationRate(out string rateBy);

                    // Stopped always reads "Not yet started" for the migration step, whatever
                    // completion time is stored.
                    if (runState == RunStateEnum.Stopped)
                    {
                        html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        html.RenderBeginTag(HtmlTextWriterTag.Div);
                        html.Write("Not yet started.");
                        html.RenderEndTag();
                    }
                    else if (runState == RunStateEnum.RunningMigration && itemData.JobComplete == false)
                    {
                        // The rate and live green progress bar appear only when an evaluation has
                        // finished. A migration that skipped evaluation shows just its start time.
                        if (itemData.DryRunCompletionTime != DateTime.MinValue)
                        {
                            html.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "6px");
                            html.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "6px");
                            html.RenderBeginTag(HtmlTextWriterTag.Div);
                            html.Write("Migration started {0} ago ({1})", DisplayTimeSpan(DateTime.Now - itemData.StartTime), itemData.StartTime);
                            html.RenderEndTag();

                            html.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "12px");
                            html.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                            html.RenderBeginTag(HtmlTextWriterTag.Div);
                            // Written with Write, not WriteEncodedText, so the trailing <br/> is
                            // emitted as markup along with the rate and unit values.
                            html.Write("{0} migrations per {1} <br/>", migrationRate, rateBy);
                            html.RenderEndTag();

                            // MigrationPercent is clamped to 0..100 inside CreateProgressBar, so
                            // an out-of-range value still draws a bar between empty and full.
                            CreateProgressBar(html, itemModel.MigrationPercent(), "green", true);
                        }
                        else
                        {
                            html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                            html.RenderBeginTag(HtmlTextWriterTag.Div);
                            html.Write("Migration started {0} ago ({1})", DisplayTimeSpan(DateTime.Now - itemData.StartTime), itemData.StartTime);
                            html.RenderEndTag();
                        }
                    }
                    else if (runState == RunStateEnum.RunningMigrationDeletion)
                    {
                        // During a deletion the migration step is shown as paused. With objects
                        // still to evaluate, it shows the pause time, the rate and a static pale
                        // red bar. Otherwise it shows only "Migration Paused".
                        if (itemData.ObjectsToEvaluateCount > 0)
                        {
                            html.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "6px");
                            html.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "6px");
                            html.RenderBeginTag(HtmlTextWriterTag.Div);
                            html.Write("Migration paused {0} ago ({1})", DisplayTimeSpan(DateTime.Now - itemData.PausedTime), itemData.PausedTime);
                            html.RenderEndTag();

                            html.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "12px");
                            html.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                            html.RenderBeginTag(HtmlTextWriterTag.Div);
                            html.Write("{0} migrations per {1} <br/>", migrationRate, rateBy);
                            html.RenderEndTag();

                            CreateProgressBar(html, itemModel.MigrationPercent(), "rgba(200, 100, 100, 0.2)", false);
                        }
                        else
                        {
                            html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                            html.RenderBeginTag(HtmlTextWriterTag.Div);
                            html.Write("Migration Paused");
                            html.RenderEndTag();
                        }
                    }
                    else
                    {
                        // Remaining states, such as a running dry run or a migration with
                        // JobComplete set, print a duration only when CompletionTime is set.
                        // Otherwise the section has its heading and no text.
                        if (itemData.CompletionTime != DateTime.MinValue)
                        {
                            html.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                            html.RenderBeginTag(HtmlTextWriterTag.Div);
                            html.Write("Migration is complete ({0}).", DisplayTimeSpan(itemData.CompletionTime - itemData.StartTime));
                            html.RenderEndTag();
                        }
                    }

                    html.RenderEndTag();
                }
                // Every RenderBeginTag above is matched by this point, so the string holds one
                // complete outer div.
                html.RenderEndTag();

                // The string is taken inside the using block, after all tags are closed, and
                // becomes the panel's custom HTML.
                itemPanel.InnerContent = new DashboardCustomContent(stringWriter.ToString());
            }

            return itemPanel;
        }

        /// <summary>
        /// Creates the dashboard for the target instance.
        /// </summary>
        /// <gendoc/>
        /// <returns>The newly created dashboard for the instance.</returns>
        internal static StatusDashboard CreateInstanceDashboard
        (
            Application smartMigrationApplication,
            ConfiguredInstanceData<SmartMigrationMultiConfiguration> instanceData,
            MigrationInstanceModel instanceModel,
            MigrationInstanceState instanceState,
            IApplicationContext applicationContext
        )
        {
            // UpdateCommand uses the same command name that is passed to the outdated-applications
            // helper below.
            var dashboard = new StatusDashboard()
            {
                RefreshInterval = 10,
                UpdateCommand = "RefreshDashboardAndCommands"
            };

            // Add the .NET warning, if any.
            AddDotNetFrameworkWarningIfNecessary(smartMigrationApplication, dashboard.Contents);

            // Add the outdated Smart Migration vault applications warning, if any.
            BatchProcessorDashboardGeneratorHelper.AddOutdatedApplicationsWarningsIfNecessary(dashboard.Contents, "M-Files Smart Migration", instanceState.OutdatedApplications, applicationContext, instanceState.SuccessfullyRetrievedInstalledVaultApps, "RefreshDashboardAndCommands");

            // Add warning or error messages being retrieved from dashboard data.
            // Only show either error or warning message at once to save space...
            var warningOrErrorMessage = "";
            // The error message takes precedence: when both are set, only the error is shown.
            // Whitespace-only messages count as absent, so at most one warning panel comes from
            // dashboard data.
            if (!string.IsNullOrWhiteSpace(instanceModel.DashboardData.ErrorMessage))
            {
                warningOrErrorMessage = instanceModel.DashboardData.ErrorMessage;
            }
            else if (!string.IsNullOrWhiteSpace(instanceModel.DashboardData.WarningMessage))
            {
                warningOrErrorMessage = instanceModel.DashboardData.WarningMessage;
            }
            if (!string.IsNullOrWhiteSpace(warningOrErrorMessage))
            {
                // Reuses the shared warning panel builder, so this message looks the same as the
                // framework version warning.
                dashboard.Contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(warningOrErrorMessage));
            }

            // Panel order is fixed: description, header, configuration, evaluation, migration,
            // then the log queue, all after any warnings added above.
            dashboard.Contents.Add(CreateDescriptionPanel());
            dashboard.Contents.Add(CreateInstanceHeader(instanceData));
            dashboard.Contents.Add(SmartMigrationDashboardPanelConfiguration.CreateConfigurationPanel(instanceData, applicationContext));
            dashboard.Contents.Add(SmartMigrationDashboardPanelEvaluation.CreateEvaluationPanel(instanceModel, instanceState, instanceData, applicationContext));
            dashboard.Contents.Add(SmartMigrationDashboardPanelMigration.CreateMigrationPanel(instanceModel, instanceState, instanceData, applicationContext));

            dashboard.Contents.Add(CreateMsgQueuePanel(instanceModel));

            return dashboard;
        }

        /// <summary>
        /// Creates the dashboard panel for the instance.
        /// </summary>
        /// <gendoc/>
        /// <param name="instanceData">The current instance data.</param>
        /// <returns>The new panel.</returns>
        internal static DashboardPanel CreateInstanceHeader(ConfiguredInstanceData<SmartMigrationMultiConfiguration> instanceData)
        {
            // Configuration must be non-null here, since DisplayName is read from it directly.
            // Both lines are HTML-encoded.
            var itemPanel = new DashboardPanel();
            var stringWriter = new StringWriter();
            using (
                HtmlTextWriter html = new HtmlTextWriter(stringWriter)
            )
            {
                html.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "500");
                html.AddStyleAttribute(HtmlTextWriterStyle.Color, "#130e08");
                html.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
                html.RenderBeginTag(HtmlTextWriterTag.Div);
                html.WriteEncodedText("Instance: " + instanceData.Configuration.DisplayName);
                html.RenderEndTag();

                html.RenderBeginTag(HtmlTextWriterTag.Div);
                // The ID is shown as stored, not normalised through Guid.Parse as it is in
                // GetDomainId.
                html.WriteEncodedText("ID: " + instanceData.InstanceId);
                html.RenderEndTag();
            }

            itemPanel.InnerContent = new DashboardCustomContent(stringWriter.ToString());

            return itemPanel;
        }

        /// <summary>
        /// Creates a dashboard panel that has a description for the migrator application.
        /// </summary>
        /// <gendoc/>
        /// <returns>The newly created panel.</returns>
        private static DashboardPanel CreateDescriptionPanel()
        {
            var descriptionPanel = new DashboardPanel()
            {
                Title = "Description"
            };

            var description = "M-Files Smart Migration automatically copies objects from your external repositories, like SharePoint or file system, to M-Files. M-Files Smart Migration can delete objects that are not needed. It also shows a migration report.";

            descriptionPanel.InnerContent =
                new DashboardCustomContent(description);

            return descriptionPanel;
        }

        /// <summary>
        /// Creates the dashobard panel displaying log messages in queue...
        /// </summary>
        /// <param name="instanceModel">Instance we are adding the queue to.</param>
        /// <returns>DashboardPanel to add to Smart Migration dashboard.</returns>
        private static DashboardPanel CreateMsgQueuePanel(IInstanceModel instanceModel)
        {
            // This initial title is replaced inside the lock with the sorted-order wording and a
            // QueueLength read under the lock.
            var queuePanel = new DashboardPanel()
            {
                Title = instanceModel.DashboardData.QueueLength + " Most Recent Diagnostic Log Messages",
            };
            // Locks the model object while reading QueueLength and iterating MsgQueue. The reads
            // are thus coordinated with any other code that locks the same model instance.
            lock (instanceModel)
            {
                queuePanel.Title = instanceModel.DashboardData.QueueLength + " Most Recent Diagnostic Log Messages (Sorted From Newest to Oldest)";

                var queueMessages = "<div style='width:100%; background:white;'>";
                // LINQ Reverse walks the queue from its last entry to its first. Per the title,
                // that order runs from newest to oldest.
                foreach (string msg in instanceModel.DashboardData.MsgQueue.Reverse())
                {
                    string logDate = "";
                    string message = "";
                    try
                    {
                        // Each line is split at a fixed 20-character prefix taken as the
                        // timestamp, with the rest as the message. A null line, or one shorter
                        // than 20 characters, throws in Substring and is dropped by the catch. A
                        // 12-character line, for example, never appears.
                        logDate = msg.Substring(0, 20);
                        message = msg.Substring(20, msg.Length - 20);
                        queueMessages += "<div>";
                        // Both parts are HTML-encoded because they are spliced into hand-built
                        // markup strings.
                        queueMessages += "<span style='color: gray;'>" + WebUtility.HtmlEncode(logDate) + "</span><br/>";
                        queueMessages += "<span style='color: black;'>" + WebUtility.HtmlEncode(message) + "</span></div><br/>";
                    }
                    catch (Exception)
                    {
                        // skip log line and don't display if invalid or cannot decode.
                    }
                }
                queueMessages += "</div>";

                // Built by string concatenation rather than HtmlTextWriter. An empty queue yields
                // just the white wrapper div.
                queuePanel.InnerContent = new DashboardCustomContent(queueMessages);
            } // end lock instance...

            return queuePanel;
        }

        /// <summary>
        /// Gets the unique ID of the instance dashboard.
        /// </summary>
        /// <gendoc/>
        /// <param name="applicationGuid">The GUID of the configuration application that generates the dashboard.</param>
        /// <param name="serviceGuid">The GUID of the service that will control the dashboard.</param>
        /// <param name="instanceId">The instance's own ID.</param>
        /// <returns>The unique domain ID.</returns>
        internal static string GetDomainId(Guid applicationGuid, Guid serviceGuid, string instanceId)
        {
            // Each GUID is rendered in "N" form, 32 lowercase hex digits, so the result is always
            // 98 characters: three 32-digit parts and two dots. Guid.Parse accepts hyphenated or
            // braced input, throws FormatException on any other string and throws
            // ArgumentNullException on null.
            return applicationGuid.ToString("N") + "." + serviceGuid.ToString("N") + "." + Guid.Parse(instanceId).ToString("N"); //validates and rewrites the ID to ensure valid format.
        }

        /// <summary>
        /// Creates the header node of the summary dashboard.
        /// </summary>
        /// <gendoc/>
        /// <returns>The newly created dashboard item.</returns>
        internal static DashboardList CreateSummaryHeader()
        {
            // The list carries one domain command, AddConfiguration, labelled for adding a new
            // instance.
            return new DashboardList()
            {
                Title = "Instances",
                Commands =
                {
                    DashboardHelper.CreateDomainCommand
                    (
                        "Add a new instance...",
                        "AddConfiguration"
                    )
                }
            };
        }

        /// <summary>
        /// Gets number formatting information for displaying integers with spaces every 3 digits.
        /// </summary>
        /// <returns>Number formatting information.</returns>
        internal static NumberFormatInfo GetNumberFormatInfo()
        {
            // The invariant culture's NumberFormat is read-only, so it is cloned before the
            // separator is changed. With format "N0", 1234567 then formats as "1 234 567".
            NumberFormatInfo formatInfo = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            formatInfo.NumberGroupSeparator = " ";
            return formatInfo;
        }



        /// <summary>
        /// InternalS helper method to eloquently display a TimeSpan object
        /// </summary>
        /// <param name="migrationEstimate"></param>
        internal static string DisplayTimeSpan(TimeSpan migrationEstimate)
        {
            // Builds day, hour, minute and second parts, singular for 1 and skipped when zero, and
            // drops milliseconds. Hours are joined with ", ", while minutes and seconds use ", and
            // ". So 1 day, 2 hours and 5 seconds gives "1 day, 2 hours, and 5 seconds", and 61
            // seconds gives "1 minute, and 1 second".
            string displayString = "";
            if (migrationEstimate.Days == 1)
            {
                displayString += "1 day";
            }
            else if (migrationEstimate.Days > 0)
            {
                displayString += migrationEstimate.Days + " days";
            }

            if (migrationEstimate.Hours == 1)
            {
                if (displayString.Length > 0)
                {
                    displayString += ", ";
                }
                displayString += "1 hour";
            }
            else if (migrationEstimate.Hours > 0)
            {
                if (displayString.Length > 0)
                {
                    displayString += ", ";
                }
                displayString += migrationEstimate.Hours + " hours";
            }

            if (migrationEstimate.Minutes == 1)
            {
                if (displayString.Length > 0)
                {
                    displayString += ", and ";
                }
                displayString += "1 minute";
            }
            else if (migrationEstimate.Minutes > 0)
            {
                if (displayString.Length > 0)
                {
                    displayString += ", and ";
                }
                displayString += migrationEstimate.Minutes + " minutes";
            }

            // Any span under one second, including zero and every negative span, reports "1
            // second", so the result is never empty. For example, 500 ms gives "1 second". An
            // exact hour gives just "1 hour", because Seconds is 0 and TotalMilliseconds is
            // 3,600,000.
            if (migrationEstimate.Seconds == 1 || migrationEstimate.TotalMilliseconds < 1000)
            {
                if (displayString.Length > 0)
                {
                    displayString += ", and ";
                }
                displayString += "1 second";
            }
            else if (migrationEstimate.Seconds > 0)
            {
                if (displayString.Length > 0)
                {
                    displayString += ", and ";
                }
                displayString += migrationEstimate.Seconds + " seconds";
            }

            return displayString;
        }

        /// <summary>
        /// Adds a warning panel when the installed .NET Framework is older than the 4.7.2 the
        /// application needs.
        /// </summary>
        private static void AddDotNetFrameworkWarningIfNecessary(IBatchProcessorApplication application, DashboardContentCollection contents)
        {
            // Versions are compared through the enum's ordering, so any value below V472 triggers
            // the warning panel.
            var requiredVersion = Extensibility.Framework.Utilities.DotNetFrameworkDetection.DotNetVersion.V472;
            var installedVersion = application.InstalledDotNetFrameworkVersion;
            if (installedVersion < requiredVersion)
            {
                // An Unknown version is reported as older than 4.5 rather than by name. Any other
                // version is quoted in its string form beside the required one.
                contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(
                    "M-Files Smart Migration requires Microsoft .NET Framework "
                    + Extensibility.Framework.Utilities.DotNetFrameworkDetection.GetDotNetFrameworkAsString(requiredVersion)
                    + " or later. The newest version found on this computer is "
                    + (installedVersion == Extensibility.Framework.Utilities.DotNetFrameworkDetection.DotNetVersion.Unknown
                        ? "older than Microsoft .NET Framework 4.5. "
                        : ("Microsoft .NET Framework " + Extensibility.Framework.Utilities.DotNetFrameworkDetection.GetDotNetFrameworkAsString(installedVersion) + ". "))
                    + "Please refer to the \"M-Files Smart Migration - Getting Started\" document on how to upgrade."));
            }
        }
    }
}
