using System;

namespace CyviRel.Extensibility.Common.ServerCapabilities
{
    /// <summary>
    /// Definition of the repository connector capabilities.
    /// </summary>
    [Serializable]
    public abstract class RepositoryConnectorCapabilities
    {
        /// <summary>
        /// Returns true if host supports connection status reporing.
        /// </summary>
        public virtual bool HostCanReportConnectionStatus => false;

        /// <summary>
        /// Returns true if host supports crawler data.
        /// </summary>
        public virtual bool CrawlerDisplayData => false;
    }
}
