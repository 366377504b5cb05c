namespace CyviRel.ServerBackends.Common.Utils
{
    /// <summary>
    /// The outcome of a network check against a remote service: host lookup, ping and a test
    /// request. Each status is "OK" or the reason it failed.
    /// </summary>
    public class NetworkTestResults
    {
        public NetworkTestResults()
        {
        }

        /// <summary>
        /// A result for a check that could not be run at all.
        /// </summary>
        public NetworkTestResults(string systemError)
        {
            this.SystemError = systemError;
        }

        public string SystemError { get; set; }

        public string DnsStatus { get; set; } = string.Empty;

        public string PingStatus { get; set; } = string.Empty;

        public long PingRoundtripTime { get; set; }

        public string RequestStatus { get; set; } = string.Empty;
    }
}
