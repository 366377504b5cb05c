/*
 * Builds the HTML for a dashboard migration panel from a migration instance's model, its run state
 * and the configured instance data. CreateMigrationPanel writes everything through one
 * HtmlTextWriter into a StringWriter: a bordered outer div, a header with
 * Start/Stop/Pause/Continue buttons and a coloured status icon, then one status block chosen by
 * run state and, when the instance is monitoring, a nested Continuous Monitoring box from
 * GenerateMonitorContent. The bullet lines for the finished and monitoring views come from
 * GenerateMigrationResultContent and GenerateMonitorResultContent, which turn the model's counts
 * into singular or plural sentences. Style attributes queued on the writer attach to the next tag
 * it opens, so the order of AddStyleAttribute and RenderBeginTag calls decides which element gets
 * each style.
 */
using CyviRel.BatchProcessor.Components;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
using SolviVio.Common;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;

namespace CyviRel.ExternalConnectors.SmartMigration.Dashboard
{
    /// <summary>
    /// Holds only static helpers and keeps no state between calls, so each panel is rebuilt
    /// entirely from the model, state and configuration passed in.
    /// </summary>
    class SmartMigrationDashboardPanelMigration
    {

        /// <summary>
        /// Creates a panel for the MigrationInstanceModel.
        /// </summary>
        /// <param name="instanceModel">Which migration instance the UI should reflect.</param>
        /// <param name="state">The current state of that migration instance.</param>
        internal static DashboardPanel CreateMigrationPanel(MigrationInstanceModel instanceModel, MigrationInstanceState state, ConfiguredInstanceData<SmartMigrationMultiConfiguration> configuration, IApplicationContext applicationContext)
        {
            // Computed once and used by both the Start button choice and the status icon, so an
            // incomplete configuration gives the Div form of Start and a grey icon whatever the
            // run state.
            bool configurationComplete = configuration.Configuration.ConfigurationComplete(applicationContext);

            // The panel carries no content until the finished markup is attached at the end.
            var panel = new DashboardPanel();

            // Generate the HTML code to the title.
            StringWriter sw = new StringWriter();
            // Every element below is written through this one writer; the StringWriter's buffer is
            // read after this block ends.
            using (var writer = new HtmlTextWriter(sw))
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                // this is needed for the ui-icon
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px!important;");
                writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
                // The outer div stays open until the last RenderEndTag of this block, so the
                // header, the status block and the optional monitoring box all nest inside it.
                writer.RenderBeginTag(HtmlTextWriterTag.Div); // main div

                // Header part
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "WhiteSmoke");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative"); // this is needed for the ui-icon
                writer.AddStyleAttribute("border-bottom", "1px solid lightgrey");
                // The header div holds the buttons first and the floated title after them, and is
                // closed only after the clearing div below.
                writer.RenderBeginTag(HtmlTextWriterTag.Div); // header div
                string imgClasses;

                // "Start" button
                if (state.RunState == RunStateEnum.Error || !configurationComplete)
                {
                    // Error or incomplete configuration takes precedence over every other state:
                    // Start is written in its Div form with empty command arguments, and because
                    // this is an else-if chain no Stop button follows, even for a monitoring
                    // instance.
                    SmartMigrationDashboardGenerator.AddButton(writer, "", "Start", "", HtmlTextWriterTag.Div);
                }
                else if ((state.RunState == RunStateEnum.Default && state.CompletionTime == DateTime.MinValue) ||
                    (state.RunState == RunStateEnum.Running && state.JobComplete))
                {
                    // Command id for the A-tag Start, picked in priority order: a changed
                    // configuration beats an old evaluation, which beats the plain case. Example:
                    // a stored evaluation configuration not equivalent to the current one selects
                    // MigrateWithChangedConfigCommandId even when the dry run is also old.
                    string command;
                    // A null EvaluationConfiguration skips the equivalence test, so an instance
                    // with no stored evaluation goes on to the age check.
                    if (state.EvaluationConfiguration != null && !state.EvaluationConfiguration.IsEquivalent(configuration.Configuration))
                    {
                        command = "MigrateWithChangedConfigCommandId";
                    }
                    else if (state.DryRunCompletionTime != DateTime.MinValue && (DateTime.Now - state.DryRunCompletionTime) > TimeSpan.FromHours(SmartMigrationMultiService.EvaluationIsOldHours))
                    {
                        // Reached when a dry run has finished and more than EvaluationIsOldHours
                        // hours have passed since; with a 24-hour threshold, a dry run that ended
                        // 30 hours ago gives 30 > 24 and this id. A DryRunCompletionTime of
                        // DateTime.MinValue fails the first test and is never treated as old.
                        command = "MigrateOldEvaluationCommandId";
                    }
                    else
                    {
                        command = "MigrateNowCommandId";
                    }
                    // Any outdated application forces the Div form of Start even though a command
                    // id was chosen; that id is then not written.
                    if (state.OutdatedApplications.Count > 0)
                    {
                        SmartMigrationDashboardGenerator.AddButton(writer, "", "Start", "", HtmlTextWriterTag.Div);
                    }
                    else
                    {
                        // Only here is Start written as an A tag carrying the chosen command id.
                        SmartMigrationDashboardGenerator.AddButton(writer, "command", "Start", command, HtmlTextWriterTag.A);
                    }
                }

                // "Stop" button
                else if (state.RunState == RunStateEnum.Running && !state.JobComplete || instanceModel.IsMonitoring)
                {
                    // Because && binds tighter than ||, Stop appears for a running, unfinished job
                    // or for any monitoring instance, but only when neither Start branch above
                    // matched; a monitoring instance in Default state that never completed, with
                    // complete configuration, shows Start instead.
                    SmartMigrationDashboardGenerator.AddButton(writer, "command", "Stop", "StopMigrationCommandId", HtmlTextWriterTag.A);
                }

                // "Pause" button
                if (state.RunState == RunStateEnum.Running && !state.JobComplete)
                {
                    // Independent of the chain above, so a running, unfinished job shows both Stop
                    // and Pause.
                    SmartMigrationDashboardGenerator.AddButton(writer, "command", "Pause", "PauseMigrationCommandId", HtmlTextWriterTag.A);
                }

                // "Continue" button
                if (state.RunState == RunStateEnum.Paused && !state.JobComplete)
                {
                    // A paused instance with complete configuration gets Continue here and Stop
                    // only if it is monitoring.
                    SmartMigrationDashboardGenerator.AddButton(writer, "command", "Continue", "ResumeMigrationCommandId", HtmlTextWriterTag.A);
                }

                // Add icon and header text
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "5px 0px 10px 10px");
                writer.AddStyleAttribute("float", "left");
                // The title block floats left after the buttons; the clearing div below ends the
                // float so the header div grows to contain it.
                writer.RenderBeginTag(HtmlTextWriterTag.Div); // the left-floated header text part

                // The colour suffix follows the same precedence as the buttons: grey for error or
                // incomplete configuration first, then blue, yellow and green. If no branch
                // matches, the class stays "ui-icon " with no colour.
                imgClasses = "ui-icon ";
                if (!configurationComplete || state.RunState == RunStateEnum.Error)
                {
                    imgClasses += "circle-grey";
                }
                else if (state.RunState == RunStateEnum.Running && !state.JobComplete)
                {
                    imgClasses += "circle-blue";
                }
                else if (state.RunState == RunStateEnum.Paused)
                {
                    imgClasses += "circle-yellow";
                }
                else if (state.RunState == RunStateEnum.Default ||
                    (state.RunState == RunStateEnum.Running && state.JobComplete))
                {
                    // Green covers any Default state and a Running state whose job is complete.
                    imgClasses += "circle-green";
                }

                writer.AddStyleAttribute("line-height", "24px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "4px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, imgClasses);
                writer.AddStyleAttribute("float", "left");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                // An empty span whose look comes only from its CSS classes; the relative
                // positioning set on the enclosing divs is there for it.
                writer.RenderBeginTag(HtmlTextWriterTag.Span); // the status icon
                writer.RenderEndTag(); // span.ui-icon
                writer.Write("Migration");
                writer.RenderEndTag(); // the left-floated header text part

                writer.AddStyleAttribute("clear", "both");
                // Empty div with clear: both so the header div encloses the floated title.
                writer.RenderBeginTag(HtmlTextWriterTag.Div); writer.RenderEndTag(); // clear

                writer.RenderEndTag(); // the header div

                // contents
                // Migration status
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                // These content styles stay queued and attach to whichever tag the chosen status
                // branch opens first; styles such as MarginBottom added before that first
                // RenderBeginTag join the same element, and styles added after it go to the next
                // tag.
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "2px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative"); // this is needed for the ui-icon
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");

                // running
                if (state.RunState == RunStateEnum.Running && !state.JobComplete)
                {
                    // Exact counts are shown only when a dry run has finished and the migrated
                    // count does not exceed the object count; otherwise the animated placeholder
                    // below is shown. Example: 40 of 100 migrated after a dry run gives the
                    // progress text, bar and warning.
                    if (state.DryRunCompletionTime != DateTime.MinValue && instanceModel.GetMigratedObjectCount() <= instanceModel.GetObjectCount())
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        // Write does not HTML-encode its text, so the trailing <br/> renders as a
                        // line break.
                        writer.Write($"Progress: {instanceModel.GetMigratedObjectCount()} of {instanceModel.GetObjectCount()} migrated ({instanceModel.MigrationPercent()}%)<br/>");

                        // MigrationRate returns the count and, through period, the unit it is
                        // measured per; both are printed together so the text matches whatever
                        // unit the model chose.
                        int perHour = instanceModel.MigrationRate(out var period);
                        writer.Write($"{perHour} migrations per {period} <br/>");
                        // Elapsed time runs from StartTime to the local clock at render time.
                        writer.Write($"Elapsed time: {SmartMigrationDashboardGenerator.DisplayTimeSpan(DateTime.Now - state.StartTime)}<br/>");
                        SmartMigrationDashboardGenerator.CreateProgressBar(writer, instanceModel.MigrationPercent(), "green", true);
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write("Warning: You can't undo the process. If you stop it, it can be manually restarted to continue processing.");
                        writer.RenderEndTag();
                        // Closes the warning div, then the progress div opened before the counts.
                        writer.RenderEndTag();
                    }
                    else
                    {
                        // The random query value, from 1 to 9,999,999, makes the image URL differ
                        // on each render. The whole inline style goes in as one attribute,
                        // alongside the MarginTop and the content styles queued for this same div.
                        writer.AddAttribute("style", "background: url('img/loading.gif?rnd=" + new Random().Next(1, 10000000).ToString() + "') no-repeat center; margin: auto; width: 50%; height: 100px; text-align: center;");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px!important");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write("Migrating...");
                        writer.RenderEndTag();
                    }
                }

                // paused
                else if (state.RunState == RunStateEnum.Paused && !state.JobComplete)
                {
                    // The same test as in the running branch chooses between a percentage view and
                    // a plain paused message.
                    if (state.DryRunCompletionTime != DateTime.MinValue && instanceModel.GetMigratedObjectCount() <= instanceModel.GetObjectCount())
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        // The printed percent is clamped to 0..100, while the bar below gets the
                        // raw value; a MigrationPercent of 105 prints 100%.
                        writer.Write($"The migration is paused at {Math.Max(0, Math.Min(100, instanceModel.MigrationPercent()))}%");
                        // Uses a translucent orange and false as the last argument, where the
                        // running view passes green and true.
                        SmartMigrationDashboardGenerator.CreateProgressBar(writer, instanceModel.MigrationPercent(), "rgba(253, 161, 114, 0.2)", false);
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write("Warning: You can't undo the process. If you stop it, it can be manually restarted to continue processing.");
                        writer.RenderEndTag();
                        writer.RenderEndTag();
                    }
                    else
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        // Paused before exact counts apply, so no percentage is printed.
                        writer.Write($"The migration is paused.");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write("Warning: You can't undo the process. If you stop it, it can be manually restarted to continue processing.");
                        writer.RenderEndTag();
                        writer.RenderEndTag();
                    }
                }

                // finished
                else if (instanceModel.IsFinished(false))
                {
                    // This outer div takes the content styles queued before the branch; the styles
                    // queued next go to the inner completion-time div, not to this one.
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative"); // this is needed for the ui-icon
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");

                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    // CompletionTime uses the default DateTime.ToString format of the current
                    // culture.
                    writer.Write($"Migration completed: {state.CompletionTime.ToString()}");
                    writer.RenderEndTag();

                    /// Print logged text items
                    var contentStrings = GenerateMigrationResultContent(instanceModel);
                    // Each bullet gets its own block div; an empty list writes only the completion
                    // line.
                    for (int i = 0; i < contentStrings.Count; i++)
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        // Written without HTML encoding, so the bullet strings go in as markup.
                        writer.Write($"{contentStrings[i]}");
                        writer.RenderEndTag();
                    }

                    // Compares the enum's underlying value with zero; only then is the note about
                    // destroyed originals added.
                    if ((int)configuration.Configuration.MigrationConfiguration.ExistingItems == 0)
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write("Note: All original files were destroyed as configured.");
                        writer.RenderEndTag();
                    }

                    // A null link omits this line; otherwise the link value is written raw into
                    // the text.
                    if (state.ScenarioReportLink != null)
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");

                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write($"Report can be found here: {state.ScenarioReportLink}");
                        writer.RenderEndTag();
                    }

                    // Closes the outer div opened at the start of the finished branch.
                    writer.RenderEndTag();
                }
                else if (state.DryRunCompletionTime != DateTime.MinValue)
                {
                    // Reached when the job is not running, not paused and not finished but a dry
                    // run has completed; the markup matches the final else branch.
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    // The <b> tags render as bold because Write does not encode its text.
                    writer.Write("Click <b>Start</b> to move the source files to the M-Files vault.");
                    writer.RenderEndTag();
                    writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.Write("Warning: You can't undo the process. If you stop it, it can be manually restarted to continue processing.");
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                }
                else
                {
                    // No dry run has finished; the same Start prompt and warning are shown as in
                    // the branch above.
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.Write("Click <b>Start</b> to move the source files to the M-Files vault.");
                    writer.RenderEndTag();
                    writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.Write("Warning: You can't undo the process. If you stop it, it can be manually restarted to continue processing.");
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                }

                // Written while the outer div is still open, so the monitoring box renders inside
                // the panel below the status block.
                if (instanceModel.IsMonitoring)
                {
                    GenerateMonitorContent(writer, instanceModel);
                }

                writer.RenderEndTag(); // main div
            }

            // Attaches the finished markup as custom content; the StringWriter still returns its
            // text after the HtmlTextWriter has been disposed.
            panel.InnerContent = new DashboardCustomContent(sw.ToString());
            return panel;
        }

        /// <summary>
        /// Builds the bullet lines of the finished view from the model's totals. Each counter adds
        /// nothing at zero, a singular sentence at one and a numbered plural above one, so a
        /// migration with nothing to report returns an empty list.
        /// </summary>
        internal static List<string> GenerateMigrationResultContent(MigrationInstanceModel instanceModel)
        {
            List<string> contentData = new List<string>();
            // Direct cast; a model whose Configuration is of another type throws
            // InvalidCastException here.
            var smartConfig = ((SmartMigrationMultiConfiguration)instanceModel.Configuration);

            var migrationCount = instanceModel.MigratedManagedFileCount();
            if (migrationCount == 1)
            {
                contentData.Add("• 1 managed object migrated");
            }
            else if (migrationCount > 1)
            {
                contentData.Add($"• {migrationCount} managed objects migrated");
            }

            var promotedCount = instanceModel.MigratedUnmanagedFileCount();
            // The empty string marks that no promoted line is pending; the suffix and Add below
            // run only once a count has set it.
            string unmanagedContentData = "";
            if (promotedCount == 1)
            {
                unmanagedContentData = "• 1 object migrated and promoted";
            }
            else if (promotedCount > 1)
            {
                unmanagedContentData = $"• {promotedCount} objects migrated and promoted";
            }
            if (unmanagedContentData != "")
            {
                if (smartConfig.RequiredVaultApps.Count > 0)
                {
                    // Example: 3 promoted objects with two required vault apps gives "• 3 objects
                    // migrated and promoted with configured intelligence services".
                    unmanagedContentData = unmanagedContentData + $" with configured intelligence services";
                }

                contentData.Add(unmanagedContentData);
            }

            // Duplicates are only relevant if we are allowed to skip them
            if (smartConfig.MigrationConfiguration.SkipDuplicates)
            {
                // With SkipDuplicates off, no duplicate line appears whatever this count would be.
                var duplicates = instanceModel.GetMigrationDuplicatesCount();
                if (duplicates == 1)
                {
                    contentData.Add("• 1 duplicate skipped as configured");
                }
                else if (duplicates > 1)
                {
                    contentData.Add($"• {duplicates} duplicates skipped as configured");
                }
            }

            // Errors are checked last, so any error line ends the list.
            var errors = instanceModel.GetErrorCount();
            if (errors == 1)
            {
                contentData.Add("• 1 error occurred (see the report)");
            }
            else if (errors > 1)
            {
                contentData.Add($"• {errors} errors occurred (see the report)");
            }

            return contentData;
        }

        /// <summary>
        /// Writes the Continuous Monitoring box into a writer whose parent element is still open.
        /// Every div it opens is closed before it returns, so the caller's nesting is left as it
        /// was.
        /// </summary>
        internal static void GenerateMonitorContent(HtmlTextWriter writer, MigrationInstanceModel instanceModel)
        {

            // The "!important;" text is passed inside the value, so it becomes part of the emitted
            // margin declaration.
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px!important;");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px!important;");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px!important;");
            writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#e1e1e1");
            // this is needed for the ui-icon
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            // Bordered box holding a header and a data section, both closed before this div ends.
            writer.RenderBeginTag(HtmlTextWriterTag.Div); // main div

            // Header part
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f6f6f6");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative"); // this is needed for the ui-icon
            writer.AddStyleAttribute("border-bottom", "1px solid #e1e1e1");
            writer.RenderBeginTag(HtmlTextWriterTag.Div); // header div

            // Add icon and header text
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "14px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "5px 0px 10px 10px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "grey");
            writer.AddStyleAttribute("float", "left");
            writer.RenderBeginTag(HtmlTextWriterTag.Div); // the left-floated header text part
            writer.Write($"Continuous Monitoring");
            writer.RenderEndTag(); // the left-floated header text part

            writer.AddStyleAttribute("clear", "both");
            // Empty div with clear: both so the header div encloses its floated title.
            writer.RenderBeginTag(HtmlTextWriterTag.Div); writer.RenderEndTag(); // clear

            writer.RenderEndTag(); // the header div

            // contents
            // Migration status
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "2px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative"); // this is needed for the ui-icon
            writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");

            // The data div takes every style queued since the header closed, including the
            // MarginBottom added just above.
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            /// Print logged text items
            var contentStrings = GenerateMonitorResultContent(instanceModel);
            // Unlike the finished view, this list is never empty, so at least one line is always
            // written.
            for (int i = 0; i < contentStrings.Count; i++)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.Write($"{contentStrings[i]}");
                writer.RenderEndTag();
            }

            writer.RenderEndTag(); // data div
            writer.RenderEndTag(); // main div
        }

        /// <summary>
        /// Builds the monitoring bullets the same way as GenerateMigrationResultContent but from
        /// the monitored counters, with "unmanaged" in the promoted wording and a placeholder line
        /// when nothing applies.
        /// </summary>
        internal static List<string> GenerateMonitorResultContent(MigrationInstanceModel instanceModel)
        {
            List<string> contentData = new List<string>();
            // Same cast as in the finished view; a Configuration of another type throws here.
            var smartConfig = ((SmartMigrationMultiConfiguration)instanceModel.Configuration);

            var migrationCount = instanceModel.MonitoredMigratedManagedFileCount();
            if (migrationCount == 1)
            {
                contentData.Add("• 1 managed object migrated");
            }
            else if (migrationCount > 1)
            {
                contentData.Add($"• {migrationCount} managed objects migrated");
            }

            var promotedCount = instanceModel.MonitoredMigratedUnmanagedFileCount();
            string unmanagedContentData = "";
            if (promotedCount == 1)
            {
                unmanagedContentData = "• 1 unmanaged object migrated and promoted";
            }
            else if (promotedCount > 1)
            {
                unmanagedContentData = $"• {promotedCount} unmanaged objects migrated and promoted";
            }
            if (unmanagedContentData != "")
            {
                if (smartConfig.RequiredVaultApps.Count > 0)
                {
                    unmanagedContentData = unmanagedContentData + $" with configured intelligence services";
                }

                contentData.Add(unmanagedContentData);
            }

            if (smartConfig.MigrationConfiguration.SkipDuplicates)
            {
                // Duplicates come from GetMigrationDuplicatesCount, the same call the finished
                // view uses, not from a monitored counter.
                var duplicates = instanceModel.GetMigrationDuplicatesCount();
                if (duplicates == 1)
                {
                    contentData.Add("• 1 duplicate skipped as configured");
                }
                else if (duplicates > 1)
                {
                    contentData.Add($"• {duplicates} duplicates skipped as configured");
                }
            }

            // Errors come from the monitor's own counter, separate from GetErrorCount.
            var errors = instanceModel.GetMonitorErrorCount();
            if (errors == 1)
            {
                contentData.Add("• 1 error occurred (see the report)");
            }
            else if (errors > 1)
            {
                contentData.Add($"• {errors} errors occurred (see the report)");
            }

            // Example: zero managed, zero promoted, duplicates off and zero errors leave the list
            // empty, so "Nothing to migrate yet" becomes the only line.
            if (contentData.Count == 0)
            {
                contentData.Add("Nothing to migrate yet");
            }

            return contentData;
        }
    }
}
