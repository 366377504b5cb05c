/*
 * Turns the provider's queued diagnostic messages into HTML for one dashboard panel. The
 * constructor calls GetInnerContent once. That method writes inline-styled nested divs through an
 * HtmlTextWriter into a StringWriter: a grey header with the queue length, then one timestamped
 * block per message, newest first. The resulting string is wrapped as custom content.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.UI;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
    internal class IndexerMessageQueuePanel : DashboardPanel
    {
        internal IndexerMessageQueuePanel(IDashboardDataProvider provider)
        {

            // NOTE: The SDK translates the title to be all caps for the look of the design.
            //       It is also encoded server-side, no need to do something about that client-side.
            Title = "";

            // The content is built once here, so the panel shows the queue as it stood at
            // construction.
            InnerContent = GetInnerContent(provider);
        }

        private IDashboardContent GetInnerContent(IDashboardDataProvider provider)
        {
            var sw = new StringWriter();

            using (var w = new HtmlTextWriter(sw))
            {
                // Style attributes accumulate on the writer and are emitted with the next
                // RenderBeginTag, so these three land on the outer bordered div.
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                w.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                w.RenderBeginTag(HtmlTextWriterTag.Div);

                w.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                w.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
                w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                w.AddStyleAttribute("line-height", "22px");
                w.RenderBeginTag(HtmlTextWriterTag.Div);
                w.RenderBeginTag(HtmlTextWriterTag.Span);

                // The number is QueueLength from the dashboard data, not a count of the messages
                // rendered below; e.g. 25 gives "25 Most Recent...".
                w.WriteEncodedText(provider.DashboardData.QueueLength + " Most Recent Diagnostic Log Messages (Sorted From Newest to Oldest)");
                w.RenderEndTag(); // </span>
                w.RenderEndTag(); // </div>

                w.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
                w.RenderBeginTag(HtmlTextWriterTag.Div);

                // Enumerable.Reverse flips the queue's enumeration order, so the last-enumerated
                // entry is rendered first.
                foreach (var msg in provider.DashboardData.MsgQueue.Reverse())
                {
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
                        // Encoding comes before the newline swap so message text cannot add markup
                        // while the inserted br tags stay raw. Only the exact Environment.NewLine
                        // sequence is converted.
                        message = System.Net.WebUtility.HtmlEncode(message);
                        message = message.Replace(Environment.NewLine, "<br/>");
                        w.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                        w.RenderBeginTag(HtmlTextWriterTag.Span);
                        // Plain Write is used because the text is already encoded and carries
                        // intended br tags.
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
                return new DashboardCustomContent(sw.ToString());
            }
        }
    }
}
