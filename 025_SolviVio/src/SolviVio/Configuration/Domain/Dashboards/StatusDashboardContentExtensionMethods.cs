using System;
using System.Linq;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Extension methods for <see cref="StatusDashboard"/>.
    /// </summary>
    public static class StatusDashboardContentExtensionMethods
    {
        /// <summary>
        /// Creates HTML content from the FormattableString.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static DashboardCustomContent CreateHtmlContent(FormattableString content)
        {
            // The format provider escapes the interpolated arguments, while the literal parts of
            // the format string are kept as HTML markup.
            return new DashboardCustomContent(new HtmlString(content).ToString());
        }

        /// <summary>
        /// Adds a new content to the <see cref="DashboardContentCollection"/>.
        /// </summary>
        /// <param name="dashboard"></param>
        /// <param name="content"></param>
        public static void AddContent(this StatusDashboard dashboard, FormattableString content)
        {
            // This assumes Contents is not null; it was set by the StatusDashboard constructor but
            // could have been replaced with null afterwards.
            dashboard.Contents.Add(CreateHtmlContent(content));
        }
        /// <summary>
        /// Adds a new content to the <see cref="DashboardContentCollection"/>.
        /// </summary>
        /// <param name="dashboard"></param>
        /// <param name="content"></param>
        public static void AddContent(this StatusDashboard dashboard, IDashboardContent content)
        {
            // The content is added as given; it is not wrapped or escaped.
            dashboard.Contents.Add(content);
        }

        /// <summary>
        /// Sets the inner content from HTML markup.
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="content"></param>
        public static void SetInnerContent(this DashboardPanel panel, FormattableString content)
        {
            // Any previous InnerContent is replaced, not appended to.
            panel.InnerContent = CreateHtmlContent(content);
        }
        /// <summary>
        /// Sets the inner content from HTML markup.
        /// </summary>
        /// <param name="listItem"></param>
        /// <param name="content"></param>
        public static void SetInnerContent(this DashboardListItem listItem, FormattableString content)
        {
            // Any previous InnerContent is replaced, not appended to.
            listItem.InnerContent = CreateHtmlContent(content);
        }

        /// <summary>
        /// Adds a new content to the fragment as HTML.
        /// </summary>
        /// <param name="fragment"></param>
        /// <param name="content"></param>
        public static void AddContent(this DashboardFragment fragment, FormattableString content)
        {
            // Each call adds one escaped HTML block to the end of the fragment.
            fragment.Add(CreateHtmlContent(content));
        }
    }
}
