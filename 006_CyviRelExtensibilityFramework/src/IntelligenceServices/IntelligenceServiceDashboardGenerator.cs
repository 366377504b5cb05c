/*
 * Builds the admin-console status dashboard for one intelligence provider instance.
 * CreateInstanceDashboard adds panels in a fixed order: an optional warning, the description, and
 * then either a "not available" panel (when there is no provider) or a statistics panel and a
 * recent-message panel, both read from the provider's DashboardData. The statistics and message
 * panels are HTML strings assembled by hand, with each value passed through WebUtility.HtmlEncode
 * before it goes into the markup. The warning panel is rendered with an HtmlTextWriter instead.
 * Every dashboard returned gets the same refresh interval.
 */
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using System.Net;
using System.Text;
using System.Web.UI;
using System;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    /// <summary>
    /// Dashboard for the Intelligence Provider Instances.
    /// </summary>
    public static class IntelligenceServiceDashboardGenerator
    {
        /// <summary>
        /// Assigned to RefreshInterval on every dashboard built here; the property has only a
        /// getter, so every dashboard gets this value.
        /// </summary>
        public static int DefaultRefreshInterval { get; } = 10;

        /// <summary>
        /// Constructs a dashboard for the Intelligence Provider Instances.
        /// </summary>
        /// <param name="provider">The Intelligence Provider to show data for.</param>
        /// <param name="description">Optional description text.</param>
        /// <param name="warningMessage">Optional warning text.</param>
        public static StatusDashboard CreateInstanceDashboard(IDashboardEnabledIntelligenceProvider provider,
            string description = "", string warningMessage = "")
        {
            var instanceDashboard = new StatusDashboard();

            // The warning panel is added only when the text has a non-whitespace character, and it
            // is added first so it sits above all other panels.
            if (!string.IsNullOrWhiteSpace(warningMessage))
            {
                instanceDashboard.Contents.Add(CreateWarningPanel(warningMessage));
            }

            // The description panel is added even when description is the default empty string.
            instanceDashboard.Contents.Add(CreateStatusPanel("Description", description));

            // The statistics and queue panels both dereference provider.DashboardData, so with a
            // null provider only the fallback panel is built.
            if (null == provider)
            {
                instanceDashboard.Contents.Add(CreateNoProviderPanel());
            }
            else
            {
                instanceDashboard.Contents.Add(CreateStatisticsPanel(provider));

                instanceDashboard.Contents.Add(CreateMsgQueuePanel(provider));
            }

            instanceDashboard.RefreshInterval = DefaultRefreshInterval;

            return instanceDashboard;
        }

        /// <summary>
        /// The body string goes into DashboardCustomContent exactly as given; callers decide
        /// whether it is plain text or HTML.
        /// </summary>
        private static DashboardPanel CreateStatusPanel(string title, string body)
        {
            return new DashboardPanel()
            {
                Title = title,
                InnerContent = new DashboardCustomContent(body),
            };
        }

        /// <summary>
        /// Create dashboard panel for custom error message.
        /// </summary>
        private static DashboardPanel CreateNoProviderPanel()
        {
            return CreateStatusPanel(
                "Service Not Available",
                "The service is not started because it is not enabled or the configuration is invalid.");
        }

        /// <summary>
        /// Rounding of each value: usage per day goes through Convert.ToInt32, which rounds to the
        /// nearest integer with ties going to even (2.5 becomes 2). Average duration is rounded to
        /// 3 decimals and shown with a "seconds" label. The time since the last task is rounded to
        /// 2 decimals of an hour, so 90 minutes shows as 1.5. During the first day, UsagePerDay
        /// returns the raw counter.
        /// </summary>
        private static DashboardPanel CreateStatisticsPanel(IDashboardEnabledIntelligenceProvider provider)
        {
            var dashboardPanel = new DashboardPanel
            {
                Title = "Current Period Statistics",
            };

            var html = string.Format(
                            "<table>" +
                                "<tr><td>Period Started</td><td>{0}</td></tr>" +
                                "<tr><td>Number of Completed Tasks</td><td>{1}</td></tr>" +
                                "<tr><td>Average Number of Tasks per Day&nbsp;&nbsp;</td><td>{2}</td></tr>" +
                                "<tr><td>Average Task Time</td><td>{3} seconds</td></tr>" +
                                "<tr><td>Most Recent Task Completed&nbsp;&nbsp;</td><td>{4} ({5} hours ago)</td></tr>" +
                            "</table>",
                            WebUtility.HtmlEncode(provider.DashboardData.CreatedDateTime.ToString()),
                            WebUtility.HtmlEncode(provider.DashboardData.Counter.ToString()),
                            WebUtility.HtmlEncode((Convert.ToInt32(provider.DashboardData.UsagePerDay())).ToString()),
                            WebUtility.HtmlEncode(Math.Round(provider.DashboardData.AvgDuration,3).ToString()),
                            WebUtility.HtmlEncode(provider.DashboardData.MostRecentAccessDateTime.ToString()),
                            WebUtility.HtmlEncode(Math.Round((DateTime.Now-provider.DashboardData.MostRecentAccessDateTime).TotalHours,2).ToString())
                            );

            dashboardPanel.InnerContent = new DashboardCustomContent(html);

            return dashboardPanel;
        }

        /// <summary>
        /// The title shows QueueLength, which is the cap and not the current count, so it can read
        /// "50 Most Recent" while the queue holds fewer messages.
        /// </summary>
        private static DashboardPanel CreateMsgQueuePanel(IDashboardEnabledIntelligenceProvider provider)
        {
            var dashboardPanel = new DashboardPanel
            {
                Title = provider.DashboardData.QueueLength.ToString() + " Most Recent Diagnostic Log Messages",
            };

            var html = new StringBuilder("<div style='width:100%; background:white;'>");
            // Enumerating a ConcurrentQueue reads a snapshot, so messages added during the loop
            // are not shown. Messages appear oldest first.
            foreach (var msg in provider.DashboardData.MsgQueue)
            {
                // dont let an exception happen when encoding a message 
                // (related to chars outside the ascii scope)
                var dt = msg.DateTime.ToString("yyyy-MM-ddTHH:mm:ss ");
                var m = msg.Message;
                // If encoding or appending fails for one message, that message is left out and the
                // loop continues with the next.
                try
                {
                    // Encoding happens before the newline and tab replacements, so the <br/> and
                    // &nbsp; inserted afterwards are kept as markup and not escaped.
                    dt = WebUtility.HtmlEncode(dt);
                    m = WebUtility.HtmlEncode(m);
                    // Only the platform's Environment.NewLine sequence becomes a line break; any
                    // other line-break characters stay as they are.
                    m = m.Replace(Environment.NewLine, "<br/>");
                    m = m.Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
                    html.Append("<div><span style='color: gray;'>").Append(dt).Append("</span><br/>")
                        .Append("<span style='color: black;'>").Append(m).Append("</span></div><br/>");
                }
                catch (Exception) { }

            }
            html.Append("</div>");

            dashboardPanel.InnerContent = new DashboardCustomContent(html.ToString());

            return dashboardPanel;
        }

        /// <summary>
        /// Creates a warning panel to be embedded in the dashboard.
        /// </summary>
        /// <param name="warning">Warning text.</param>
        public static IDashboardContent CreateWarningPanel(string warning)
        {
            // The HtmlTextWriter stacks up AddStyleAttribute and AddAttribute calls and applies
            // them to the next RenderBeginTag. Each group of style calls must therefore come
            // directly before the tag it belongs to.
            var sw = new System.IO.StringWriter();
            using (var html = new HtmlTextWriter(sw))
            {
                html.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f1f1f1");
                html.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 12px");
                html.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                html.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "13px");
                html.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "400");
                html.RenderBeginTag(HtmlTextWriterTag.Div);

                // This span has no text; its appearance comes entirely from the icon CSS classes
                // and the style attributes set here.
                html.AddAttribute(HtmlTextWriterAttribute.Class, "ui-icon ui-icon-medium ui-icon-warning-alt");
                html.AddStyleAttribute(HtmlTextWriterStyle.Margin, "0 6px 0 0");
                html.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                html.AddStyleAttribute("line-height", "24px");
                html.RenderBeginTag(HtmlTextWriterTag.Span);
                html.RenderEndTag();

                html.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                html.AddStyleAttribute("line-height", "24px");
                html.RenderBeginTag(HtmlTextWriterTag.Span);
                // WriteEncodedText escapes the warning, unlike the description, which is inserted
                // as given.
                html.WriteEncodedText(warning);
                html.RenderEndTag();

                // Closes the outer styled div that was opened first.
                html.RenderEndTag();
            }

            // The StringWriter is read after the writer block ends, so every tag rendered above is
            // already in it. The panel has no title.
            return new DashboardPanel()
            {
                InnerContent = new DashboardCustomContent(sw.ToString())
            };
        }
    }
}
