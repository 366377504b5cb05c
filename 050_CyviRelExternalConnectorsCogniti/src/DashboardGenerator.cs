/*
 * Builds an HTML status dashboard for an image-analysis intelligence service. The dashboard always
 * starts with a fixed description panel. If there is no provider object, it then shows one notice
 * panel. If there is a provider, it shows a statistics panel and a recent-log panel, both read
 * from the provider's DashboardData. Any value drawn from that data is HTML-encoded before it goes
 * into a panel's markup, so it shows as text.
 */
using System;
using System.Net;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.ExternalConnectors.CognitiveServices
{
    class DashboardGenerator
    {
        /// <summary>
        /// Panel order follows the order of the Add calls: description first, then either the
        /// notice or the statistics and log panels.
        /// </summary>
        internal static StatusDashboard CreateInstanceDashboard(CognitiveServicesIntelligenceProvider provider)
        {
            var status = new StatusDashboard();
            status.Contents.Add(CreateStatusPanel());
            if (provider == null)
                status.Contents.Add(CreateNoProviderPanel());
            else
            {
                // The statistics and log builders read provider.DashboardData with no null check,
                // so they are only called on this non-null branch.
                status.Contents.Add(CreateStatisticsPanel(provider));
                status.Contents.Add(CreateMsgQueuePanel(provider));
            }
            // The refresh interval is set to 10 for every dashboard, whether or not a provider
            // exists.
            status.RefreshInterval = 10;
            return status;
        }

        // Creates the panel that describes the service.
        internal static DashboardPanel CreateStatusPanel()
        {
            string content = @"This intelligence service generates metadata suggestions based on image analysis. The suggestions include captions (such as ""A person posing for a picture""), categories (such as ""picture_group"", ""outdoor_""), tags (such as ""person"", ""suit"", ""smiling""), results of facial analysis (for instance ""Male(38)"", suggesting that the image contains a male person whose age is around 38), image file formats (such as PNG), and image pixel widths and heights.<br/><br/> You can also use CyviRel Image Analysis to extract text from an image using the optical character recognition (OCR) capabilities of the service. Note that enabling the OCR feature generates additional Microsoft Cognitive Services transactions.<br/><br/> <div><b>Input requirements</b><ul><li>Supported image formats are JPEG, PNG, GIF, BMP.</li><li>The file size of the image must be less than 4MB.</li><li>The image dimensions must be at least 50 x 50 pixels.</li></ul></div>Configuring the service involves providing a valid Microsoft Cognitive Services Computer Vision API key and a related Cloud service URI Base via the service-specific settings, as well as using the common settings for defining how suggestions, such as the ""person"" tag, are mapped to vault properties, such as ""Keywords"".";
            return new DashboardPanel()
            {
                Title = "Description",
                InnerContent = new DashboardCustomContent(content)
            };
        }


        /// <summary>
        /// Builds a five-row HTML table from the provider's counters and timestamps.
        /// </summary>
        internal static DashboardPanel CreateStatisticsPanel(CognitiveServicesIntelligenceProvider provider)
        {
            DashboardPanel panel = new DashboardPanel();
            panel.Title = "Current Period Statistics";
            // Values are formatted before encoding. Average tasks per day is turned into a whole
            // number by Convert.ToInt32, average time is rounded to 3 decimals (1.23456 becomes
            // 1.235), and the time since the last task is the gap from DateTime.Now, rounded to 2
            // decimals (90 minutes shows as 1.5).
            string content = @"<table>" +
                @"<tr><td>Period Started</td><td>" + WebUtility.HtmlEncode(provider.DashboardData.CreatedDateTime.ToString()) + "</td></tr>" +
                @"<tr><td>Number of Completed Tasks</td><td>" + WebUtility.HtmlEncode(provider.DashboardData.Counter.ToString()) + "</td></tr>" +
                @"<tr><td>Average Number of Tasks per Day&nbsp;&nbsp;</td><td>" + WebUtility.HtmlEncode(Convert.ToInt32(provider.DashboardData.UsagePerDay()).ToString()) + "</td></tr>" +
                @"<tr><td>Average Task Time</td><td>" + WebUtility.HtmlEncode(Math.Round(provider.DashboardData.AvgDuration, 3).ToString()) + " seconds</td></tr>" +
                @"<tr><td>Most Recent Task Completed&nbsp;&nbsp;</td><td>" + WebUtility.HtmlEncode(provider.DashboardData.MostRecentAccessDateTime.ToString()) + " (" + WebUtility.HtmlEncode(Math.Round((DateTime.Now - provider.DashboardData.MostRecentAccessDateTime).TotalHours, 2).ToString()) + " hours ago)</td></tr></table>";
            panel.InnerContent = new DashboardCustomContent(content);
            return panel;
        }

        /// <summary>
        /// Each queued message is split into a gray timestamp line and a black text line.
        /// </summary>
        internal static DashboardPanel CreateMsgQueuePanel(CognitiveServicesIntelligenceProvider provider)
        {
            DashboardPanel panel = new DashboardPanel();
            // The count in the title comes from QueueLength, not from counting the messages in
            // MsgQueue.
            panel.Title = provider.DashboardData.QueueLength.ToString() + " Most Recent Diagnostic Log Messages";
            string content = @"<div style='width:100%; background:white;'>";
            foreach (string message in provider.DashboardData.MsgQueue)
            {
                string msgTime = "";
                string msgText = "";
                try
                {
                    // The first 20 characters are taken as the timestamp. A message shorter than
                    // 20 characters throws here, the empty catch swallows it, and nothing is added
                    // for that message.
                    msgTime = message.Substring(0, 20);
                    // Takes the rest after character 20. A 25-character message gives 5 characters
                    // of text, and a message of exactly 20 characters gives empty text.
                    msgText = message.Substring(20, message.Length - 20);
                    content = content + "<div><span style='color: gray;'>" + WebUtility.HtmlEncode(msgTime) + "</span><br/>";
                    content = content + "<span style='color: black;'>" + WebUtility.HtmlEncode(msgText) + "</span></div><br/>";
                }
                catch (Exception)
                {
                }
            }
            // Closes the outer div even when the queue is empty, which gives an empty white box.
            content = content + "</div>";
            panel.InnerContent = new DashboardCustomContent(content);
            return panel;
        }

        // Creates the status dashboard panel that is shown when there is no provider, i.e. an error occurred with the configuration.
        internal static DashboardPanel CreateNoProviderPanel()
        {
            string content = "The service is not started because it is not enabled or the configuration is invalid.";
            return new DashboardPanel()
            {
                Title = "Service Not Available",
                InnerContent = new DashboardCustomContent(content)
            };
        }
    }
}
