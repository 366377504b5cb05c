/*
 * Turns AinoDashboardData and the resolved configuration into three dashboard panels: system info,
 * embedding status and daily request counts. Each method fills a view model and hands it to
 * DashboardRender, wrapping the returned markup in DashboardCustomContent. The request panel
 * groups events by local date and pads the days that have no events with zero counts. It then
 * splits the window into the earlier days, labelled with humanized names, and today. The two
 * connection-status mappers translate the server status into the panel's enum and its text,
 * falling back to Unknown.
 */
using System;
using System.Globalization;
using System.Linq;
using Humanizer;
using MFilesAPI;
using CyviRel.Aino.Model;
using CyviRel.Aino.PageRender;
using CyviRel.Aino.PageRender.Models;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.Aino.Dashboard
{
    public static class AinoDashboardGenerator
    {
        public static IDashboardContent GetSystemInfoPanelContents(
            AinoDashboardData dashboardData,
            IConfigurationRequestContext context,
            Configuration.ResolvedAinoConfiguration ainoConfiguration,
            bool isAinoLicensed)
        {
            var connectionStatus = MapConnectionStatus(dashboardData.ConnectionStatus);

            var dashboardModel = new SystemInfoModel
            {
                ApplicationVersion = ApplicationDefinition.Version.ToString(),
                ConnectionStatus = connectionStatus,
                ConnectionStatusText = GetConnectionStatusText(dashboardData.ConnectionStatus),
                ServerVersion = context.Vault.GetServerVersionOfVault().Display,
                VaultId = context.CurrentUserSessionInfo.VaultGUID,
                IsAinoInsightsLicensed = isAinoLicensed,
                IsIndexConfigured = !string.IsNullOrWhiteSpace(ainoConfiguration.SearchUri) && !string.IsNullOrWhiteSpace(ainoConfiguration.IndexName),
                EndpointRegion = ainoConfiguration.Region
            };

            return new DashboardCustomContent(DashboardRender.RenderSystemInfoView(dashboardModel));
        }

        public static IDashboardContent GetEmbeddingStatusPanelContents(AinoDashboardData dashboardData)
        {
            var dashboardModel = new EmbeddingStatusModel
            {
                ItemsInEmbedding = dashboardData.EmbeddingStatus?.Item1,
                OldestItemTimeStamp = dashboardData.EmbeddingStatus?.Item2
            };

            return new DashboardCustomContent(DashboardRender.RenderEmbeddingStatusView(dashboardModel));
        }

        public static IDashboardContent GetOverallProgressPanelContents(AinoDashboardData dashboardData)
        {
            var todayDate = DateTime.Today;

            // Produces one zero-count entry for today and for each of the previous
            // RequestPerDayQueueLength-1 days. For example, a length of 7 on the 10th yields the
            // 4th through the 10th.
            var defaultRequestEntries = Enumerable.Range(0, AinoDashboardData.RequestPerDayQueueLength)
                                         .Select(i => (todayDate.AddDays(-1 * i), 0))
                                         .ToList();

            var requestPerDay = dashboardData.EventsToDisplay
                                             .GroupBy(ainoEvent => ainoEvent.TimeStamp.ToLocalTime().Date, (key, list) => (key, list.Count()))
                                             .ToList();

            // Fill in the days with no input with a zero value
            requestPerDay = requestPerDay.Union(defaultRequestEntries.Where(x => !requestPerDay.Select(dataItem => dataItem.Item1).Contains(x.Item1)))
                                         .OrderBy(x => x.Item1) // Sort
                                         .ToList();

            var biggestValue = requestPerDay.Max(entry => entry.Item2);

            var requestPerDayExceptToday = requestPerDay
                                    .SkipWhile(item => item.Item1 < DateTime.Now.Date.AddDays(-1 * (AinoDashboardData.RequestPerDayQueueLength - 1)))
                                    .TakeWhile(item => item.Item1 < DateTime.Now.Date)
                                    .Select(a => (HumanizeDate(a.Item1), a.Item2))
                                    .ToList();

            // The zero entry for today in the padding guarantees a match here, and its count moves
            // to a separate "Today" entry.
            var requestPerDayToday = ("Today", requestPerDay.First(item => item.Item1 == DateTime.Now.Date).Item2);

            var overallProgressModel = new OverallProgressModel
            {
                LastUpdatedHumanized = dashboardData.LastSyncedDate.ToLocalTime().Humanize(utcDate: false, culture: new CultureInfo("en-US")),
                RequestsPerDayExceptToday = requestPerDayExceptToday,
                RequestsPerDayToday = requestPerDayToday
            };

            return new DashboardCustomContent(DashboardRender.RenderOverallProgressView(overallProgressModel));
        }

        private static string HumanizeDate(DateTime date)
        {
            // Humanizer yields relative text such as "yesterday", and only its first character is
            // capitalized.
            string dateString = date.Humanize(utcDate: false, culture: new CultureInfo("en-US"));

            return char.ToUpper(dateString[0]) + dateString.Substring(1);
        }

        private static ConnectionStatus MapConnectionStatus(ServerConnectionStatus status)
        {
            return status switch
            {
                ServerConnectionStatus.Online => ConnectionStatus.Online,
                ServerConnectionStatus.Offline => ConnectionStatus.Offline,
                ServerConnectionStatus.OnlineNotAuthenticated => ConnectionStatus.OnlineNotAuthenticated,
                _ => ConnectionStatus.Unknown
            };
        }

        /// <summary>
        /// OnlineNotAuthenticated is shown as an API-key problem, and any unlisted status reads
        /// "Unknown".
        /// </summary>
        private static string GetConnectionStatusText(ServerConnectionStatus status)
        {
            return status switch
            {
                ServerConnectionStatus.Online => "Connected",
                ServerConnectionStatus.Offline => "Disconnected",
                ServerConnectionStatus.OnlineNotAuthenticated => "Invalid API Key",
                _ => "Unknown"
            };
        }
    }
}
