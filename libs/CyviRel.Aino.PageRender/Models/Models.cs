using System;
using System.Collections.Generic;

namespace CyviRel.Aino.PageRender.Models
{
    /// <summary>How the assistant's cloud service answered the last check.</summary>
    public enum ConnectionStatus
    {
        Unknown,
        Online,
        Offline,
        OnlineNotAuthenticated
    }

    /// <summary>The system information panel.</summary>
    public class SystemInfoModel
    {
        public string ApplicationVersion { get; set; }
        public ConnectionStatus ConnectionStatus { get; set; }
        public string ConnectionStatusText { get; set; }
        public string ServerVersion { get; set; }
        public string VaultId { get; set; }
        public bool IsAinoInsightsLicensed { get; set; }
        public bool IsIndexConfigured { get; set; }
        public string EndpointRegion { get; set; }
    }

    /// <summary>The embedding status panel: how many items wait for embedding and since when.</summary>
    public class EmbeddingStatusModel
    {
        public long? ItemsInEmbedding { get; set; }
        public DateTimeOffset? OldestItemTimeStamp { get; set; }
    }

    /// <summary>The overall progress panel: requests per day and when the figures were last updated.</summary>
    public class OverallProgressModel
    {
        public string LastUpdatedHumanized { get; set; }
        public List<(string, int)> RequestsPerDayExceptToday { get; set; }
        public (string, int) RequestsPerDayToday { get; set; }
    }
}
