/*
 * Renders the queued diagnostic messages of a LoggableDashboardMessageData as an HTML dashboard
 * panel, newest first. Each timestamp and message is HTML-encoded, line breaks and tabs become
 * markup, and the built string becomes the panel's custom content.
 */
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CyviRel.AIVaultAppFramework.Panels
{
    public static class MessageQueuePanel
    {
        /// <summary>
        /// Creates a message queue panel.
        /// </summary>
        /// <param name="dashboardMessageData">The data.</param>
        /// <returns>The message queue panel.</returns>
        public static DashboardPanel CreateMsgQueuePanel(LoggableDashboardMessageData dashboardMessageData)
        {
            var messageQueuePanel = new DashboardPanel();
            messageQueuePanel.Title = $"{dashboardMessageData.QueueLength} Most Recent Diagnostic Log Messages";
            // The panel keeps this title, which replaces the one assigned just above.
            messageQueuePanel.Title = $"{dashboardMessageData.QueueLength} Most Recent Diagnostic Log Messages (Sorted From Newest to Oldest)";
            var builder = new StringBuilder("<div style='width:100%; background:white;'>");
            // Reversing the queue's enumeration order lists the messages newest first, as the
            // title states.
            foreach (var msg in dashboardMessageData.MsgQueue.Reverse())
            {
                var dateString = msg.DateTime.ToString("yyyy-MM-ddTHH:mm:ss ");
                var messageString = msg.Message;
                // Any exception while formatting one message drops only that message; the rest
                // still render.
                try
                {
                    dateString = WebUtility.HtmlEncode(dateString);
                    messageString = WebUtility.HtmlEncode(messageString);
                    // Encoding runs before these replacements, so the inserted tags stay live
                    // markup; for example, "a\tb" becomes "a&nbsp;&nbsp;&nbsp;&nbsp;b".
                    messageString = messageString.Replace(Environment.NewLine, "<br/>");
                    messageString = messageString.Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
                    builder.Append("<div>")
                        .Append("<span style='color: gray;'>").Append(dateString).Append("</span><br/>")
                        .Append("<span style='color: black;'>").Append(messageString).Append("</span>")
                        .Append("</div>")
                        .Append("<br/>");
                }
                catch (Exception)
                {
                    // Skip
                }
            }
            // Closes the outer div opened with the builder; an empty queue yields just that empty
            // white div.
            builder.Append("</div>");
            messageQueuePanel.InnerContent = new DashboardCustomContent(builder.ToString());
            return messageQueuePanel;
        }
    }
}
