using System;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Health report of the vault application on a single server.
    /// </summary>
    public struct VaultApplicationHealthReport
    {
        /// <summary>
        /// Name of the host the report comes from.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// ID of the server the report comes from.
        /// </summary>
        public string ServerID { get; set; }

        /// <summary>
        /// The reported status.
        /// </summary>
        public DomainStatusSummary StatusSummary { get; set; }

        /// <summary>
        /// When the report was last updated, in UTC.
        /// </summary>
        public DateTime LastUpdatedAtUtc { get; set; }
    }
}
