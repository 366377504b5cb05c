/*
 * Builds the interactive dashboard panel that lists the provider's diagnostic messages as HTML.
 * GetInnerContent runs once from the constructor and emits an outer bordered div, a shaded title
 * row stating the queue length, and a padded body. In the body each message becomes a div with a
 * grey timestamp and black text, newest first. The string is wrapped as DashboardCustomContent.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.UI;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.ExternalConnectors.SmartClassifier.Interactive
{
    internal class InteractiveMessageQueuePanel : DashboardPanel
    {
        internal InteractiveMessageQueuePanel(IDashboardEnabledIntelligenceProvider provider)
        {

            // NOTE: The SDK translates the title to be all caps for the look of the design.
            //       It is also encoded server-side, no need to do something about that client-side.
            Title = "";

            // InnerContent is fixed at construction, so later queue changes need a new panel.
            InnerContent = GetInnerContent(provider);
        }

        private IDashboardContent GetInnerContent(IDashboardEnabledIntelligenceProvider provider)
        {
            var sw = new StringWriter();

            using (var w = new HtmlTextWriter(sw))
            {
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                w.RenderBeginTag(HtmlTextWriterTag.Div);

                // The class, background, padding and line-height all attach to the title div
                // opened below, not to the span inside it.
                w.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                w.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
                w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                w.AddStyleAttribute("line-height", "22px");
                w.RenderBeginTag(HtmlTextWriterTag.Div);
                w.RenderBeginTag(HtmlTextWriterTag.Span);

                w.WriteEncodedText(provider.DashboardData.QueueLength + " Most Recent Diagnostic Log Messages (Sorted From Newest to Oldest)");
                w.RenderEndTag(); // </span>
                w.RenderEndTag(); // </div>

                w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                w.RenderBeginTag(HtmlTextWriterTag.Div);

                // Reverse buffers the queue and yields it backward, so the final entry comes out
                // first.
                foreach (var msg in provider.DashboardData.MsgQueue.Reverse())
                {
                    // The pattern gives a four-digit year, month and day, a literal T, then
                    // 24-hour hours, minutes and seconds, followed by a trailing space.
                    string date = msg.DateTime.ToString("yyyy-MM-ddTHH:mm:ss ");
                    var message = msg.Message;

                    try
                    {
                        w.RenderBeginTag(HtmlTextWriterTag.Div);
                        w.AddStyleAttribute(HtmlTextWriterStyle.Color, "gray");
                        w.RenderBeginTag(HtmlTextWriterTag.Span);
                        w.WriteEncodedText(date);
                        w.RenderEndTag(); // </span>
                        w.WriteBreak();
                        // HtmlEncode runs first so characters such as < in the text are escaped.
                        // Replacing newlines afterwards keeps the br tags as real markup; the
                        // reverse order would escape them too.
                        message = System.Net.WebUtility.HtmlEncode(message);
                        message = message.Replace(Environment.NewLine, "<br/>");
                        w.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                        w.RenderBeginTag(HtmlTextWriterTag.Span);
                        // Write emits the string as is, whereas WriteEncodedText would escape the
                        // br tags a second time.
                        w.Write(message);
                        w.RenderEndTag();
                        w.WriteBreak();
                        w.WriteBreak();
                        w.RenderEndTag(); // </div>
                    }
                    catch (Exception)
                    {
                        // We're not going to crash the system. Skip missing message.
                    }
                }

                w.RenderEndTag(); // </div>
                w.RenderEndTag(); // </div>
                // sw.ToString is read inside the using block, after the two outer divs have been
                // closed.
                return new DashboardCustomContent(sw.ToString());
            }
        }
    }
}
