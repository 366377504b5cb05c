/*
 * Builds the HTML for a dashboard status panel once, from a data provider. A header shows one of
 * four connection states as a coloured icon plus text. The body then shows one of three things: a
 * configuration-error notice, one section per status group with a "Train now" control and a table
 * of training statuses, or a message explaining why no statuses exist. HasTrainingCompleted
 * decides whether "Train now" becomes a clickable command link, and it logs a Debug message
 * through the provider each time it refuses.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using CyviRel.SmartMetadata.Dashboard.Model;
using CyviRel.SmartMetadata.Remote;
using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI;

namespace CyviRel.SmartMetadata.Dashboard.Panel
{
    internal class SimpleStatusPanel : DashboardPanel
    {
        /// <summary>
        /// Content is rendered eagerly here, so the panel reflects the provider's data at
        /// construction time. A null provider is allowed and yields a "Disabled" header with no
        /// body.
        /// </summary>
        internal SimpleStatusPanel(IDashboardDataProvider provider)
        {
            Title = "";
            InnerContent = GetInnerContent(provider);
        }

        /// <summary>
        /// All markup goes through one HtmlTextWriter over a StringWriter, and the accumulated
        /// string becomes the returned custom content.
        /// </summary>
        private IDashboardContent GetInnerContent(IDashboardDataProvider provider)
        {
            StringWriter stringWriter = new StringWriter();
            using (HtmlTextWriter w = new HtmlTextWriter(stringWriter))
            {
                // HtmlTextWriter queues AddAttribute and AddStyleAttribute calls and applies them
                // only to the next RenderBeginTag. Each group of attributes must therefore come
                // right before the tag it styles. Every RenderBeginTag also needs a matching
                // RenderEndTag in order, or the markup nests wrongly.
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                w.RenderBeginTag(HtmlTextWriterTag.Div);

                // Header
                w.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                w.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
                w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                w.AddStyleAttribute("line-height", "22px");
                w.RenderBeginTag(HtmlTextWriterTag.Div);

                // Display status icon
                w.RenderBeginTag(HtmlTextWriterTag.Span);
                // iconClass starts with the shared base class and gets one colour suffix. message
                // is assigned on every branch, so it is always set before it is written.
                var iconClass = "ui-icon ";
                string message;
                // The checks run in order. Missing custom configuration or configuration errors
                // therefore show Error even when the server status is still Unknown. Any other
                // server status, with configuration present and error-free, counts as Enabled.
                if (provider == null)
                {
                    iconClass += "circle-grey";
                    message = "Disabled";
                }
                else if (provider.CustomConfiguration == null || 
                    provider.DashboardData.ServerStatus == ServerConnectionStatus.Offline ||
                         provider.DashboardData.ServerStatus == ServerConnectionStatus.OnlineNotAuthenticated ||
                         provider.DashboardData.HasConfigurationErrors)
                {
                    iconClass += "circle-red";
                    message = "Error";
                }
                else if (provider.DashboardData.ServerStatus == ServerConnectionStatus.Unknown)
                {
                    iconClass += "circle-grey";
                    message = "Connecting";
                }
                else
                {
                    iconClass += "circle-green";
                    message = "Enabled";
                }
                // The icon span has no text; its look comes entirely from the combined class, for
                // example "ui-icon circle-red".
                w.AddAttribute(HtmlTextWriterAttribute.Class, iconClass);
                w.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                w.RenderBeginTag(HtmlTextWriterTag.Span);
                w.RenderEndTag();

                // Display label so status doesn't need to be identified by color alone
                w.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "16px");
                w.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                w.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                w.AddStyleAttribute(HtmlTextWriterStyle.Width, "75%");
                w.RenderBeginTag(HtmlTextWriterTag.Span);
                w.WriteEncodedText(message);
                w.RenderEndTag();
                // Closes the span wrapped around the icon and label, then the header div. The
                // outer bordered div stays open until the very end.
                w.RenderEndTag();
                w.RenderEndTag();

                // If configuration has errors, display no status info
                if (provider?.DashboardData?.HasConfigurationErrors == true)
                {
                    // Configuration errors message
                    w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                    // The null-conditional chain is compared with true, so a null provider or null
                    // data skips this branch. When configuration errors exist they take
                    // precedence, and no statuses are rendered even if some are present.
                    w.RenderBeginTag(HtmlTextWriterTag.Div);
                    w.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                    w.RenderBeginTag(HtmlTextWriterTag.Span);
                    w.WriteEncodedText("No Status Available");
                    w.RenderEndTag();

                    w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                    w.RenderBeginTag(HtmlTextWriterTag.P);
                    w.WriteEncodedText("Please review and correct the configuration.");
                    w.RenderEndTag();

                    w.RenderEndTag();
                } 
                else if (provider?.DashboardData?.DisplayStatuses?.Any() == true)
                {
                    // Simple statuses
                    var simpleStatuses = provider.DashboardData.DisplayStatuses
                        .GroupBy(s => new { s.ClassName, s.LanguageId, s.ClassId, s.ClassPropertyId })
                        .OrderBy(s => s.Key.ClassName);
                    // Statuses are grouped by class name, language, class id and property id, so
                    // each section holds the statuses that share all four. Sections are sorted by
                    // class name only. OrderBy is stable, so groups with the same name keep the
                    // order in which GroupBy first met their keys. isFirst suppresses the divider
                    // on the first section alone.
                    bool isFirst = true;
                    foreach (var simpleStatus in simpleStatuses)
                    {
                        // All statuses in the group share these key values, so they identify the
                        // section and the model the train command targets.
                        int classId = simpleStatus.Key.ClassId;
                        string className = simpleStatus.Key.ClassName;
                        string languageId = simpleStatus.Key.LanguageId;
                        int propertyDefId = simpleStatus.Key.ClassPropertyId;

                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, "20px");
                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingRight, "20px");
                        w.RenderBeginTag(HtmlTextWriterTag.Div);

                        // Every section after the first gets a thin top border separating it from
                        // the one above.
                        if (!isFirst)
                        {
                            w.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px 0px 0px 0px");
                            w.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                            w.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#f0f0f0");
                        }
                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "16px");
                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "10px");
                        w.RenderBeginTag(HtmlTextWriterTag.Div);
                        w.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "400");
                        w.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, "2px");
                        w.RenderBeginTag(HtmlTextWriterTag.Span);
                        w.WriteEncodedText(className);
                        // For a language-specific model the title gains the language name in
                        // parentheses. Models with the universal language id show the class name
                        // alone.
                        if (languageId != ModelIdentifier.UniversalLanguageId)
                        {
                            w.WriteEncodedText($" ({Utils.GetEnglishLanguageName(languageId)})");
                        }
                        w.RenderEndTag();

                        w.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                        w.AddStyleAttribute(HtmlTextWriterStyle.Top, "-2px"); // Vertically align with class name
                        w.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                        w.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "right");
                        w.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                        w.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                        w.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                        w.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                        w.AddStyleAttribute("float", "right");
                        w.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
                        
                        w.RenderBeginTag(HtmlTextWriterTag.Span);
                        // "Train now" becomes a clickable command only when no application is
                        // listed as outdated and HasTrainingCompleted approves this group.
                        // Otherwise the same bold text is rendered as a plain span, so the layout
                        // does not shift.
                        var isEveryVaultAppUptodate = !provider.DashboardData.OutdatedApplications.Any();
                        if (HasTrainingCompleted(simpleStatus, provider) && isEveryVaultAppUptodate)
                        {
                            // The universal language id is passed as null in the identifier, while
                            // the group's class id and property id select the model. The resulting
                            // command string rides in data-command on an element classed
                            // "command".
                            var command = Utils.CreateModelSpecificCommand(
                                MetadataPredictorIntelligenceService.ActionTrainNowCmd, 
                                new ModelIdentifier(languageId == ModelIdentifier.UniversalLanguageId ? null : languageId, null, Convert.ToInt32(classId), propertyDefId));

                            w.AddAttribute(HtmlTextWriterAttribute.Class, "command");
                            w.AddAttribute("data-command", command);
                            w.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                            w.RenderBeginTag(HtmlTextWriterTag.A);
                            w.WriteEncodedText("Train now");
                            w.RenderEndTag();
                        }
                        else
                        {
                            w.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                            w.RenderBeginTag(HtmlTextWriterTag.Span);
                            w.WriteEncodedText("Train now");
                            w.RenderEndTag();
                        }
                        w.RenderEndTag();

                        w.RenderEndTag();
                        w.RenderEndTag();

                        // Each section's table has four columns: property, a 16px icon column,
                        // training status with a details link, and last trained time. A fixed
                        // table layout takes column widths from the header row rather than from
                        // cell contents.
                        w.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
                        w.AddStyleAttribute("table-layout", "fixed");
                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, "20px");
                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingRight, "20px");
                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "20px");
                        w.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "14px");
                        w.RenderBeginTag(HtmlTextWriterTag.Table);

                        // Header row
                        w.RenderBeginTag(HtmlTextWriterTag.Tr);
                        w.AddStyleAttribute("min-width", "30%");
                        w.AddStyleAttribute(HtmlTextWriterStyle.Width, "30%");
                        w.AddStyleAttribute("max-width", "30%");
                        w.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                        w.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                        w.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                        w.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "5px");
                        w.RenderBeginTag(HtmlTextWriterTag.Th);
                        w.WriteEncodedText("Property");
                        w.RenderEndTag();
                        w.AddStyleAttribute("width", "16px");
                        w.AddStyleAttribute("min-width", "16px");
                        w.AddStyleAttribute("max-width", "16px");
                        w.RenderBeginTag(HtmlTextWriterTag.Th);
                        w.RenderEndTag();
                        w.AddStyleAttribute("min-width", "40%");
                        w.AddStyleAttribute("max-width", "40%");
                        w.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                        w.RenderBeginTag(HtmlTextWriterTag.Th);
                        w.WriteEncodedText("Training Status");
                        w.RenderEndTag();
                        w.AddStyleAttribute("min-width", "30%");
                        w.AddStyleAttribute("max-width", "30%");
                        w.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                        w.RenderBeginTag(HtmlTextWriterTag.Th);
                        w.WriteEncodedText("Last Trained");
                        w.RenderEndTag();
                        w.RenderEndTag();

                        // Emits one row per status in the group, each with the same four cells as
                        // the header.
                        foreach (var status in simpleStatus)
                        {
                            w.RenderBeginTag(HtmlTextWriterTag.Tr);
                            w.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                            w.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                            w.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                            w.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");

                            w.RenderBeginTag(HtmlTextWriterTag.Td);
                            w.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                            w.RenderBeginTag(HtmlTextWriterTag.Span);
                            w.WriteEncodedText(status.PropertyName);
                            w.RenderEndTag();
                            w.RenderEndTag();

                            // The icon cell is always emitted and stays empty unless the model is
                            // unavailable, so every row keeps four cells aligned with the header.
                            w.AddStyleAttribute("width", "16px");
                            w.RenderBeginTag(HtmlTextWriterTag.Td);
                            if (status.LocalStatus == LocalStatusType.ModelUnavailable)
                            {
                                w.AddAttribute(HtmlTextWriterAttribute.Class, $"ui-icon ui-icon-medium ui-icon-warning-alt");
                                w.AddStyleAttribute("background-size", "16px 16px");
                                w.AddStyleAttribute("width", "16px");
                                w.AddStyleAttribute("height", "16px");
                                w.RenderBeginTag(HtmlTextWriterTag.Span);
                                w.RenderEndTag();
                            }
                            w.RenderEndTag();

                            w.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                            w.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                            w.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                            w.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                            w.RenderBeginTag(HtmlTextWriterTag.Td);
                            // The status text and the " Details" link share one cell. The link's
                            // command is built from this status's own model identifier rather than
                            // from the group key.
                            w.WriteEncodedText(MetadataPredictorDashboardUtil.GetStatusText(status));

                            w.AddAttribute(HtmlTextWriterAttribute.Class, "command");
                            w.AddAttribute("data-command", Utils.CreateModelSpecificCommand(
                                MetadataPredictorIntelligenceService.ActionShowStatusDetailsCmd, CyviRel.ServerBackends.MetadataPredictor.Client.Utils.ModelStatusExtensions.GetAsModelIdentifier(status)));
                            w.RenderBeginTag(HtmlTextWriterTag.A);
                            w.WriteEncodedText(" Details");
                            w.RenderEndTag();
                            w.RenderEndTag();

                            w.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                            w.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                            w.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                            w.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                            w.RenderBeginTag(HtmlTextWriterTag.Td);
                            // DateTime.MinValue marks a model that was never trained and shows
                            // "-". Other times are converted to the process's local time zone and
                            // formatted with the current culture.
                            w.WriteEncodedText(status.LastTrained == DateTime.MinValue ? "-" : 
                                status.LastTrained.ToLocalTime().ToString());
                            w.RenderEndTag();
                            w.RenderEndTag();
                        }
                        w.RenderEndTag(); // End table
                        // Cleared after the first section so that every later section gets the
                        // divider.
                        isFirst = false;
                    }
                }
                else if (provider != null)
                {
                    // No statuses message
                    w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                    // Reached when a provider exists but has no configuration errors and no
                    // statuses. A null provider gets no body at all, only the Disabled header.
                    w.RenderBeginTag(HtmlTextWriterTag.Div);
                    w.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                    w.RenderBeginTag(HtmlTextWriterTag.Span);
                    w.WriteEncodedText("No Status Available");
                    w.RenderEndTag();

                    w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                    w.RenderBeginTag(HtmlTextWriterTag.P);
                    // An invalid API key, reported as OnlineNotAuthenticated, takes precedence
                    // over the request state. A null StatusState falls to the final else and reads
                    // as still loading.
                    if (provider.DashboardData?.ServerStatus == ServerConnectionStatus.OnlineNotAuthenticated)
                    {
                        w.WriteEncodedText("Could not connect to server. API key is invalid.");
                    }
                    else if (provider.DashboardData?.StatusState != null)
                    {
                        // None and Loading both read as loading, Error reports the stored message,
                        // and Success means the request finished but returned nothing.
                        switch (provider.DashboardData.StatusState.Status)
                        {
                            case AsyncRequestState.AsyncRequestStatus.Loading:
                            case AsyncRequestState.AsyncRequestStatus.None:
                                w.WriteEncodedText($"Loading...");
                                break;
                            case AsyncRequestState.AsyncRequestStatus.Error:
                                // ErrorMessage can be null, for example after Error() with no
                                // argument, and then the sentence simply ends at the colon.
                                w.WriteEncodedText($"An error occurred while fetching statuses: {provider.DashboardData.StatusState.ErrorMessage}");
                                break;
                            // default shares the Success text, so any unlisted status value also
                            // reports that no statuses were retrieved.
                            default:
                            case AsyncRequestState.AsyncRequestStatus.Success:
                                w.WriteEncodedText($"There were no training statuses retrieved.");
                                break;
                        }
                    }
                    else
                    {
                        w.WriteEncodedText($"Loading...");
                    }
                    w.RenderEndTag();
                    w.RenderEndTag();
                }
                
                

                // Closes the outer bordered div opened first. Every branch above ends at that
                // nesting level, so this single end tag balances the markup.
                w.RenderEndTag(); // End the full thing
                return new DashboardCustomContent(stringWriter.ToString());
            }
        }

        /// <summary>
        /// Decides whether "Train now" may be active for one group. It refuses while the last
        /// status request is None or Error, or while any model in the group has not finished
        /// training. It also refuses when a model was last trained before the trigger time recorded
        /// for its class. Each refusal logs a Debug message naming the class and language. A
        /// Loading request does not block the button by itself; only the per-model checks then
        /// apply.
        /// </summary>
        private bool HasTrainingCompleted(IEnumerable<DashboardModelStatus> simpleStatuses, IDashboardDataProvider component)
        {
            // Groups produced by GroupBy always hold at least one element, so First() has a value
            // here. Only the first status's class name and language feed the log messages.
            var firstClassStatus = simpleStatuses.First();
            var className = firstClassStatus.ClassName;
            var languageId = firstClassStatus.LanguageId;

            var requestStatus = component.DashboardData.StatusState.Status;

            if (requestStatus == AsyncRequestState.AsyncRequestStatus.None || requestStatus == AsyncRequestState.AsyncRequestStatus.Error)
            {
                // Do not display the "Train Now" button:
                //  - if there are no status for any class/property (requestStatus == None)
                //  - or if the last training status request failed (the state of any class/property is unknown)
                component.AddMsg(
                    $"\"Train Now\" button is disabled for {className} ({languageId}) because " +
                    $"the state of the /status " +
                    $"request is {requestStatus}.", SimpleLog.VerbosityOptions.Debug);
                return false;
            }

            // A single incomplete model returns false at once, so one property still training
            // disables the button for the whole group.
            foreach (var status in simpleStatuses)
            {
                if (!status.HasTrainingCompleted)
                {
                    // The training process of a class/property is still in progress
                    //  => prevent the user from triggering training
                    component.AddMsg(
                        $"\"Train Now\" button is disabled for {className} ({languageId}) " +
                        $"because the state of a model ({status.GetAsModelIdentifier()}) is {status.Status}.",
                        SimpleLog.VerbosityOptions.Debug);
                    return false;
                }

                var identifier = status.GetAsModelIdentifier();
                identifier.PropertyId = null; // last train trigger date is stored per class, not per classifier (just like last train time)

                // With no trigger time recorded for the class, the model passes this check. For
                // example, a trigger at 10:00 and a last training at 09:30 keeps the button
                // hidden, while a last training at 10:05 lets it through.
                if (component.DashboardData.LastTrainTriggerTime.TryGetValue(identifier, out DateTime lastTrainTriggerTime))
                {
                    // If the class/property status is not outdated (i.e. the training has been successfully completed
                    // since the last training trigger), then display the "Train Now" button.
                    // If the status is older than the train trigger time (or identical if no training was needed),
                    // the last training request has failed, so the "Train Now" button is hidden.
                    if (status.LastTrained < lastTrainTriggerTime)
                    {
                        component.AddMsg(
                            $"\"Train Now\" button is disabled for {className} ({languageId}) " +
                            $"because the last trained date of a model ({status.GetAsModelIdentifier()}) is " +
                            $"prior to the last triggered date: {status.LastTrained} < {lastTrainTriggerTime}.",
                            SimpleLog.VerbosityOptions.Debug);
                        return false;
                    }
                }
            }

            // Reached only when every model in the group passed both the completion check and the
            // trigger-time check.
            return true;
        }
    }
}
