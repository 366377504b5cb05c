/*
 * Builds the HTML status dashboards for the classifier training service: a summary dashboard with
 * one panel per configured instance, and a per-instance dashboard that stacks warnings, a
 * description, a header, a status panel and a log panel. Each panel is written as markup through
 * an HtmlTextWriter into a StringWriter, and the text is then wrapped as custom dashboard content.
 * One effective status, worked out from the reported status code, the error and warning texts and
 * the interrupted-training flag, decides the icons, the titles and whether the detail sections
 * appear. Style attributes only apply to the next begin tag, and elements must close in reverse
 * order of opening. AddOverallStatusTable leaves its table open for the caller to close, so the
 * order of calls matters.
 */
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration.Domain.Dashboards;
using CyviRel.ServerBackends.ClassifierClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyviRel.Extensibility.Framework.Applications;
using System.IO;
using System.Web.UI;
using SolviVio.Configuration.Domain;
using System.Xml.Serialization;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.SmartClassifier.PageRender.Models;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
    /// <summary>
    /// Holds only static helpers and no state, so every call builds its dashboard content again
    /// from the data passed in.
    /// </summary>
    class ClassifierIndexerDashboardGenerator
    {
        /// <summary>
        /// Builds the overview dashboard in a fixed order: the optional framework warning, then the
        /// "Instances" list header with its add command, then one bordered panel per dictionary
        /// entry. The panels follow the dictionary's enumeration order, and an empty dictionary
        /// gives a dashboard with only the header and any warning.
        /// </summary>
        internal static StatusDashboard CreateSummaryDashboard(
            Application classifierApplication,
            IOperationContext operationContext,
            IDictionary<ConfiguredInstanceData<ClassifierMultiIndexerConfiguration>, IDashboardDataProvider> componentsByConfiguredInstanceData,
            Guid applicationGuid,
            Guid serviceGuid)
        {
            var result =
                new StatusDashboard();

            // The framework warning is added first so that it sits above every instance panel.
            AddDotNetFrameworkWarningIfNecessary(
                classifierApplication,
                result.Contents);

            result.Contents.Add(CreateSummaryHeader());

            // Each key carries the instance's configuration and id. Each value supplies the live
            // DashboardData that decides the status icon and whether the detail table is shown.
            foreach (var componentPair in componentsByConfiguredInstanceData)
            {
                result.Contents.Add(CreateInstanceListing(
                    componentPair.Key,
                    componentPair.Value,
                    applicationGuid,
                    serviceGuid));
            }
            
            return result;
        }

        internal static string GetDomainId(
            Guid applicationGuid,
            Guid serviceGuid,
            string instanceId)
        {
            // Joins the three GUIDs in "N" format, which is 32 hex digits with no hyphens or
            // braces, using dots. The result is always 32+1+32+1+32 = 98 characters. Because
            // instanceId is parsed first, hyphenated and braced forms of the same GUID give the
            // same id. A string that is not a GUID makes Guid.Parse throw, so the listing fails
            // for that instance.
            return String.Concat(
                applicationGuid.ToString("N"),
                ".",
                serviceGuid.ToString("N"),
                ".",
                Guid.Parse(instanceId).ToString("N"));
        }

        /// <summary>
        /// Renders one instance as a bordered div. A grey title row holds the status icon, the
        /// instance name as a link that selects the instance's node, and a right-floated remove
        /// link. For statuses other than Error and Disabled it adds a padded body holding the
        /// overall status table and, when no training is running, the list of trained classes and a
        /// footnote.
        /// </summary>
        private static IDashboardContent CreateInstanceListing(
            ConfiguredInstanceData<ClassifierMultiIndexerConfiguration> instanceData,
            IDashboardDataProvider component,
            Guid applicationGuid,
            Guid serviceGuid)
        {
            var listing = new DashboardPanel();
            // The StringWriter collects all the markup. Its text is only read after the using
            // block has disposed the HtmlTextWriter, so every tag must be closed by then.
            var codeStringBuilder = new StringWriter();
            using (var htmlWriter = new HtmlTextWriter(codeStringBuilder))
            {
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                // Opens the outer bordered div, which the last RenderEndTag at the end of the
                // using block closes.
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                htmlWriter.AddStyleAttribute(
                    "line-height",
                    "22px");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

                // Computed once here and used later by the switch. Error or Disabled suppresses
                // the whole body, leaving only the title row.
                var component_statusCode = GetEffectiveStatusCode(component.DashboardData);

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, GetStatusPanelIconClassName(component.DashboardData));
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                htmlWriter.RenderEndTag();
                
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "16px");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "command");
                // The link carries no href. The data-selecttreenode value is the 98-character
                // dotted id from GetDomainId, which ties this panel to the instance's node.
                htmlWriter.AddAttribute(
                    "data-selecttreenode",
                    GetDomainId(
                        applicationGuid,
                        serviceGuid,
                        instanceData.InstanceId));
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.A);
                // The display name is HTML-encoded, so markup characters in a configured name show
                // as text.
                htmlWriter.WriteEncodedText(instanceData.Configuration.DisplayName);
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();
                
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Top, "-2px");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "right");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                htmlWriter.AddStyleAttribute("float", "right");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "command");
                // The command name ends with the instance GUID in "N" form. For example, the GUID
                // 12345678-90ab-cdef-1234-567890abcdef gives
                // "RemoveConfiguration_1234567890abcdef1234567890abcdef".
                htmlWriter.AddAttribute("data-command", string.Concat("RemoveConfiguration_", Guid.Parse(instanceData.InstanceId).ToString("N")));
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "12px");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.A);
                htmlWriter.Write("Remove this instance...");
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();
                
                // Closes the grey title div opened before the icon span. The two spans just before
                // it were closed by the paired RenderEndTag calls above.
                htmlWriter.RenderEndTag();

                // Error and Disabled break out with only the title row written. Every other
                // status, including Warning, falls to default and renders the body.
                switch (component_statusCode)
                {
                    case DomainStatus.Error:
                    case DomainStatus.Disabled:
                        break;

                    default:
                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "16px");
                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);


                        // AddOverallStatusTable leaves its table and tbody open. The "Training
                        // completed for" row below is added inside that same tbody, and both
                        // elements are closed further down.
                        AddOverallStatusTable(htmlWriter, component);

                        // The completed-classes row is only meaningful once no training run is
                        // active. While CurrentTrainStart has a value, the table shows the
                        // in-progress row instead.
                        if (!component.DashboardData.CurrentTrainStart.HasValue)
                        {
                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);

                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);

                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                            htmlWriter.Write("Training completed for:");
                            htmlWriter.RenderEndTag();

                            htmlWriter.RenderEndTag();

                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                            // Splits the semicolon-separated exclusion list and drops empty
                            // pieces. For example, "Invoice;;Memo;" becomes ["Invoice", "Memo"].
                            var excludedClasses = instanceData.Configuration.ClassesToBeExcluded.Split(';').Where(x => x.Length > 0).ToList();
                            // Comparing the nullable count with 0 yields false when ModelStatus or
                            // Classes is null, so a missing model falls back to an empty list just
                            // as an empty one does. Otherwise junk classes and excluded labels are
                            // dropped and the rest are sorted by label.
                            var okClasses = component.DashboardData.ModelStatus?.Classes?.Count > 0 ? component.DashboardData.ModelStatus?.Classes?
                                                                                                     .Where(classStatus => !classStatus.IsJunk && !excludedClasses.Contains(classStatus.ClassLabel))
                                                                                                     .OrderBy(classStatus => classStatus.ClassLabel)
                                                                                                     .ToList() : new List<ClassStatus>();
                            // The "None" text only depends on okClasses being empty. If every
                            // remaining label is skipped by the check below, the cell is left
                            // blank.
                            if (okClasses.Count > 0)
                            {

                                foreach (var classStatus in okClasses)
                                {
                                    // Besides the IsJunk flag, the junk-drawer label and labels
                                    // that ClassificationLabelSerializer reports as serialized are
                                    // never shown.
                                    if (classStatus.ClassLabel != ClassificationLabelSerializer.JUNKDRAWER_CLASS_LABEL && !ClassificationLabelSerializer.IsSerialized(classStatus.ClassLabel))
                                    {
                                        htmlWriter.WriteEncodedText(classStatus.ClassLabel);
                                        htmlWriter.WriteBreak();
                                    }

                                }
                            }
                            else
                            {
                                htmlWriter.Write("None");
                            }
                            htmlWriter.RenderEndTag();
                            htmlWriter.RenderEndTag();
                        }
                        // These two end tags close the tbody and the table that
                        // AddOverallStatusTable left open. They must come before the footnote div
                        // so that the footnote sits outside the table.
                        htmlWriter.RenderEndTag();
                        htmlWriter.RenderEndTag();

                        // The footnote explains the asterisk on "Next training*". That row is only
                        // written when no training is running, so the footnote uses the same
                        // condition.
                        if (!component.DashboardData.CurrentTrainStart.HasValue)
                        {
                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 0px 16px 0px");
                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "small");
                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                            htmlWriter.Write("* The training is not carried out if no changes are detected.");
                            htmlWriter.RenderEndTag();
                        }

                        // Closes the padded body div opened at the start of the default branch.
                        htmlWriter.RenderEndTag();
                        break;
                    
                }
                
                // Closes the outer bordered div in both branches of the switch.
                htmlWriter.RenderEndTag();
            }

            // The text is read after the writer has been disposed. By then every begin tag has
            // been matched, so the markup is complete.
            listing.InnerContent = new DashboardCustomContent(codeStringBuilder.ToString());
            
            return listing;
        }

        /// <summary>
        /// Returns a list block titled "Instances" whose single command starts the
        /// "AddConfiguration" flow. It comes before the instance panels in the summary dashboard.
        /// </summary>
        internal static DashboardList CreateSummaryHeader()
        {
            return new DashboardList
            {
                Title = "Instances",
                Commands =
                {
                    DashboardHelper.CreateDomainCommand("Add a new instance...", "AddConfiguration")
                }
            };
        }

        /// <summary>
        /// Builds the dashboard for one instance. It refreshes every 10 seconds through the
        /// service's refresh command, and the panels follow in this order: framework warning, one
        /// status warning, description, instance header, status panel, log panel.
        /// </summary>
        internal static StatusDashboard CreateInstanceDashboard(
            Application classifierApplication,
            IDashboardDataProvider component,
            IApplicationContext applicationContext,
            IOperationContext operationContext,
            ConfiguredInstanceData<ClassifierMultiIndexerConfiguration> instanceData)
        {
            var dashboard =
                new StatusDashboard
                {
                    RefreshInterval = 10,
                    UpdateCommand = ClassifierMultiIndexerService.RefreshDashboardAndCommandsId,
                };

            AddDotNetFrameworkWarningIfNecessary(
                classifierApplication,
                dashboard.Contents);

            // Only one message is shown, with error taking precedence over warning and warning
            // over an interrupted training. This is the same order GetEffectiveStatusCode uses to
            // pick Error before Warning.
            var warningMessage = string.Empty;
            if (!string.IsNullOrWhiteSpace(component.DashboardData.ErrorMessage))
            {
                // The service has stopped due to an error.
                warningMessage = component.DashboardData.ErrorMessage;
            }
            else if (!string.IsNullOrWhiteSpace(component.DashboardData.WarningMessage))
            {
                // There's a warning message from the last run.
                warningMessage = component.DashboardData.WarningMessage;
            }
            else if (component.DashboardData.TrainingInterrupted)
            {
                // The service was restarted in the middle of training.
                warningMessage = "The last training attempt was interrupted any may not have been successful.";
            }
            // With no error, no warning and no interruption the message stays empty and no warning
            // panel is added.
            if (!string.IsNullOrWhiteSpace(warningMessage))
            {
                dashboard.Contents.Add(
                    IntelligenceServiceDashboardGenerator.CreateWarningPanel(warningMessage));
            }

            // The description panel formats a number using the vault session's client culture. An
            // unknown culture name there would make this call throw.
            dashboard.Contents.Add(
                CreateDescriptionPanel(operationContext));

            dashboard.Contents.Add(
                CreateInstanceHeader(instanceData));

            dashboard.Contents.Add(
                CreateStatusPanelEnhanced(operationContext.TransactionVault, component, instanceData));

            


            // The cast yields null when the component is not a TrainingComponent, and
            // CreateLogPanel then renders an empty log list rather than failing.
            dashboard.Contents.Add(
                CreateLogPanel(component as TrainingComponent));




            dashboard.RefreshInterval = 10;

            return dashboard;
        }

        /// <summary>
        /// Renders the recent log entries kept by the instance's dashboard log target. Any break in
        /// the chain (no component, no configuration, no log config or no dashboard target) gives
        /// an empty list.
        /// </summary>
        internal static DashboardPanel CreateLogPanel(TrainingComponent component)
        {

            var panel = new DashboardPanel();
            // The NLog target is only used when it is a FilteredMemoryTarget. Any other target
            // type makes the as-cast yield null, so no entries are read.
            var innerTarget = component?.Configuration?.LogConfig?.DashboardTargetConfiguration?.AsNLogTarget() as AIVaultAppFramework.Logging.FilteredMemoryTarget;

            // The markup comes from the shared page renderer, not from an HtmlTextWriter, and is
            // wrapped unchanged as custom content.
            var innerContent = CyviRel.SmartClassifier.PageRender.DashboardRender.RenderLogPanel(new LogPanelModel() { Logs = innerTarget?.GetDashboardLogs() ?? new List<LogEntry>() });



            panel.InnerContent = new DashboardCustomContent(innerContent);
            return panel;
        }

        /// <summary>
        /// Renders two plain lines, the instance display name and its raw instance id. Both are
        /// HTML-encoded, and unlike GetDomainId the id is not parsed or reformatted.
        /// </summary>
        internal static DashboardPanel CreateInstanceHeader(ConfiguredInstanceData<ClassifierMultiIndexerConfiguration> instanceData)
        {
            var instancePanel = new DashboardPanel();

            var codeStringBuilder = new StringWriter();
            using (var htmlWriter = new HtmlTextWriter(codeStringBuilder))
            {


                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "500");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Color, "#130e08");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                // The prefix and the name are encoded together, so characters such as < or & in
                // the display name show literally.
                htmlWriter.WriteEncodedText("Instance: " + instanceData.Configuration.DisplayName);
                htmlWriter.RenderEndTag();

                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                htmlWriter.WriteEncodedText("ID: " + instanceData.InstanceId);
                htmlWriter.RenderEndTag();



            }

            instancePanel.InnerContent = new DashboardCustomContent(codeStringBuilder.ToString());
            return instancePanel;
        }


        /// <summary>
        /// Renders the main status panel for one instance. A grey title row shows the icon, the
        /// Enabled, Disabled or Error title and an optional "Start now" link. For statuses other
        /// than Error and Disabled, a body follows with the overall status table, the footnote, and
        /// either a per-class training table or a message explaining why there is none.
        /// </summary>
        private static DashboardPanel CreateStatusPanelEnhanced(MFilesAPI.Vault vault, IDashboardDataProvider component, ConfiguredInstanceData<ClassifierMultiIndexerConfiguration> instanceData)
        {
            var statusPanel = new DashboardPanel();

            var codeStringBuilder = new StringWriter();
            using (var htmlWriter = new HtmlTextWriter(codeStringBuilder))
            {
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "16px 20px 16px 20px");

                htmlWriter.AddStyleAttribute(
                    "line-height",
                    "16px");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

                // The icon class is worked out from the same effective status as the title, so a
                // Warning status shows the warning icon even though the title reads "Enabled".
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, GetStatusPanelIconClassName(component.DashboardData));
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                htmlWriter.RenderEndTag();

                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "16px");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                htmlWriter.WriteEncodedText(GetStatusPanelTitle(component.DashboardData));
                htmlWriter.RenderEndTag();

                

                // Computed before the start link so that one value drives both the link condition
                // and the switch below.
                var component_statusCode = GetEffectiveStatusCode(component.DashboardData);

                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Top, "-2px");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "right");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                htmlWriter.AddStyleAttribute("float", "right");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);

                // "Start now" needs all of these: the configuration is enabled, the effective
                // status is Enabled or Warning, CurrentTrainStart is unset and TrainingInProgress
                // is false. If any one fails, the right-floated span stays empty.
                if (instanceData.Configuration.Enabled)
                {
                    if (component_statusCode == DomainStatus.Enabled || component_statusCode == DomainStatus.Warning)
                    {
                        if (!component.DashboardData.CurrentTrainStart.HasValue && !component.DashboardData.TrainingInProgress)
                        {
                            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "command");
                            htmlWriter.AddAttribute("data-command", TrainingComponent.TrainNowCommandId);


                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.A);
                            // The empty span inside the link is shifted down 3px by relative
                            // positioning and has no class or text of its own.
                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Top, "3px");
                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                            htmlWriter.RenderEndTag();
                            htmlWriter.Write("Start now");
                            htmlWriter.RenderEndTag();
                        }

                    }
                }



                // Closes the right-floated span, which is opened whether or not the link was
                // written.
                htmlWriter.RenderEndTag();

                // Closes the grey title div. For Error and Disabled, only the outer div remains to
                // be closed.
                htmlWriter.RenderEndTag();

                // Error and Disabled render no body. Every other status builds the class table
                // from the exclusion list and the model's class statuses.
                switch (component_statusCode)
                {
                    case DomainStatus.Error:
                    case DomainStatus.Disabled:
                        break;

                    default:

                        // Get the list of classes that we shouldn't train.
                        var classesToExclude = instanceData.Configuration.ClassesToBeExcluded.Split(';').Where(x => x.Length > 0).ToList();

                        // Create the class ready with 'bad' ones zeroed out
                        var dashboardClassStatuses = classesToExclude.Select(x => new DashboardClassStatus(x, 0.0, DashboardClassStatus.ClassStatus.Excluded)).ToList();

                        // Update to training status
                        if (component.DashboardData.ModelStatus?.Classes?.Count > 0)
                        {
                            // Model classes are added after the excluded placeholders, so a label
                            // that is both excluded and trained appears twice in the list. The
                            // bool argument passes whether no training run is currently active.
                            component.DashboardData.ModelStatus?.Classes?.ForEach(x => dashboardClassStatuses.Add(new DashboardClassStatus(x.ClassLabel, x.FMeasure, !component.DashboardData.CurrentTrainStart.HasValue, x.IsJunk)));
                        }
                        // Sorting by label merges the excluded placeholders and the trained
                        // classes into one alphabetical order.
                        dashboardClassStatuses = dashboardClassStatuses.OrderBy(x => x.Label).ToList();


                        // The padded div holds the overall table, the footnote and the class table
                        // or message. It is closed by the RenderEndTag just before the break.
                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "16px");
                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

                        AddOverallStatusTable(htmlWriter, component);

                        // These two end tags close the tbody and the table that
                        // AddOverallStatusTable left open. Unlike the summary listing, no extra
                        // row is added here.
                        htmlWriter.RenderEndTag();

                        htmlWriter.RenderEndTag();


                        if (!component.DashboardData.CurrentTrainStart.HasValue)
                        {
                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 0px 16px 0px");
                            htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "small");
                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                            htmlWriter.Write("* The training is not carried out if no changes are detected.");
                            htmlWriter.RenderEndTag();
                        }


                        // Counts every non-excluded entry, which includes junk classes and trained
                        // classes that are also on the exclusion list, even though some of them
                        // are later hidden from the rows.
                        var validClasses = dashboardClassStatuses.Where(s => s.Status != DashboardClassStatus.ClassStatus.Excluded).Count();



                        // Per-class details only appear between training runs, and only once
                        // something has been trained or a model status exists. Otherwise the body
                        // ends after the overall table and footnote.
                        if (!component.DashboardData.CurrentTrainStart.HasValue && (component.DashboardData.LastTrained.HasValue || (component.DashboardData.ModelStatus != null)))
                        {
                            // When the model reported at least one class, a table is rendered.
                            // Otherwise the else branch explains why training produced nothing.
                            if (validClasses > 0)
                            {
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px 0px 0px 0px");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
                                htmlWriter.AddStyleAttribute("table-layout", "fixed");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "16px");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "14px");

                                // The fixed table layout makes the browser keep the 30%, 16px and
                                // remaining widths set on the header cells, instead of sizing
                                // columns to long labels.
                                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Table);



                                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);

                                htmlWriter.AddStyleAttribute("min-width", "30%");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Width, "30%");
                                htmlWriter.AddStyleAttribute("max-width", "30%");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "5px");
                                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Th);
                                htmlWriter.Write("Class");
                                htmlWriter.RenderEndTag();

                                // This narrow column only ever holds the 16px warning icon.
                                htmlWriter.AddStyleAttribute("width", "16px");
                                htmlWriter.AddStyleAttribute("min-width", "16px");
                                htmlWriter.AddStyleAttribute("max-width", "16px");
                                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Th);
                                htmlWriter.RenderEndTag();

                                htmlWriter.AddStyleAttribute("min-width", "40%");
                                htmlWriter.AddStyleAttribute("max-width", "40%");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Th);
                                htmlWriter.Write("Training Status");
                                htmlWriter.RenderEndTag();

                                htmlWriter.RenderEndTag();


                                // Show valid classes first
                                foreach (var dashboardClassStatus in dashboardClassStatuses.Where(x => x.Status == DashboardClassStatus.ClassStatus.Excluded || !classesToExclude.Contains(x.Label)))
                                {
                                    // The enclosing loop keeps every Excluded placeholder and
                                    // drops trained entries whose label is on the exclusion list,
                                    // so each excluded label shows once, as excluded. The
                                    // junk-drawer label and serialized labels are skipped here as
                                    // well.
                                    if (dashboardClassStatus.Label != ClassificationLabelSerializer.JUNKDRAWER_CLASS_LABEL
                                        && !ClassificationLabelSerializer.IsSerialized(dashboardClassStatus.Label))
                                    {
                                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);


                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                                        htmlWriter.WriteEncodedText(dashboardClassStatus.Label);
                                        htmlWriter.RenderEndTag();
                                        htmlWriter.RenderEndTag(); // Td

                                        htmlWriter.AddStyleAttribute("width", "16px");
                                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                                        // The warning icon appears for a failed class or for an
                                        // F-measure at or below ModerateThreshold. Excluded
                                        // placeholders carry an F-measure of 0.0, so they also get
                                        // the icon whenever the threshold is zero or more.
                                        if (dashboardClassStatus.Status == DashboardClassStatus.ClassStatus.Failed || dashboardClassStatus.FMeasure <= DashboardClassStatus.ModerateThreshold)
                                        {
                                            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ui-icon ui-icon-medium ui-icon-warning-alt");
                                            htmlWriter.AddStyleAttribute("background-size", "16px 16px");
                                            htmlWriter.AddStyleAttribute("width", "16px");
                                            htmlWriter.AddStyleAttribute("height", "16px");
                                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                                            htmlWriter.RenderEndTag();
                                        }
                                        htmlWriter.RenderEndTag(); // Td

                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                                        htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                                        // The status wording comes from
                                        // ClassifierIndexerDashboardUtil and is encoded before it
                                        // is written.
                                        htmlWriter.WriteEncodedText(ClassifierIndexerDashboardUtil.GetStatusText(dashboardClassStatus));

                                        if (dashboardClassStatus.ShouldCreateDetailsLink)
                                        {
                                            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "command");
                                            // The command id joins the details command with the
                                            // class label using a hyphen, so the handler receives
                                            // the raw label after the first part. The label is
                                            // written into an attribute value, not as encoded
                                            // text.
                                            htmlWriter.AddAttribute("data-command", TrainingComponent.ShowDetailsCommandId + "-" + dashboardClassStatus.Label);
                                            htmlWriter.RenderBeginTag(HtmlTextWriterTag.A);
                                            htmlWriter.Write(" Details");
                                            htmlWriter.RenderEndTag();

                                        }
                                        htmlWriter.RenderEndTag(); // Td

                                        htmlWriter.RenderEndTag(); // Tr
                                    }



                                }

                                htmlWriter.RenderEndTag(); // Table
                            }
                            else
                            {
                                // This branch runs when no non-excluded class came back from the
                                // model, even though training has finished or a model status
                                // exists.
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px 0px 0px 0px");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "16px");
                                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "14px");
                                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

                                // NotEnoughClasses includes the configured per-class document
                                // minimum in the message. Failed points to the diagnostic log. Any
                                // other local status, including a missing ModelStatus, is reported
                                // as not meeting the accuracy threshold.
                                if (component.DashboardData.ModelStatus?.LocalStatus == LocalStatusType.NotEnoughClasses)
                                {
                                    htmlWriter.Write($"M-Files Smart Classifier was not able to train for any classes. Ensure that there are at least two classes with a minimum of ");
                                    htmlWriter.WriteEncodedText(component.DashboardData.MinimumDocumentsPerClass.ToString());
                                    htmlWriter.Write($" documents in each class. Only documents that contain text can be used for training/classification.");
                                }
                                else if (component.DashboardData.ModelStatus?.LocalStatus == LocalStatusType.Failed)
                                {
                                    htmlWriter.Write($"Training failed, see the Diagnostic Log Messages.");
                                }
                                else
                                {
                                    htmlWriter.Write($"The classification model did not meet the minimum accuracy threshold.");
                                }                             


                                htmlWriter.RenderEndTag();
                            }
                        }

                        // Closes the padded body div opened at the start of the default branch.
                        htmlWriter.RenderEndTag();
                        break;

                }

                // Closes the outer bordered div that wraps the whole panel.
                htmlWriter.RenderEndTag();

            }

            // All tags are balanced by this point, so the captured markup forms one complete div
            // tree.
            statusPanel.InnerContent = new DashboardCustomContent(codeStringBuilder.ToString());

            return statusPanel;
        }

        /// <summary>
        /// Writes a small table and tbody with up to three rows: an in-progress row (start time and
        /// elapsed time), the previous-training row (time and duration), and the next-training row
        /// when no run is active. The table and tbody are left open, so each caller must call
        /// RenderEndTag twice, optionally after adding rows of its own.
        /// </summary>
        private static void AddOverallStatusTable(HtmlTextWriter writer, IDashboardDataProvider component)
        {
            // The style applies only to the table begin tag that follows, not to the rows.
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "small");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);

            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            // A run counts as in progress when this service has set CurrentTrainStart, or when the
            // model status reports a TrainingStarted time.
            if (component.DashboardData.CurrentTrainStart.HasValue || component.DashboardData.ModelStatus?.TrainingStarted != null)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);

                writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.Write("Training in progress. Started:");
                writer.RenderEndTag();

                writer.RenderEndTag();

                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                // CurrentTrainStart is shown and measured as it is. The model's TrainingStarted
                // value is converted with ToLocalTime first, so both cases end up as local time,
                // which is what DateTime.Now is compared against.
                if (component.DashboardData.CurrentTrainStart.HasValue)
                {
                    writer.WriteEncodedText(component.DashboardData.CurrentTrainStart.ToString());
                }
                else
                {
                     // This branch is only reached when TrainingStarted is not null, so reading
                     // .Value cannot fail here.
                     writer.WriteEncodedText(component.DashboardData.ModelStatus.TrainingStarted.Value.ToLocalTime().ToString());
                }
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                if (component.DashboardData.CurrentTrainStart.HasValue)
                {
                    writer.WriteEncodedText(GetCurrentTrainingElapsedTimeText(component.DashboardData.CurrentTrainStart.Value));
                }
                else
                {
                    
                    writer.WriteEncodedText(GetCurrentTrainingElapsedTimeText(component.DashboardData.ModelStatus.TrainingStarted.Value.ToLocalTime()));
                }
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderEndTag();
                // Closes the in-progress row and opens the next one, so the previous-training
                // cells below go into a fresh row. Without the in-progress row they go into the
                // row opened before the if.
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            }

            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write("Previous training:");
            writer.RenderEndTag();

            writer.RenderEndTag();

            // A never-trained instance shows "Never", and its duration cell is left empty.
            var lastTrained = component.DashboardData.LastTrained.HasValue
                ? component.DashboardData.LastTrained.ToString()
                : "Never";
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.WriteEncodedText(lastTrained);
            writer.RenderEndTag();

            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // The duration needs both values, and GetDurationText reads LastTrainedDuration.Value
            // without checking it, so this check is its precondition.
            if ((component.DashboardData.LastTrainedDuration.HasValue) && (component.DashboardData.LastTrained.HasValue))
            {
                writer.WriteEncodedText(GetDurationText(component.DashboardData));
            }
            writer.RenderEndTag();

            writer.RenderEndTag();

            // This row is always opened and closed, so while a training run is active an empty row
            // is written.
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            if (!component.DashboardData.CurrentTrainStart.HasValue)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);

                writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.Write("Next training*:");
                writer.RenderEndTag();

                writer.RenderEndTag();

                // A never-trained instance shows the current time as the next training. Otherwise
                // the retrain interval is added to the last training time, so training at 09:00
                // with an interval of 7 days shows 09:00 seven days later.
                var nextTrainingText = !component.DashboardData.LastTrained.HasValue
                    ? DateTime.Now.ToString()
                    : component.DashboardData
                              .LastTrained.Value
                              .AddDays(component.DashboardData.RetrainIntervalInDays)
                              .ToString();
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.WriteEncodedText(nextTrainingText);
                writer.RenderEndTag();
            }
            // Closes only the last row. The tbody and the table are left for the caller.
            writer.RenderEndTag();
        }

        /// <summary>
        /// Returns the status code for this domain, given the underlying information.
        /// </summary>
        private static DomainStatus GetEffectiveStatusCode(ClassifierIndexerServiceDashboardData dashboardData)
        {
            // Only Enabled and Warning are refined. Disabled, Error and any other code are
            // returned unchanged even when messages are present, so a Disabled instance with an
            // error message stays Disabled.
            var statusCode = dashboardData.StatusCode;

            // Within this branch an error message wins over everything. For example, Enabled with
            // a non-blank ErrorMessage becomes Error, and Enabled with only TrainingInterrupted
            // set becomes Warning.
            if (statusCode == DomainStatus.Enabled || statusCode == DomainStatus.Warning)
            {
                if (!string.IsNullOrWhiteSpace(dashboardData.ErrorMessage))
                {
                    return DomainStatus.Error;
                }

                if (!string.IsNullOrWhiteSpace(dashboardData.WarningMessage)
                    || dashboardData.TrainingInterrupted)
                {
                    return DomainStatus.Warning;
                }
            }

            // Enabled with no messages and no interruption stays Enabled. Warning with none of
            // them also stays Warning, because the reported code is returned.
            return statusCode;
        }

        /// <summary>
        /// Gets the title for the panel that displays the status of this document processing
        /// service instance.
        /// </summary>
        private static string GetStatusPanelTitle(ClassifierIndexerServiceDashboardData dashboardData)
        {
            // Every status other than Disabled and Error, including Warning, falls to the default
            // and is titled "Enabled".
            switch (GetEffectiveStatusCode(dashboardData))
            {
                case DomainStatus.Disabled:
                    return "Disabled";
                case DomainStatus.Error:
                    return "Error";
                default:
                    return "Enabled";
            }
        }

        /// <summary>
        /// Gets the class name for the icon shown with the status panel, indicating the current
        /// training status of classification.
        /// </summary>
        private static string GetStatusPanelIconClassName(ClassifierIndexerServiceDashboardData dashboardData)
        {
            // The trailing space in the prefix separates the base icon class from the
            // status-specific class added by DashboardHelper.
            var icon = "ui-icon ";
            var effectiveStatusCode = GetEffectiveStatusCode(dashboardData);
            icon += DashboardHelper.GetStatusIconClass(effectiveStatusCode);
            return icon;
        }

        private static string GetDurationText(ClassifierIndexerServiceDashboardData dashboardData)
        {
            // LastTrainedDuration is in milliseconds. For example, 90000 becomes a 90-second span,
            // which is humanized and wrapped as "(Completed in …)".
            TimeSpan duration = TimeSpan.FromMilliseconds(dashboardData.LastTrainedDuration.Value);
            var result = new StringBuilder("(Completed in ");
            result.Append(Utilities.GetHumanizedTimeSpan(duration));
            result.Append(")");
            return result.ToString();
        }

        private static string GetCurrentTrainingElapsedTimeText(DateTime timeStarted)
        {
            // The start time is subtracted from local DateTime.Now, so callers pass local times.
            // AddOverallStatusTable converts the model's TrainingStarted with ToLocalTime for this
            // reason.
            TimeSpan duration = DateTime.Now.Subtract(timeStarted);
            var result = new StringBuilder("(Approximately ");
            result.Append(Utilities.GetHumanizedTimeSpan(duration));
            result.Append(" ago)");
            return result.ToString();
        }

    

        /// <summary>
        /// Returns a fixed HTML description titled "Description". Its only variable part is the
        /// item limit of 2000, formatted for the user's culture.
        /// </summary>
        private static DashboardPanel CreateDescriptionPanel(
            IOperationContext operationContext)
        {
            var result = new DashboardPanel
            {
                Title = "Description",
            };

            // The culture comes from the vault session's client culture name, so the number format
            // matches the user and not the server.
            var cultureInfo = new System.Globalization.CultureInfo(operationContext.TransactionVault.SessionInfo.ClientCulture);
            // "N0" adds group separators with no decimals, so 2000 becomes "2,000" under an
            // English culture and "2.000" under a culture that groups with dots.
            var maxNumberOfValues = 2000.ToString("N0", cultureInfo);
            var html =
            @"<p>This intelligence service runs in the background and automatically trains the classification models used by the M-Files Smart Classifier service for generating classification suggestions when a document is added to the vault.</p>"
                + $"<p>In most cases, you should set the suggestions to be provided for the \"Class\" property. You can, however, specify any single-select value list based property with {maxNumberOfValues} items or less to be used instead.</p>";

            result.InnerContent = new DashboardCustomContent(html);
            return result;
        }

        private static void AddDotNetFrameworkWarningIfNecessary(
            Application application,
            DashboardContentCollection contents)
        {
            // Compares the framework version the application requires with the one detected on the
            // machine. The check depends on the version enum being ordered from older to newer.
            var requiredDotNetFrameworkVersion = Application.MinimumRequiredDotNetFrameworkVersion;
            var installedDotNetFrameworkVersion = application.InstalledDotNetFrameworkVersion;
            // A detected version at or above the requirement adds nothing.
            if (installedDotNetFrameworkVersion < requiredDotNetFrameworkVersion)
            {
                // The message names the required version, then either the detected version or,
                // when detection returned Unknown, a phrase saying the installed framework is
                // older than 4.5.
                string dotNetFrameworkWarningString =
                    SolviVio.Common.ApplicationDefinition.Name
                    + " requires "
                    + Extensibility.Framework.Utilities.DotNetFrameworkDetection.GetDotNetFrameworkAsString(requiredDotNetFrameworkVersion)
                    + " or later. The newest version found on this computer is "
                    + (installedDotNetFrameworkVersion == Extensibility.Framework.Utilities.DotNetFrameworkDetection.DotNetVersion.Unknown
                        ? "older than Microsoft .NET Framework 4.5. "
                        : (Extensibility.Framework.Utilities.DotNetFrameworkDetection.GetDotNetFrameworkAsString(installedDotNetFrameworkVersion) + ". "))
                    + "Please refer to the \"" + SolviVio.Common.ApplicationDefinition.Name + " - Getting Started\" document on"
                    + " how to upgrade.";

                // The warning goes into whichever content collection the caller passes, which here
                // is always the top of a dashboard's contents.
                contents.Add(
                    IntelligenceServiceDashboardGenerator.CreateWarningPanel(dotNetFrameworkWarningString));
            }
        }
    }
}
