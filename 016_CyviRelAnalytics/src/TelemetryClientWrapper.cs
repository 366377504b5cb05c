namespace CyviRel.Analytics
{
    using Microsoft.ApplicationInsights;

    /// <summary>
    /// Wrapper class to host a telemetry client, and a reference count for the instantiations referencing it.
    /// </summary>
    public class TelemetryClientWrapper
    {
        /// <summary>
        /// TelemetryClient
        /// </summary>
        public TelemetryClient TelemetryClient { get; set; }

        /// <summary>
        /// Reference count
        /// </summary>
        public int ReferenceCount { get; set; }
    }
}
