/*
 * Builds the dashboard's Evaluation panel, which reports on a test run of the migration and offers
 * a button to start or cancel it. CreateEvaluationPanel first derives two flags: whether the
 * configuration is complete, and whether it differs from the configuration stored with the last
 * evaluation. It combines these flags with the run state to choose a header button, a status icon
 * colour and one of four body texts. For a finished evaluation it asks
 * GenerateEvaluationResultContent for count lines built from the instance model, then adds an
 * optional report link and warnings about age or changed configuration. The markup is collected in
 * a string and handed to the panel as custom content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using SolviVio.Configuration.Domain.Dashboards;
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Appl = CyviRel.Extensibility.Applications;
using Cfg = SolviVio.Configuration;
using COMAPI = SolviVio.Common;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
namespace CyviRel.ExternalConnectors.SmartMigration.Dashboard
{
    /// <summary>
    /// Holds only static helpers and no fields, so every value comes from the arguments on each
    /// call.
    /// </summary>
    internal class SmartMigrationDashboardPanelEvaluation
    {
        /// <summary>
        /// The state, instance model and configuration are only read here, and nothing in them is
        /// changed.
        /// </summary>
        internal static DashboardPanel CreateEvaluationPanel(MigrationInstanceModel instanceModel, MigrationInstanceState state, ConfiguredInstanceData<SmartMigrationMultiConfiguration> configuration, IApplicationContext applicationContext)
        {
         
            bool configurationComplete = configuration.Configuration.ConfigurationComplete(applicationContext);
            // Starts as false when no earlier evaluation configuration exists, for example before
            // the first run, so the change warning cannot appear then.
            bool warningEvaluationChanged = state.EvaluationConfiguration != null;
            // The && short-circuits, so EvaluationConfiguration is dereferenced only when it is
            // not null. The flag ends up true only if the stored migration configuration is not
            // equivalent to the current one.
            warningEvaluationChanged = warningEvaluationChanged && !state.EvaluationConfiguration.MigrationConfiguration.IsEquivalent(configuration.Configuration.MigrationConfiguration);   

            DashboardPanel panel = new DashboardPanel();
            // create the panel and set it's contents.
            StringWriter stringWriter = new StringWriter();
            using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter))
            {

                // Start the template panel with some designed code            
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                // ROW 1
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "WhiteSmoke");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute("border-bottom", "1px solid lightgrey");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                // RunningTest is checked first, so an evaluation in progress always gets Cancel,
                // even when the configuration is incomplete.
                if (state.RunState == RunStateEnum.RunningTest)  // canceling in the middle.
                {
                    SmartMigrationDashboardGenerator.AddButton(writer, "command", "Cancel", "CancelEvaluationCommandId", HtmlTextWriterTag.A);
                }
                else if (state.RunState == RunStateEnum.Running && !state.JobComplete  // running normally
                         || state.RunState == RunStateEnum.InvalidState
                         || !configurationComplete) // or the instance can't run.
                {
                    // In these cases Start is rendered as a div with empty class and command id,
                    // so no evaluation command is attached.
                    SmartMigrationDashboardGenerator.AddButton(writer, "", "Start", "", HtmlTextWriterTag.Div);
                }
                else
                {
                    // otherwise the evaluation can be started
                    SmartMigrationDashboardGenerator.AddButton(writer, "command", "Start", "EvaluateNowCommandId", HtmlTextWriterTag.A);
                }

                writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "5px 0px 10px 10px"); // border-box
                writer.AddStyleAttribute("float", "left");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                string iconClass = "ui-icon ";

                // The colours are tested in priority order (grey, blue, yellow, green) and the
                // first match wins. If none matches, the class stays "ui-icon " with no colour.
                if (!configurationComplete || state.RunState == RunStateEnum.InvalidState)
                {
                    iconClass += "circle-grey";
                }
                else if ((state.RunState == RunStateEnum.Running && !state.JobComplete) || state.RunState == RunStateEnum.RunningTest)
                {
                    iconClass += "circle-blue";
                }
                else if ((state.DryRunCompletionTime != DateTime.MinValue && DateTime.Now - state.DryRunCompletionTime > TimeSpan.FromHours(SmartMigrationMultiService.EvaluationIsOldHours)) | warningEvaluationChanged)  
                {
                    iconClass += "circle-yellow";
                }
                else if ((state.RunState == RunStateEnum.Idle || (state.RunState == RunStateEnum.Running && state.JobComplete)))
                {
                    iconClass += "circle-green";
                }

                writer.AddStyleAttribute("line-height", "24px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "4px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, iconClass);
                writer.AddStyleAttribute("float", "left");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.RenderEndTag();
                // Title text written after the icon span, inside the floated div.
                writer.Write("Evaluation");

                writer.RenderEndTag();
                // The clearing div makes the header row enclose the floated button and title.
                writer.AddStyleAttribute("clear", "both");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.RenderEndTag();

                writer.RenderEndTag();



                // Writing box contents
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "2px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                // Body box whose content depends on the run state.
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                // The body branches are tested in order. An idle instance that has never been
                // evaluated gets instructions, a running test gets progress, a finished test gets
                // results, and anything else gets the skipped message.
                if (state.RunState == RunStateEnum.Idle && state.DryRunCompletionTime == DateTime.MinValue)
                {
                    writer.Write("Click Start to create a preliminary evaluation of the source files. The process doesn't migrate or remove any files.");
                }
                else if (state.RunState == RunStateEnum.RunningTest)
                {
                    // A random number from 1 to 9,999,999 in the query string gives the loading
                    // image a different URL on each render.
                    writer.AddAttribute("style", "background: url('img/loading.gif?rnd=" + new Random().Next(1, 10000000) + "') no-repeat center; margin: auto; width: 50%; height: 100px; text-align: center;");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    string fileCount = "Creating the evaluation";
                    // Example: 42 objects so far gives "Creating the evaluation (42 found so
                    // far)", and 0 gives "Creating the evaluation...".
                    if (instanceModel.GetObjectCount() > 0)
                    {
                        fileCount = fileCount + " (" + instanceModel.GetObjectCount() + " found so far)";
                    }
                    else
                    {
                        fileCount = fileCount + "...";
                    }

                    writer.Write(fileCount);
                    writer.RenderEndTag();

                }
                else if (instanceModel.IsFinished(isTest: true))
                {
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    // This Write overload formats the string, filling {0} with the completion time
                    // in the current culture's format.
                    writer.Write("Evaluation completed: {0}", state.DryRunCompletionTime.ToString());
                    writer.RenderEndTag();

                    // May be empty, in which case only the completion line and any notices below
                    // appear.
                    var content = GenerateEvaluationResultContent(instanceModel);

                    for (int i = 0; i < content.Count; i++)
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write(content[i]);
                        writer.RenderEndTag();
                    }

                    // The link is added only when it is set, and it is written as part of the text
                    // line.
                    if (state.EvaluationReportLink != null)
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.MarginBottom, "12px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write("Report can be found here: " + state.EvaluationReportLink);
                        writer.RenderEndTag();
                    }

                    // Uses the same local-time comparison against EvaluationIsOldHours as the
                    // yellow icon.
                    if (DateTime.Now - state.DryRunCompletionTime > TimeSpan.FromHours(SmartMigrationMultiService.EvaluationIsOldHours))
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write("Warning: This evaluation was created more than 24 hours ago. Please create a new one to make sure that it's accurate.", SmartMigrationMultiService.EvaluationIsOldHours);
                        writer.RenderEndTag();
                    }

                    // Uses the flag computed at the start of the method. It can appear together
                    // with the age warning.
                    if(warningEvaluationChanged)
                    {                        
                        writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "6px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "700");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        writer.Write("Warning: The configuration has been changed after the last evaluation. Please create a new evaluation.");
                        writer.RenderEndTag();
                    }

                }
                else
                {
                    // Covers every remaining state, for example one that is neither idle nor
                    // testing while the instance model has not finished a test run.
                    writer.Write("The evaluation was skipped.");
                }

                writer.RenderEndTag();

                writer.RenderEndTag();

            }
            // The markup string becomes the panel content in one piece.
            panel.InnerContent = new DashboardCustomContent(stringWriter.ToString());
            return panel;
        }
        
        /// <summary>
        /// Creates a collection of texts to present the finished evaluation
        /// </summary>
        /// <param name="instanceModel">Instance model</param>
        /// <returns>A collection of texts to present the finished evaluation</returns>
        internal static List<string> GenerateEvaluationResultContent(MigrationInstanceModel instanceModel)
        {
            // Builds up to three lines. A count of 0 or less adds nothing, 1 uses the singular and
            // larger counts use the plural. Example: managed 1, unmanaged 0 and duplicates 7 give
            // "• 1 managed object" and "• 7 duplicates".
            List<string> content = new List<string>();

            int managedCount = instanceModel.ManagedFileCount();
            if (managedCount == 1)
            {
                content.Add("• 1 managed object");
            }
            else if (managedCount > 1)
            {
                content.Add("• " + managedCount.ToString() + " managed objects");
            }
           

            int unmanagedCount = instanceModel.UnmanagedFileCount();
            if (unmanagedCount == 1)
            {
                content.Add("• 1 unmanaged object");
            }
            else if (unmanagedCount > 1)
            {
                content.Add("• " + unmanagedCount.ToString() + " unmanaged objects");
            }
            

            // Duplicates are counted separately from the managed and unmanaged totals above.
            int duplicates = instanceModel.GetDuplicatesCount();
            if (duplicates == 1)
            {
                content.Add("• 1 duplicate");
            }
            else if (duplicates > 1)
            {
                content.Add("• " + duplicates.ToString() + " duplicates");
            }


            return content;
        }
    }
}
